using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace CMOS_USB_DemoApplication
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Gets or sets the value of blnWriteLog
        /// </summary>
        public static bool blnWriteLog { get; private set; }

        /// <summary>
        /// Occurs, when user want to exit the application by pushing [Close] button
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }

        /// <summary>
        /// Occurs, when Main method executed and application started.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Logging defaults to on, so it stays on unless /log-off is passed.
            blnWriteLog = true;

            // Command line argument process
            foreach (string arg in e.Args)
            {
                // Arguments are applied in order, so with "/log-off /log-on" the last one wins;
                // the first unknown argument stops startup before the library checks run.
                if (!this.CheckComandLineArgument(arg))
                {
                    this.Shutdown();
                    return;
                }
            }

            // The two libraries are looked up only in the directory holding this executable.
            string strLibPath = Assembly.GetExecutingAssembly().Location;
            int    nSepPos    = strLibPath.LastIndexOf("\\");
            string strDlg     = strLibPath.Substring(0, nSepPos + 1) + "DynamicDataDisplay.dll";
            string strCMU     = strLibPath.Substring(0, nSepPos + 1) + "CMOS_USB.dll";

            // Library check
            if (!File.Exists(strDlg) && !File.Exists(strCMU))
            {
                MessageBox.Show("\"DynamicDataDisplay.dll\" and \"CMOS_USB.dll\" are not found!!" + "\r\n" +
                                "You need to put these files in the same directory of the application." + "\r\n" +
                                "Please refer to readme.txt attached to CD-ROM in order to know where these files are.");
                this.Shutdown();    // Shut down the application
                return;             // Termination of process
            }

            if (!File.Exists(strDlg))
            {
                MessageBox.Show("\"DynamicDataDisplay.dll\" is not found!!" + "\r\n" +
                                "You need to put the file in the same directory of the application." + "\r\n" +
                                "Please refer to readme.txt attached to CD-ROM in order to know where the file is.");
                this.Shutdown();    // Shut down the application
                return;             // Termination of process
            }

            if (!File.Exists(strCMU))
            {
                MessageBox.Show("\"CMOS_USB.dll\" is not found!!" + "\r\n" +
                                "You need to put the file in the same directory of the application." + "\r\n" +
                                "Please refer to readme.txt attached to CD-ROM in order to know where the file is.");
                this.Shutdown();    // Shut down the application
                return;             // Termination of process
            }


            // The main window is created only after every argument and library check has passed,
            // because each failure path returns before reaching here.
            Window1 window1 = new Window1();
            window1.Show();
        }

        /// <summary>
        /// Method to check whether the command line arguments are corrrect
        /// </summary>
        private bool CheckComandLineArgument(string arg)
        {
            bool blnGood = true; 

            // Matching is exact and case-sensitive, so "/LOG-OFF" is treated as a wrong argument.
            switch (arg)
            {
            case "/log-on":
                blnWriteLog = true;
                break;
            case "/log-off":
                blnWriteLog = false;
                break;
            default:
                System.Windows.MessageBox.Show(
                     "A command line argument is wrong." + Environment.NewLine + "Please enter a right command line argument."
                     , "Wrong argument!"
                     , MessageBoxButton.OK, MessageBoxImage.Error
                     );
                blnGood = false;
                break;
            }

            return blnGood;
        }
    }
}
