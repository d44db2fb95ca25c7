using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CMOS_USB_DemoApplication
{
    public partial class ContrastWindow : Window
    {
        /// <summary>
        /// Both sliders are capped at 16384 here; MAX_RANGE and MSB_16BIT are never read in this
        /// class.
        /// </summary>
        int SENSOR_MAX = 16384;
        int MAX_RANGE = 65535;
        int MSB_16BIT = 0x8000;

        ushort musLowContrast = 0;
        ushort musHighContrast = 0;

        public Window1 main;

        /// <summary>
        /// Construntor
        /// </summary>
        public ContrastWindow()
        {
            InitializeComponent();

            //setting of VL window 
            sliderHighCon.Maximum = SENSOR_MAX;
            sliderHighCon.Minimum = 0;

            sliderLowCon.Maximum = SENSOR_MAX;
            sliderLowCon.Minimum = 0;

            // The labels still hold their XAML text "0" at this point, so both sliders start at 0
            // until Window_Loaded applies the values from setParent.
            sliderHighCon.Value = double.Parse(lblHighContrast.Content.ToString());
            sliderLowCon.Value = double.Parse(lblLowContrast.Content.ToString());

            // the silder will move as much as these valuse when
            // the slider bar is clicked by mouse left button
            sliderHighCon.SmallChange = 1;
            sliderHighCon.LargeChange = 100;

            sliderLowCon.SmallChange = 1;
            sliderLowCon.LargeChange = 100;
        }

        /// <summary>
        /// Executed when the latest VHi and VLo values are loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Window_Loaded runs after setParent only if setParent is called before Show;
            // otherwise both values are still 0.
            lblHighContrast.Content = musHighContrast;
            lblLowContrast.Content = musLowContrast;

            sliderHighCon.Value = musHighContrast;
            sliderLowCon.Value  = musLowContrast;

        }

        /// <summary>
        /// Method to set latest VHi and VLo
        /// </summary>
        public void setParent(Window1 MainWindow, ushort usLowContrast, ushort usHighContrast)
        {
            // main must be set before either slider loses mouse capture, because both capture
            // handlers call into it.
            main = MainWindow;
            musLowContrast  = usLowContrast;
            musHighContrast = usHighContrast;
        }

        /// <summary>
        /// Event fired when sliderbar of VL is changed
        /// </summary>
        private void sliderLowCon_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast drops the fraction, so a value of 123.7 shows as 123; the main window is
            // not told here, only on mouse release.
            lblLowContrast.Content = (ushort)sliderLowCon.Value;
        }


        /// <summary>
        /// Event fired when sliderbar of VH is changed
        /// </summary>
        private void sliderHighCon_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            lblHighContrast.Content = (ushort)sliderHighCon.Value;
        }

        /// <summary>
        /// Event fired when sliderbar of VL loses mouse capture
        /// </summary>
        private void sliderLowCon_LostMouseCapture(object sender, MouseEventArgs e)
        {
            lblLowContrast.Content = (ushort)sliderLowCon.Value;
            // Both values are always passed, so the receiver sees the current high value alongside
            // the new low value.
            main.SetLowContrast((ushort)sliderLowCon.Value, (ushort)sliderHighCon.Value);
        }

        /// <summary>
        /// Event fired when sliderbar of VH loses mouse capture
        /// </summary>
        private void sliderHighCon_LostMouseCapture(object sender, MouseEventArgs e)
        {
            lblHighContrast.Content = (ushort)sliderHighCon.Value;
            // The order matches SetLowContrast: low first, then high.
            main.SetHighContrast((ushort)sliderLowCon.Value, (ushort)sliderHighCon.Value);
        }
    }
}
