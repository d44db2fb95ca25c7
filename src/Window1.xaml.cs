/*
 * Drives up to three USB X-ray image sensors from one WPF window: it opens the devices, reads each
 * sensor's serial and type, captures images or monitor-photodiode traces, and writes TIFF, BMP,
 * calibration and log files. Capture runs in the Worker background worker, which reads the mode
 * and parameters from the controls through Dispatcher.Invoke on each pass, runs GetImage on a
 * thread it joins, and decodes DataResponseBuffer into the shared arrays pixels16, pixels16_2 and
 * pixels16_auto. Stop sets FLG_ForceTrig, aborts the bulk pipe and hands over to
 * Worker_GetDummyImage, whose completion handler then restores the controls. Flat-field creation
 * reuses the same loop with GettingFlat set: it sums NumberOfAverage frames into Average and turns
 * the mean into the Flat gain table that FlatCorrection16 is built from. Device arrival and
 * removal reach WndProc through a hook added in OnSourceInitialized, and each one starts a fresh
 * sensor search.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Management;
using Microsoft.Win32;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Windows.Threading;
using System.Text;

namespace CMOS_USB_DemoApplication
{
    public partial class Window1 : Window
    {
        // ***Constant number
        // GUID = {6C477250-0AED-44a8-95B7-992DCA6C7CB9}
        //
        private const byte MAXIMUM_DEVICE_COUNT = 3;
        private const string WINUSB_DEVICEINTERFACE_GUID_STRING = "{6C477250-0AED-44a8-95B7-992DCA6C7CB9}";

        /// <summary>
        /// First sensor layout: 1000 columns by 1506 rows, so SIZE_IMAGE = 1000 * 1506 = 1,506,000
        /// pixels and Buffer_Size = 2 * 1,506,000 + 16 = 3,012,016 bytes. That is two bytes per
        /// pixel plus 16 more, which matches the decode loop: it starts at byte 14 and stops two
        /// bytes short of the end, reading (3,012,014 - 14) / 2 = 1,506,000 pixels.
        /// </summary>
        private const int SIZE_HORIZONTAL       = 1000;
        private const int SIZE_VERTICAL         = 1506;
        private const int SIZE_IMAGE            = 1506000;
        private const int Buffer_Size           = 3012016;
        /// <summary>
        /// Second sensor layout: 1300 * 1706 = 2,217,800 pixels and Buffer2_Size = 2 * 2,217,800 +
        /// 16 = 4,435,616 bytes. SIZE_IMAGE_RGB = 3 * 2,217,800 = 6,653,400 holds three bytes per
        /// pixel of the larger layout, so bytBufDraw fits both sizes.
        /// </summary>
        private const int SIZE2_HORIZONTAL      = 1300;
        private const int SIZE2_VERTICAL        = 1706;
        private const int SIZE2_IMAGE           = 2217800;
        private const int Buffer2_Size          = 4435616;
        private const int SIZE_IMAGE_RGB        = 6653400;

        /// <summary>
        /// WndProc compares the message id to WM_DEVICECHANGE and wParam to the arrival and
        /// removal-complete event codes; it ignores every other event code.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x0000_8004;
        private const int DBT_DEVICEARRIVAL = 0x8000;

        /// <summary>
        /// SENSOR_MAX (2^14) is the bin count of the pixels16_2 histogram. MAX_RANGE is the top of
        /// the ushort range that contrast stretching maps onto. MSB_16BIT is bit 15, which is ORed
        /// into pixels16 and FlatCorrection16.
        /// </summary>
        private const int SENSOR_MAX   =  16384; 
        private const int MAX_RANGE    = 65535;
        private const int MSB_16BIT    = 32768;  
        /// <summary>
        /// Length of the TrigPdData array passed to FENRAREL_GetTrigPdData. Entries that stay zero
        /// count as unfilled samples and are skipped when plotting and counting.
        /// </summary>
        private const int ACQUISITION_COUNT = 669643;
        /// <summary>
        /// Bound on how long SearchingSensors waits for each GetSN thread before it treats that
        /// sensor as unresponsive.
        /// </summary>
        private static TimeSpan waitTime = new TimeSpan(0, 0, 5);

        #region Variable
        /// <summary>
        /// Parallel lists filled by DeviceInfo.GetDeviceInfo in btnStart_Click and indexed together
        /// by SearchingSensors and connectMyDevice. WndProc only reaches a search after
        /// connectMyDevice has filled myDeviceManagement, and that happens after these are loaded.
        /// </summary>
        public ushort[] VID;
        public ushort[] PID;
        public string[] GUID;
        /// <summary>
        /// Opened handles sit in slots 0 to DEVICE_CONNECTED - 1. A slot index matches the position
        /// of the sensor's entry in cboxSensor, which is how the handlers pick DeviceHandle and
        /// SuspDevice entries.
        /// </summary>
        public IntPtr[] DeviceHandle_List = new IntPtr[MAXIMUM_DEVICE_COUNT];
        /// <summary>
        /// Handle of the sensor chosen in cboxSensor. It is copied from DeviceHandle_List before
        /// each run and then used by the worker and capture threads.
        /// </summary>
        public IntPtr DeviceHandle = new IntPtr(-1);
        private IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private byte DEVICE_CONNECTED;
        /// <summary>
        /// False only while an acquisition runs. It is set false just before Worker starts and set
        /// back to true by Stop, by the discard step after an aborted capture, or by
        /// Worker_RunWorkerCompleted. Window_Closing refuses to close while it is false.
        /// </summary>
        private bool FLG_ForceTrig = true;

        /// <summary>
        /// Parallel arrays sized to GUID.Length by connectMyDevice. They start empty, so
        /// CheckDeviceNameMatch and the notification loop in Window_Closed do nothing before Start
        /// has run.
        /// </summary>
        private WinUsbSample.DeviceManagement[] myDeviceManagement; 
        private string[] myDevicePathName;                                              
        private IntPtr[] deviceNotificationHandle;
        /// <summary>
        /// Once true, connectMyDevice skips its whole body, so device notifications are registered
        /// at most once.
        /// </summary>
        private bool myDeviceDetected    = false;
        /// <summary>
        /// cboxMode_SelectionChanged acts only when this is true. The constructor sets it before it
        /// selects mode index 2, so that first selection already goes through the handler.
        /// </summary>
        private bool StartFlg            = false;

        private BackgroundWorker Worker;
        private BackgroundWorker Worker_GetDummyImage;

        private byte[]  bytBufDraw = new byte[SIZE_IMAGE_RGB];
        /// <summary>
        /// True for sensor types below 128, which use the 1000 x 1506 layout; false selects 1300 x
        /// 1706. It decides buffer sizes, strides, pixel counts and display sizes throughout.
        /// </summary>
        private bool FLG_Size1 = true;
        private CMOS_USB.UnitXrayImage XrayImage = new CMOS_USB.UnitXrayImage();
        private CMOS_USB.UnitIntegrationParameter IntegParam = new CMOS_USB.UnitIntegrationParameter();
        /// <summary>
        /// Monitor-photodiode samples. Mode 4 replaces this array with a new zeroed one before each
        /// read, so zero always means "not filled".
        /// </summary>
        private ushort[] TrigPdData = new ushort[ACQUISITION_COUNT];
        /// <summary>
        /// pixels16 holds each decoded pixel with bit 15 set and feeds TIFF files and the display.
        /// pixels16_2 holds the values as received and feeds flat-field work, BMP output, dose and
        /// the histogram. pixels16_auto holds the contrast-stretched copy shown on screen.
        /// </summary>
        private ushort[] pixels16 = new ushort[SIZE2_IMAGE];
        private ushort[] pixels16_2 = new ushort[SIZE2_IMAGE];
        private ushort[] pixels16_auto = new ushort[SIZE2_IMAGE];
        private CMOS_USB.UnitSensorInformation SensorInformation = new CMOS_USB.UnitSensorInformation();
        private ushort[] dark = new ushort[SIZE2_IMAGE];
        /// <summary>
        /// Gain table in units of 1/1000: a corrected pixel is raw * Flat / 1000. It is built from
        /// averaged flat frames or loaded from an SN&lt;serial&gt;.tif file.
        /// </summary>
        private ushort[] Flat = new ushort[SIZE2_IMAGE];
        private ushort[] FlatCorrection16 = new ushort[SIZE2_IMAGE];
        /// <summary>
        /// Holds the running sum of flat frames as doubles, then their mean once NumberOfAverage
        /// frames are in.
        /// </summary>
        private double[] Average = new double[SIZE2_IMAGE];
        /// <summary>
        /// Written by the GetSN thread and read by SearchingSensors after Join, and also by WndProc
        /// and btnStart_Click to tell whether the last search read a sensor.
        /// </summary>
        private bool GetSensorInfo = false;
        private double AcquisitionTime = 0.0d;
        /// <summary>
        /// 4,450,000 bytes, larger than Buffer2_Size (4,435,616), so either frame fits. Byte 1
        /// echoes the mode in its high nibble, bytes 6 to 9 hold the value used in file names, and
        /// pixels start at byte 14.
        /// </summary>
        private byte[] DataResponseBuffer = new byte[4450000];
        private Microsoft.Research.DynamicDataDisplay.LineGraph TrigPD_Graph, Frequency;
        private ulong bufferLength;
        private Thread ThreadImage, ThreadDummy, ThreadSearchSensors;
        /// <summary>
        /// Set once a frame has been accepted. The contrast handlers and UpdateDisplayedImage do
        /// nothing before that.
        /// </summary>
        private bool dataOK = false;
        private bool AutoDark = false;
        private bool GettingFlat = false;
        /// <summary>
        /// One-based number of the next flat frame. When it reaches NumberOfAverage + 1, the flat
        /// table is complete.
        /// </summary>
        private int NumberOfFlatField = 1;
        private bool FlatFieldCorrectionIsReady = false;
        private bool SaveWithFlatField = false;
        /// <summary>
        /// Six hex digits each: two for the sensor type and four for the lot serial. The
        /// save-with-flat-field button is enabled only when the two compare equal, ignoring case,
        /// in modes 5 or 6.
        /// </summary>
        private string SNofFlatField = "FFFFFF";
        private string SNofOperated  = "FFFFFF";
        private DateTime LogTime;
        private bool TRIG_SUCCESS = false;
        ushort NumberOfAverage = 1;
        /// <summary>
        /// Per-slot choice to keep a device suspended between runs. All slots start true, so a run
        /// first resumes the device and its completion suspends it again.
        /// </summary>
        private bool[] SuspDevice = new bool[MAXIMUM_DEVICE_COUNT];
        private string PathToDesktop = "";
        /// <summary>
        /// Divisor that OutputRangeAndDoseCurrent uses to turn average output into dose. It is
        /// chosen from the sensor type each time image modes read sensor information.
        /// </summary>
        private decimal dCoeff = 0;
        /// <summary>
        /// True while a flat field frame is being created. Log lines are then also written to the
        /// sensor's own log through FlatFieldWriteLog.
        /// </summary>
        private bool mblnFlatFieldFrame = false;
        string strContinuousDirectory;
        private string ResultImage = "";
        /// <summary>
        /// Radio-button states saved by CreateFlatFieldFrame and restored once the flat run has
        /// been stopped.
        /// </summary>
        private bool mblnOneTime = true;
        /// <summary>
        /// mblnSend is true after a run started in modes 5 or 6, which the flat-field save button
        /// needs. mblnSerch stops cboxSensor selection changes from querying the device while a
        /// search is rebuilding the list.
        /// </summary>
        private bool mblnSend, mblnSerch;
        private bool mblnConCapt;
        private bool mblnConSave;
        private ContrastWindow window;
        /// <summary>
        /// Contrast levels as the ContrastWindow sees them. UpdateImageContrast adds MSB_16BIT back
        /// before stretching, so these normally lack bit 15.
        /// </summary>
        private ushort musLowContrast  = 0;
        private ushort musHighContrast = 0;
        private Microsoft.Research.DynamicDataDisplay.LineGraph ImageFrequency;
        /// <summary>
        /// 0 means fit to the viewer and 1 means actual size. UpdateDisplayedImage applies it again
        /// after each redraw so the chosen zoom stays.
        /// </summary>
        private byte DisplayRange = 0;
        #endregion

        /// <summary>
        /// Wires both workers with cancellation, because the acquisition loop polls
        /// CancellationPending between passes and the Stop path relies on it. It then sets the
        /// default mode and disabled buttons, writes system information to the log and creates the
        /// device folder ahead of time.
        /// </summary>
        public Window1()
        {
            InitializeComponent();

            StartFlg     = true;
            cboxMode.SelectedIndex = 2;
            DeviceHandle = new IntPtr(-1);
            strContinuousDirectory = "";
            // Empty arrays rather than null, so CheckDeviceNameMatch and Window_Closed can loop
            // over them before any device has been found.
            myDeviceManagement = new WinUsbSample.DeviceManagement[0] { };
            myDevicePathName = new string[0] { };
            deviceNotificationHandle = new IntPtr[0] { };

            plotter.FitToView();
            Worker = new BackgroundWorker();
            Worker.DoWork += Worker_DoWork;
            Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            Worker.WorkerSupportsCancellation = true;

            Worker_GetDummyImage = new BackgroundWorker();
            Worker_GetDummyImage.DoWork += Worker_GetDummyImage_DoWork;
            Worker_GetDummyImage.RunWorkerCompleted += Worker_GetDummyImage_RunWorkerCompleted;
            Worker_GetDummyImage.WorkerSupportsCancellation = true;

            cboxSensor.SelectedIndex = 0;//Change the 'items selected' to index 0 from -1
            btnSendCmdandReceiveData.IsEnabled = false;
            btnGetFlatImage.IsEnabled = false;
            btnSaveImage.IsEnabled = false;
            btnResume.IsEnabled = false;
            btnSuspend.IsEnabled = false;

            PathToDesktop = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            strContinuousDirectory = PathToDesktop;
            WriteLog("Window Opened");
            // All slots start as suspended, so the first run on any sensor resumes it in
            // Worker_DoWork.
            SuspDevice[0] = true; SuspDevice[1] = true; SuspDevice[2] = true;
            string info;
            PcSystemInfo(out info);
            WriteLog(info);
            // Called only for its side effect of creating the device folder; the returned path is
            // not used here.
            CreateDeviceDirectoryName();
        }

        /// <summary>
        /// Stretches the image to the scroll viewer and records DisplayRange 0, so later redraws
        /// through UpdateDisplayedImage keep fitting.
        /// </summary>
        private void miFit_Click(object sender, RoutedEventArgs e)
        {
            if (image1.Source != null)
            {
                scrollViewer1.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer1.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                image1.Width = scrollViewer1.Width;
                image1.Height = scrollViewer1.Height;
                DisplayRange = 0;
            }
        }

        /// <summary>
        /// Shows the image at pixel size. Width takes the vertical count because the displayed
        /// image is rotated 270 degrees, turning rows into columns: 1506 wide by 1000 high for the
        /// first layout.
        /// </summary>
        private void mi100_Click(object sender, RoutedEventArgs e)
        {
            if (image1.Source != null)
            {
                scrollViewer1.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollViewer1.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (FLG_Size1 == true)
                {
                    image1.Width = SIZE_VERTICAL;
                    image1.Height = SIZE_HORIZONTAL;
                }
                else
                {
                    image1.Width = SIZE2_VERTICAL;
                    image1.Height = SIZE2_HORIZONTAL;
                }
                DisplayRange = 1;
            }
        }

        /// <summary>
        /// For each of up to three slots, tries the VID/GUID/PID entries in order and stores the
        /// first handle that opens. It then opens each device's pipe and reads its information on a
        /// bounded thread, adding "S/N:" plus the serial to cboxSensor. The first failure adds a
        /// reconnect entry and stops, so later devices get no entry.
        /// </summary>
        private void SearchingSensors()
        {
            IntPtr CMOS_Handle = new IntPtr(-1);
            IntPtr CurrentHandle = new IntPtr(-1);
            mblnSerch = true;
            DEVICE_CONNECTED = 0;
            //more than 3
            for (int j = 0; j < MAXIMUM_DEVICE_COUNT; j++)
            {
                // Stops once every slot is filled.
                if (DEVICE_CONNECTED == MAXIMUM_DEVICE_COUNT) break;
                //CMOS-USB
                for (int i = 0; i < VID.Length; i++)
                {
                    CurrentHandle = CMOS_USB.USB_SetVid(VID[i], GUID[i]);
                    // An invalid handle from USB_SetVid ends the search for this slot, so later
                    // VID entries are not tried.
                    if (CurrentHandle == INVALID_HANDLE_VALUE) break;
                    CMOS_Handle = CMOS_USB.USB_OpenDevice(PID[i]);
                    if (CMOS_Handle != INVALID_HANDLE_VALUE) break;
                }
                // Logs the handle left by the last attempt, which is still -1 if no entry opened.
                WriteLog("USB_OpenDevice returned 0x" + CMOS_Handle.ToString("X8"));
                if (CMOS_Handle != INVALID_HANDLE_VALUE)
                {
                    DeviceHandle_List[DEVICE_CONNECTED] = CMOS_Handle;
                    DEVICE_CONNECTED++;
                }
            }

            if (DEVICE_CONNECTED != 0)
            {
                // Default thresholds and integration time placed in IntegParam, which GetSN passes
                // by reference to FENRAREL_GetSensorInformation.
                IntegParam.Xray_Incident_Threshold = 440;
                IntegParam.Xray_Integration_End_Threshold = 437;
                IntegParam.Integration_Time = 1;
                IntPtr PipeHandle = new IntPtr(-1);

                for (int k = 0; k < DEVICE_CONNECTED; k++)
                {
                    PipeHandle = CMOS_USB.USB_OpenPipe(DeviceHandle_List[k]);
                    WriteLog("USB_OpenPipe returned 0x" + PipeHandle.ToString("X8"));
                    if (PipeHandle != INVALID_HANDLE_VALUE)
                    {
                        // GetSN runs on its own background thread so Join can wait at most
                        // waitTime (5 s). A thread that has not finished, or a failed read, takes
                        // the failure branch, and being a background thread it does not keep the
                        // process alive.
                        ThreadSearchSensors = new Thread(new ParameterizedThreadStart(GetSN));
                        ThreadSearchSensors.IsBackground = true;
                        ThreadSearchSensors.Start(k);
                        if (ThreadSearchSensors.Join(waitTime) && GetSensorInfo)
                        {
                            WriteLog("FENRAREL_GetSensorInformation returned 0x0");
                            tbox1.AppendText("***FENRAREL_GetSensorInformation***" + "  return value " + "0x0" + "\r\n");
                            tbox1.ScrollToEnd();
                            // Example: type 0x05 and lot 0x0123 give "S/N:050123". Everything
                            // after the last colon is the serial that CheckCorrectionFile and
                            // FlatFieldWriteLog use in file names.
                            cboxSensor.Items.Add("S/N:" + SensorInformation.Sensor_Type.ToString("X2") + SensorInformation.Lot_Serial_No.ToString("X4"));
                            btnSendCmdandReceiveData.IsEnabled = true;
                            btnGetFlatImage.IsEnabled = true;
                            btnSaveImage.IsEnabled = true;
                            btnSuspend.IsEnabled = true;
                            btnResume.IsEnabled = true;
                        }
                        else
                        {
                            string Text = "FENRAREL_GetSensorInformation failed.\r\n" + "Please restart operation with the following steps.\r\n" +
                                    "1st; Click OK of this popup.\r\n2nd; Disconnect the sensor.\r\n3rd; Close S11684S11685.exe.\r\n" +
                                    "4th; Connect the sensor to another USB port.\r\n5th; Execute S11684S11685.exe.";
                            MessageBox.Show(Text, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            tbox1.AppendText("\r\n" + Text + "\r\n");
                            cboxSensor.Items.Add("**reconnect the sensor**");
                            btnSendCmdandReceiveData.IsEnabled = false;
                            btnGetFlatImage.IsEnabled = false;
                            btnStart.IsEnabled = false;
                            // Leaves the loop, so sensors after this one stay open but get no
                            // entry in cboxSensor.
                            break;
                        }
                    }
                    else
                    {
                        tbox1.AppendText("\r\n" + "USB_OpenPipe failed.\r\n" +
                                 "Please restart operation with the following steps.\r\n" +
                                 "1st; Click OK of this popup.\r\n2nd; Disconnect the sensor.\r\n3rd; Close S11684S11685.exe.\r\n" +
                                 "4th; Connect the sensor to another USB port.\r\n5th; Execute S11684S11685.exe.\r\n");
                        cboxSensor.Items.Add("**reconnect the sensor**");
                        btnSendCmdandReceiveData.IsEnabled = false;
                        btnGetFlatImage.IsEnabled = false;
                        btnStart.IsEnabled = false;
                        break;
                    }
                }
                mblnSerch = false;
                // mblnSerch is cleared before the first entry is selected, so the resulting
                // SelectionChanged can log that device through WriteLogSelectDevice.
                cboxSensor.SelectedIndex = 0;
            }
            else
            {
                btnSendCmdandReceiveData.IsEnabled = false;
                btnGetFlatImage.IsEnabled = false;
                tbox1.AppendText("There is no sensor." + Environment.NewLine);
            }
            tbox1.ScrollToEnd();
        }

        /// <summary>
        /// Looks up each GUID's device path and, once any path has been found, registers the window
        /// for change notifications on it so that WndProc hears about removal and arrival. Returns
        /// whether a device was detected; when one already was, it returns true straight away
        /// without registering again.
        /// </summary>
        private bool connectMyDevice()
        {
            string devicePathName = "";
            try
            {
                if (!myDeviceDetected)
                {
                    myDeviceManagement = new WinUsbSample.DeviceManagement[GUID.Length];
                    myDevicePathName = new string[GUID.Length];
                    deviceNotificationHandle = new IntPtr[GUID.Length];
                    for (int i = 0; i < GUID.Length; i++)
                    {
                        Guid winUSBInterfaceGUID = new Guid(GUID[i]);
                        myDeviceManagement[i] = new WinUsbSample.DeviceManagement();
                        if (myDeviceManagement[i].FindDeviceFromGuid(winUSBInterfaceGUID, ref devicePathName))
                        {
                            myDeviceDetected = true;
                            myDevicePathName[i] = devicePathName;
                        }
                        if (myDeviceDetected)
                        {
                            // The window handle must exist here; it does, because btnStart_Click
                            // only runs after the window has been shown.
                            var hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                            myDeviceManagement[i].RegisterForDeviceNotifications(myDevicePathName[i], hwndSource.Handle, winUSBInterfaceGUID, ref deviceNotificationHandle[i]);
                        }
                    }
                }
                return myDeviceDetected;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The HwndSource exists only after the native window is created, so the hook is added here
        /// rather than in the constructor; from then on WndProc sees every window message.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            System.Windows.Interop.HwndSource hwndSource = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this);
            hwndSource.AddHook(new System.Windows.Interop.HwndSourceHook(this.WndProc));
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Handles only WM_DEVICECHANGE. It marks the message handled and, when the changed device
        /// matches a registered path, rebuilds the sensor list through PlugSensor. It always
        /// returns zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                handled = true;

                if (wParam.ToInt32() == DBT_DEVICEARRIVAL)
                {
                    WriteLog("**********************************************************************************");
                    if (CheckDeviceNameMatch(lParam))
                    {
                        // Waits 3 s after arrival before searching again.
                        System.Threading.Thread.Sleep(3000);
                        // Only when an earlier search found a readable sensor: the dispatcher
                        // keeps pumping until btnSendCmdandReceiveData comes back on, which a
                        // running acquisition's completion handler does, so the search does not
                        // close devices mid-run.
                        if (DEVICE_CONNECTED != 0 && GetSensorInfo)
                        {
                            while (!btnSendCmdandReceiveData.IsEnabled)
                            {
                                //Wait until btnSendCmdandReceiveData is enabled
                                DoEvents();
                            }
                        }
                        tbox1.AppendText("S11684-12/S11685-12 has been connected." + Environment.NewLine);
                        PlugSensor(); 
                        // Lists every sensor that the new search found.
                        for (int i=0;i<DEVICE_CONNECTED;i++)
                        {
                            tbox1.AppendText(cboxSensor.Items[i] + " has been connected." + Environment.NewLine);
                            tbox1.ScrollToEnd();
                        }

                    }
                    WriteLog("**********************************************************************************");
                }

                if (wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE)
                {
                    WriteLog("**********************************************************************************");
                    if (CheckDeviceNameMatch(lParam))
                    {
                        // Waits for any running acquisition to finish and turn the send button
                        // back on before closing and searching devices.
                        if (GetSensorInfo)
                        {
                            while (!btnSendCmdandReceiveData.IsEnabled)
                            {
                                //Wait until btnSendCmdandReceiveData is enabled
                                DoEvents();
                            }
                        }
                        tbox1.AppendText("S11684-12/S11685-12 has been disconnected." + Environment.NewLine);
                        PlugSensor();
                        // Lists each sensor still found after the removal.
                        for (int i=0;i<DEVICE_CONNECTED;i++)
                        {
                            tbox1.AppendText(cboxSensor.Items[i] + " has been connected." + Environment.NewLine);
                            tbox1.ScrollToEnd();
                        }
                    }
                    WriteLog("**********************************************************************************");
                }
            }

            return (IntPtr.Zero);
        }

        /// <summary>
        /// Returns true at the first registered entry whose path matches the device named in
        /// lParam. Entries with a null path, for GUIDs that found nothing, are skipped, and with no
        /// registrations the result is false.
        /// </summary>
        private bool CheckDeviceNameMatch(IntPtr lParam)
        {
            bool deviceNameMatch = false;
            for (int i = 0; i < myDeviceManagement.Length; i++)
            {
                if (myDevicePathName[i] != null)
                {
                    if (myDeviceManagement[i].DeviceNameMatch(lParam, myDevicePathName[i])) { deviceNameMatch = true; break; }
                }
            }
            return deviceNameMatch;
        }

        /// <summary>
        /// Sets mblnSerch before clearing the list, so the SelectionChanged raised by Clear and by
        /// the search does not query devices, then closes every slot and searches again.
        /// </summary>
        private void PlugSensor()
        {
            mblnSerch = true;
            CloseAllDevice();
            cboxSensor.Items.Clear();
            SearchingSensors();
        }

        /// <summary>
        /// Runs on ThreadImage and blocks in the native capture until a frame arrives or Stop
        /// aborts it. The call fills DataResponseBuffer and bufferLength, and ResultImage keeps the
        /// outcome for the log. Dispatcher.Invoke is needed because this is not the UI thread.
        /// </summary>
        private void GetImage()
        {
            uint success = 0;
            // Cleared before the call, so a length from a previous frame cannot pass the size
            // check later in the loop.
            bufferLength = 0;
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {

                DateTime current = DateTime.Now;
                tbox1.AppendText("Image Capture Start at " + current.ToString("HH:mm:ss.fff") + "." + System.Environment.NewLine);
                tbox1.ScrollToEnd();
            }));
            // The auto-dark mode indices set AutoDark before this runs. Every pass of the loop sets
            // it afresh from the selected mode.
            if (!AutoDark)
            {
                success = CMOS_USB.FENRAREL_GetXrayImage(DeviceHandle, DataResponseBuffer, out bufferLength, ref XrayImage);
                ResultImage = ("FENRAREL_GetXrayImage returned 0x" + success.ToString("X8") + Environment.NewLine + "BufferLength was " + bufferLength.ToString());
            }
            else
            {
                success = CMOS_USB.FENRAREL_GetXrayCorrectionImage(DeviceHandle, DataResponseBuffer, out bufferLength, ref XrayImage);
                ResultImage = ("FENRAREL_GetXrayCorrectionImage returned 0x" + success.ToString("X8") + Environment.NewLine + "BufferLength was " + bufferLength.ToString());
            }
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // The textbox shows the status as four hex digits, while ResultImage and the log
                // use eight.
                if (!AutoDark)
                { tbox1.AppendText("***FENRAREL_GetXrayImage***" + "  returned 0x" + success.ToString("X4") + Environment.NewLine + "BufferLength was " + bufferLength.ToString() + Environment.NewLine); }
                else
                { tbox1.AppendText("***FENRAREL_GetXrayCorrectionImage***" + "  returned 0x" + success.ToString("X4") + Environment.NewLine + "BufferLength was " + bufferLength.ToString() + Environment.NewLine); }
                tbox1.ScrollToEnd();
            }
            ));

        }
        /// <summary>
        /// Runs after Stop on ThreadDummy: it sets mode 8 and calls FENRAREL_ForceTrigAndGetDummy,
        /// reusing DataResponseBuffer. Status 0 and 0x41 get the explanations shown in the textbox.
        /// </summary>
        private void GetDummyImage()
        {
            uint success = 0;
            XrayImage.Mode = 8;
            success = CMOS_USB.FENRAREL_ForceTrigAndGetDummy(DeviceHandle, DataResponseBuffer, out bufferLength, ref XrayImage);
            WriteLog("FENRAREL_ForceTrigAndGetDummy returned 0x" + success.ToString("X8"));
            if (mblnFlatFieldFrame) FlatFieldWriteLog("FENRAREL_ForceTrigAndGetDummy returned 0x" + success.ToString("X8"));
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                tbox1.AppendText("***FENRAREL_ForceTrigAndGetDummy***" + "  returned 0x" + success.ToString("X4") + Environment.NewLine);
                switch (success)
                {
                    case 0x0000:
                        tbox1.AppendText("Image Capture was Cancelled." + Environment.NewLine);
                        break;
                    case 0x0041:
                        tbox1.AppendText("Stop Button was Clicked during Image Data Transfer Phase." + Environment.NewLine);
                        break;
                }
                tbox1.ScrollToEnd();
            }
            ));

        }
        /// <summary>
        /// First finds the largest and smallest nonzero value among the first N samples, then the
        /// fullest of the 1024 bins in Counter; because the comparison is strict, ties keep the
        /// lower bin. Example: samples 0, 450, 452, 450 give max 452 and min 450, and Counter[450]
        /// = 2 gives max_count 2 and max_point 450.
        /// </summary>
        private void SearchCount(int N, int[] Counter, ref double max, ref double min, ref int max_count, ref int max_point)
        {
            for (int i = 0; i < N; i++)
            {
                if (TrigPdData[i] > 0)
                {
                    if (TrigPdData[i] > max) max = TrigPdData[i];
                    if (TrigPdData[i] < min) min = TrigPdData[i];
                }
            }
            for (int j = 0; j < 1024; j++)
            {
                if (Counter[j] > max_count)
                {
                    max_count = Counter[j];
                    max_point = j;
                }
            }
        }
        /// <summary>
        /// Pushes a nested dispatcher frame and queues ExitFrames at Background priority, so every
        /// pending operation of higher priority, such as input and rendering, runs before the frame
        /// ends. It is used to pump the UI inside WndProc's waits and after ChangeControlEnabled.
        /// </summary>
        public void DoEvents()
        {
            DispatcherFrame f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrames), f);
            Dispatcher.PushFrame(f);
        }
        public object ExitFrames(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }
        /// <summary>
        /// Each pass of the loop handles one capture or reading. Image modes 1 to 3 continue the
        /// loop after every decoded frame, so they run until cancelled. Modes 4 and 6, and any
        /// capture stopped with Stop, fall through to the final block and return after a single
        /// pass.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            CMOS_USB.UnitSensorInformation SensorInfo = new CMOS_USB.UnitSensorInformation();
            ulong AcquireCNT = 0;
            uint success = 0;
            bool[] result = new bool[5];
            bool FLG_continue = true;
            // Resumes the selected device first if it is marked suspended; this goes through
            // Dispatcher.Invoke because SelectedIndex belongs to the UI thread.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                if (SuspDevice[cboxSensor.SelectedIndex])
                {
                    StopSuspend();
                }
            }));
            // Cancellation is only checked between passes, so a capture already running continues
            // until it returns or Stop aborts it.
            while (!Worker.CancellationPending)
            {
                // Mode indexes 0 to 2 map to device modes 1 to 3, index 3 to mode 4, index 4 to
                // mode 6, and indexes 5 to 7 to modes 1 to 3 with AutoDark. Example: index 6 gives
                // Mode 0x02 and AutoDark true.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    AutoDark = false;
                    switch (cboxMode.SelectedIndex)
                    {
                        case 0://ph, normal, capture once
                            XrayImage.Mode = 0x01;
                            break;
                        case 1://ph, normal, capture continuously
                            XrayImage.Mode = 0x02;
                            break;
                        case 2://ph, normal, capture once and save
                            XrayImage.Mode = 0x03;
                            break;
                        case 3://monitor photodiode reading
                            XrayImage.Mode = 0x04;
                            break;
                        case 4://sensor information
                            XrayImage.Mode = 0x06;
                            break;
                        case 5://ph, auto dark, capture once
                            XrayImage.Mode = 0x01;
                            AutoDark = true;
                            break;
                        case 6://ph, auto dark, capture continuously
                            XrayImage.Mode = 0x02;
                            AutoDark = true;
                            break;
                        case 7://ph, auto dark, capture once and save
                            XrayImage.Mode = 0x03;
                            AutoDark = true;
                            break;
                    }
                    for (int i = 0; i < 5; i++) result[i] = false;
                    // Parsing writes straight into the struct sent to the device. Average count
                    // (result[4]) must be a whole number of at least 1.
                    result[0] = UInt16.TryParse(tboxIncidentThreshold.Text, out XrayImage.IntegParam.Xray_Incident_Threshold);
                    result[1] = UInt16.TryParse(tboxIntegEndThreshold.Text, out XrayImage.IntegParam.Xray_Integration_End_Threshold);
                    result[2] = Double.TryParse(tboxIntegTime.Text, out XrayImage.IntegParam.Integration_Time);
                    result[3] = Double.TryParse(tboxAcquisitionTime.Text, out AcquisitionTime);
                    result[4] = UInt16.TryParse(tboxNumberOfAverage.Text, out NumberOfAverage) && NumberOfAverage > 0;
                    for (int j = 0; j < 5; j++)
                    {
                        if (result[j] == false) FLG_continue = false;
                    }
                }
                ));
                // Returning leaves FLG_ForceTrig false, so Worker_RunWorkerCompleted turns the
                // controls back on.
                if (!FLG_continue)
                {
                    MessageBox.Show("Please input valid value.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    GettingFlat = false;
                    return;
                }
                switch (XrayImage.Mode)
                {
                    case 0x01:/// ph normal get once////
                    case 0x02:/// ph normal get every time after irradiation////
                    case 0x03:/// ph normal get once & save////
                        // Reads sensor information with the current thresholds before every frame.
                        // Its serial becomes SNofOperated, and its type chooses the frame layout
                        // and the dose coefficient.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            IntegParam.Xray_Incident_Threshold = Convert.ToUInt16(tboxIncidentThreshold.Text, 10);
                            IntegParam.Xray_Integration_End_Threshold = Convert.ToUInt16(tboxIntegEndThreshold.Text, 10);
                            IntegParam.Integration_Time = Convert.ToDouble(tboxIntegTime.Text);
                            success = CMOS_USB.FENRAREL_GetSensorInformation(DeviceHandle, ref IntegParam, out SensorInfo);
                            if (rbtnOneTime.IsChecked == false)
                            {
                                string str = "[";
                                if (rbtnContinuousSave.IsChecked == true) str = "Continuous save [";
                                else if (rbtnContinuousNoSave.IsChecked == true) str = "Continuous capture [";
                                // The header counts images from 1, so the first pass logs "[1
                                // images]".
                                WriteLog("-----------------------------------------------------------------------------"
                                + Environment.NewLine + str + (AcquireCNT + 1).ToString() + " images]");
                            }
                            WriteLog("FENRAREL_GetSensorInformation returned 0x" + success.ToString("X8"));
                            if (mblnFlatFieldFrame) FlatFieldWriteLog("FENRAREL_GetSensorInformation returned 0x" + success.ToString("X8"));
                            if (success == 0) SNofOperated = SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4");
                            tbox1.AppendText("Image Acquisition Start!" + Environment.NewLine);
                            if (GettingFlat)
                            {
                                if (NumberOfFlatField == 1)
                                { tbox1.AppendText("Irradiate X-ray for 1st of " + NumberOfAverage + " image. " +
                                    Environment.NewLine + "Get an X-ray image without object." + Environment.NewLine); }
                                else if (NumberOfFlatField == 2)
                                { tbox1.AppendText("Irradiate X-ray for 2nd of " + NumberOfAverage + " image. " + Environment.NewLine); }
                                else if (NumberOfFlatField == 3)
                                { tbox1.AppendText("Irradiate X-ray for 3rd of " + NumberOfAverage + " image. " + Environment.NewLine); }
                                else { tbox1.AppendText("Irradiate X-ray for " + NumberOfFlatField + "th of " + NumberOfAverage + " image. " + Environment.NewLine); }
                                tbox1.ScrollToEnd();
                            }
                        }));
                        if (success == 0)
                        {
                            // Types below 128 use the 1000 x 1506 layout; 128 and above use 1300 x
                            // 1706.
                            if (SensorInfo.Sensor_Type < 128) FLG_Size1 = true;
                            else FLG_Size1 = false;
                            string strSensorType = SensorInfo.Sensor_Type.ToString("X");
                            // Takes the last hex digit of the type. Digits 0 to 7: even gives 13.6
                            // and odd gives 10.0. Otherwise the threshold is 64 or 192 depending
                            // on the layout. Examples: 0x06 gives 13.6, 0x03 gives 10.0, 0x48 (72,
                            // first layout, at least 64) gives 10.0, and 0x8A (138, second layout,
                            // below 192) gives 13.6.
                            byte LastDigit = (byte)Convert.ToInt32(strSensorType[strSensorType.Length - 1].ToString(), 16);
                            if (LastDigit < 8)
                            {
                                if (LastDigit == 0 || LastDigit == 2 || LastDigit == 4 || LastDigit == 6) dCoeff = 13.6m;
                                else dCoeff = 10.0m;
                            }
                            else if (FLG_Size1)
                            {
                                if (SensorInfo.Sensor_Type < 64) dCoeff = 13.6m;
                                else dCoeff = 10.0m;
                            }
                            else
                            {
                                if (SensorInfo.Sensor_Type < 192) dCoeff = 13.6m;
                                else dCoeff = 10.0m;
                            }
                        }
                        //start capture
                        ThreadImage = new Thread(new ThreadStart(GetImage));
                        ThreadImage.IsBackground = true;
                        ThreadImage.Start();
                        ThreadImage.Join();
                        // True here means Stop came during the capture. The frame is discarded,
                        // the one-time counter goes back to "0 images", and the pass falls through
                        // to the final block, which ends the run.
                        if (FLG_ForceTrig)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                            {
                                if (rbtnOneTime.IsChecked == true) { lblAcquireCNT.Content = "0 images"; }
                                ThreadImage.Abort();
                                FLG_ForceTrig = true;
                            }
                            ));
                        }
                        else
                        {
                            // Counts only captures that were not stopped; the count then also
                            // appears in the log header of the next pass.
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                            {
                                lblAcquireCNT.Content = (++AcquireCNT).ToString() + " images";
                            }
                            ));
                            WriteLog(ResultImage);
                        }
                        break;
                    case 0x04:/// monitor photodiode reading////
                        // The whole monitor-photodiode reading, plotting and CSV export runs
                        // inside this one dispatcher call, with GetTrigData called from it.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            for (int i = 0; i < 4; i++) result[i] = false;
                            result[0] = UInt16.TryParse(tboxIncidentThreshold.Text, out IntegParam.Xray_Incident_Threshold);
                            result[1] = UInt16.TryParse(tboxIntegEndThreshold.Text, out IntegParam.Xray_Integration_End_Threshold);
                            result[2] = Double.TryParse(tboxIntegTime.Text, out IntegParam.Integration_Time);
                            DateTime StartTime = DateTime.Now;
                            // A fresh zeroed array, so that samples the device did not fill stay
                            // zero and are left out below.
                            TrigPdData = new ushort[ACQUISITION_COUNT];
                            GetTrigData();
                            double Sens = 0;
                            double Dark = 0;
                            bool SensIsValid = Double.TryParse(tboxTrigSens.Text, out Sens);
                            bool DarkIsValid = Double.TryParse(tboxTrigDarkLevel.Text, out Dark);
                            double total = 0;
                            // A negative or unparsable value falls back to the form's defaults,
                            // sensitivity 1 and dark level 0.
                            if ((SensIsValid != true) || (Sens < 0) || (DarkIsValid != true) || (Dark < 0))
                            {
                                tbox1.AppendText("Sensitivity or Dark level of monitoring photodiode is invalid value." + Environment.NewLine);
                                Sens = 1; Dark = 0;
                            }
                            // Each kept sample n gets X = 0.48 / 1000 * (n + 1), so 0.00048,
                            // 0.00096 and so on. Y is (value - Dark) / Sens, with negative
                            // differences clamped to zero. Example: value 500, Dark 100, Sens 2
                            // give Y = 200, and total grows by 200 * 0.48 = 96.
                            if (TRIG_SUCCESS)
                            {
                                int count = 0;
                                double max = 0;
                                double[] DataX;
                                double[] DataY;
                                for (int i = 0; i < ACQUISITION_COUNT; i++)
                                {
                                    if (TrigPdData[i] != 0)
                                    {
                                        count++;
                                    }
                                }
                                int n = 0; int i1 = 0; int N = ACQUISITION_COUNT;
                                DataX = new double[count];
                                DataY = new double[count];
                                short data16 = 0;
                                while (i1 < N)
                                {
                                    if (TrigPdData[i1] != 0)
                                    {
                                        DataX[n] = 0.48 / 1000 * (n + 1);
                                        data16 = (short)(TrigPdData[i1] - Dark); if (data16 < 0) data16 = 0;
                                        DataY[n] = data16 / Sens;
                                        total += DataY[n] * 0.48;
                                        n++; i1++;
                                        if (max < (data16 / Sens)) { max = data16 / Sens; }
                                    }
                                    else { i1++; }
                                }
                                EnumerableDataSource<double> xSrc = DataSourceExtensions.AsXDataSource<double>(DataX);
                                EnumerableDataSource<double> ySrc = DataSourceExtensions.AsYDataSource<double>(DataY);
                                CompositeDataSource plottingData = DataSourceExtensions.Join(xSrc, ySrc);
                                // The final view spans AcquisitionTime with 10% margins and the
                                // peak with extra headroom: width 1.2 * T and height 1.3 * max.
                                // Example: T = 2 and max = 500 give Rect(-0.2, -50, 2.4, 650).
                                plotter.Visible = new Rect(0, 0, count, 1024);
                                plotter.Children.Remove(TrigPD_Graph);
                                plotter.FitToView();
                                TrigPD_Graph = plotter.AddLineGraph(plottingData, Colors.Blue, 0.5, "Trig. PD Data");
                                double Xoffset = 0; double Yoffset = 0;
                                Xoffset = AcquisitionTime * -0.1f;
                                Yoffset = max * -0.1f;
                                plotter.Visible = new Rect(Xoffset, Yoffset, AcquisitionTime - Xoffset * 2, max - Yoffset * 3);
                                plotter.LegendVisible = false;
                                // Histogram indexed by raw sample value; it relies on every
                                // nonzero sample being below 1024.
                                int[] Counter = new int[1024];
                                for (int j = 0; j < N; j++) { if (TrigPdData[j] > 0) Counter[TrigPdData[j]]++; }
                                double max_count = 0; double min_count = 1023;
                                int point = 0; int max_count_point = 0; int max_Fre = 0;
                                // Here max_count and min_count receive the largest and smallest
                                // nonzero sample, point receives the highest bin count, and
                                // max_count_point receives the bin holding it.
                                SearchCount(N, Counter, ref max_count, ref min_count, ref point, ref max_count_point);
                                max_Fre = point;
                                // When the largest sample is 440 or more, the height used for the
                                // frequency plot becomes the highest count among bins 440 to 1023
                                // instead of the overall peak.
                                if (max_count >= 440)
                                {
                                    max_Fre = 0;
                                    for (int j = 440; j < 1024; j++)
                                    {
                                        if (Counter[j] > max_Fre) max_Fre = Counter[j];
                                    }
                                }
                                int[] dataPoint = Enumerable.Range(0, 1024).ToArray<int>();
                                EnumerableDataSource<int> ds1 = new EnumerableDataSource<int>(dataPoint);
                                ds1.SetXMapping(x => x);
                                Func<int, double> conv_Freq = i => i;
                                EnumerableDataSource<int> ds2 = new EnumerableDataSource<int>(Counter);
                                ds2.SetYMapping(conv_Freq);
                                CompositeDataSource compositeDataSource = new CompositeDataSource(ds1, ds2);
                                plotter2.Children.Remove(Frequency);
                                Frequency = plotter2.AddLineGraph(compositeDataSource, Colors.Red, 2, "Frequency");
                                plotter2.LegendVisible = false;
                                plotter2.FitToView();
                                // Ten percent of the peak count, truncated toward zero: a peak of
                                // 57 gives -5. With min 430, max 435 and peak 57 the view is
                                // Rect(425, -5, 16, 72); samples of 440 or more get wider margins
                                // of 20 and 50.
                                int yOffset = (int)(max_Fre * -0.1m);
                                if (max_count < 440)
                                {
                                    plotter2.Visible = new Rect(min_count - 5, yOffset, max_count - min_count + 11, max_Fre - yOffset * 3);
                                }
                                else
                                {
                                    plotter2.Visible = new Rect(min_count - 20, yOffset, max_count - min_count + 50, max_Fre - yOffset * 3);
                                }
                                tbox1.AppendText("Reading Monitor photodiode Ended." + Environment.NewLine);
                                tbox1.AppendText("Maximum value:" + max_count.ToString() + " " + "Minimum value:" + min_count.ToString() + Environment.NewLine); tbox1.AppendText(Environment.NewLine);
                                int j2 = 0;
                                // Prints each value from min to max with its count, two per line,
                                // and adds an extra line break after the maximum when it lands in
                                // the left column.
                                for (int j = (int)min_count; j < (int)max_count + 1; j++)
                                {                                   
                                    j2++;
                                    tbox1.AppendText(j.ToString("####") + ":" + Counter[j].ToString("####0").PadLeft(5));
                                    if (j2 % 2 == 0) { tbox1.AppendText(System.Environment.NewLine); }
                                    else { tbox1.AppendText("\t"); if (j == max_count) { tbox1.AppendText(Environment.NewLine); } }
                                }
                                tbox1.AppendText("Total X-ray dose was " + total.ToString("F1") + "uGy" + Environment.NewLine);
                                tbox1.ScrollToEnd();
                                // Rewrites Monitor_PD_Data.csv on the desktop each time, in ASCII.
                                // For the first 1024 indexes a row holds the sample, the index and
                                // its bin count; after that only nonzero samples are written, one
                                // per row.
                                System.IO.StreamWriter Mon_PD_csv = new System.IO.StreamWriter(PathToDesktop + "\\" + "Monitor_PD_Data.csv", false, System.Text.Encoding.GetEncoding("ASCII") );
                                Mon_PD_csv.WriteLine(StartTime.ToString()); 
                                Mon_PD_csv.WriteLine("Time-series data,Monitor PD value,Frequency");                                
                                for(int j=0;j<ACQUISITION_COUNT;j++)
                                {
                                    if(TrigPdData[j]>0||j<1024)
                                    {
                                        if(j<1024)
                                        { Mon_PD_csv.Write(TrigPdData[j]+","+j+","+Counter[j]); }
                                        else
                                        { Mon_PD_csv.Write(TrigPdData[j]);}
                                        Mon_PD_csv.WriteLine();
                                    }
                                }
                                Mon_PD_csv.Close();
                            }
                        }
                        ));
                        break;
                    // Shows what the sensor reports for its serial, thresholds and integration
                    // time, then cancels, so this mode runs one pass.
                    case 0x06:/// System Information ////
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            IntegParam.Xray_Incident_Threshold = Convert.ToUInt16(tboxIncidentThreshold.Text, 10);
                            IntegParam.Xray_Integration_End_Threshold = Convert.ToUInt16(tboxIntegEndThreshold.Text, 10);
                            IntegParam.Integration_Time = Convert.ToDouble(tboxIntegTime.Text);
                            success = CMOS_USB.FENRAREL_GetSensorInformation(DeviceHandle, ref IntegParam, out SensorInfo);
                            WriteLog("FENRAREL_GetSensorInformation returned 0x" + success.ToString("X8"));
                            tbox1.AppendText("***FENRAREL_GetSensorInformation***" + " returned 0x" + success.ToString("X4") + Environment.NewLine);
                            if (success == 0)
                            {
                                tbox1.AppendText("***********Sensor Information***********" + Environment.NewLine);
                                tbox1.AppendText("SN:0x" + SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4") + Environment.NewLine);
                                tbox1.AppendText("Integration start Threshold:" + SensorInfo.IntegParam.Xray_Incident_Threshold + Environment.NewLine);
                                tbox1.AppendText("Integration stop Threshold:" + SensorInfo.IntegParam.Xray_Integration_End_Threshold + Environment.NewLine);
                                tbox1.AppendText("Integration Time[msec]:" + SensorInfo.IntegParam.Integration_Time.ToString("F0") + Environment.NewLine);
                                tbox1.AppendText("****************************************" + Environment.NewLine);
                                tbox1.ScrollToEnd();
                            }
                            else { tbox1.AppendText("Reading Sensor Information Failed." + Environment.NewLine); tbox1.ScrollToEnd(); }
                        }
                        ));
                        Worker.CancelAsync();
                        break;
                }
                // Decoding happens only for image modes whose capture was not stopped. Both
                // branches use continue, so the loop goes back to check cancellation.
                if (FLG_ForceTrig == false)
                {
                    if (XrayImage.Mode == 0x01 || XrayImage.Mode == 0x02 || XrayImage.Mode == 0x03)
                    {
                        // Byte 1 of the response must equal the mode moved into the high nibble,
                        // for example 0x20 for mode 2; any other value counts as a failed capture.
                        if (DataResponseBuffer[1] == (XrayImage.Mode << 4))
                        {
                            int PixelNum = 0; ushort data16;
                            int Count = 0;
                            int DataLength = 0;
                            if (FLG_Size1) { DataLength = Buffer_Size; PixelNum = SIZE_IMAGE; }
                            else { DataLength = Buffer2_Size; PixelNum = SIZE2_IMAGE; }
                            // Reads little-endian pixel pairs starting at byte 14. A value of 1000
                            // is stored as 1000 in pixels16_2 and as 33768 in pixels16.
                            for (int i = 14; i < DataLength - 2; i += 2)
                            {
                                data16 = BitConverter.ToUInt16(DataResponseBuffer, i);
                                pixels16_2[Count] = data16; pixels16[Count++] = (ushort)(MSB_16BIT | data16);
                            }
                            AutoDark = false;
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                            {
                                // Accepts the frame only when the call returned 0 and the length
                                // equals the full buffer for the current layout, 3,012,016 or
                                // 4,435,616 bytes.
                                if (success == 0x00 && (((bufferLength == Buffer_Size) && (FLG_Size1)) || ((bufferLength == Buffer2_Size) && !(FLG_Size1))))
                                {
                                    DateTime datetime = DateTime.Now;

                                    int PixelIndex = 0;

                                    // Bytes 6 to 9 as an unsigned int divided by 30,000,000 and
                                    // formatted with three decimals: 45,000,000 gives "1.500sec"
                                    // in the file name after the date and time.
                                    UInt32 delta = BitConverter.ToUInt32(DataResponseBuffer, 6);

                                    double deltaSeconds = delta / 30000000.0;
                                    string deltatext = deltaSeconds.ToString("F3") + "sec";
                                    string strFile = strContinuousDirectory + "\\" + datetime.ToString("yyyyMMdd_HHmmss") + "_" + deltatext;
                                    dataOK = true;
                                    UpdateImageContrast(pixels16, true, 0, 0);
                                    int[] Histogram = new int[65536];
                                    for (PixelIndex = 0; PixelIndex < PixelNum; PixelIndex++)
                                    {
                                        Histogram[pixels16[PixelIndex]]++;
                                    }
                                    // Linear stretch of pixels16 so its minimum maps to 0 and its
                                    // maximum to 65535. Example: min 33000 and max 40000 give a
                                    // factor of 65535 / 7000, about 9.362, so 36500 becomes 32767.
                                    double max = 0;
                                    double min = MAX_RANGE;
                                    for (PixelIndex = 0; PixelIndex < PixelNum; PixelIndex++)
                                    {
                                        if (pixels16[PixelIndex] > max) { max = pixels16[PixelIndex]; }
                                        if (pixels16[PixelIndex] < min) { min = pixels16[PixelIndex]; }
                                    }
                                    double factor = MAX_RANGE / (max - min);
                                    for (PixelIndex = 0; PixelIndex < PixelNum; PixelIndex++)
                                    {
                                        pixels16_auto[PixelIndex] = (ushort)((pixels16[PixelIndex] - min) * factor);
                                    }
                                    // Writes the average output and, for most modes, the dose to
                                    // the textbox and logs.
                                    OutputRangeAndDoseCurrent(PixelNum);
                                    int i1;
                                    // The first flat frame overwrites Average and later ones add
                                    // to it. With NumberOfAverage 3 the counter goes 2, 3, 4 and
                                    // the table is built when it reaches 4.
                                    if (GettingFlat)
                                    {
                                        for (i1 = 0; i1 < PixelNum; i1++)
                                        {
                                            if (NumberOfFlatField == 1) Average[i1] = pixels16_2[i1];
                                            else
                                                Average[i1] = Average[i1] + pixels16_2[i1];
                                        }
                                        NumberOfFlatField = NumberOfFlatField + 1;
                                        if (NumberOfFlatField == NumberOfAverage + 1)
                                        {
                                            // Clearing mblnSend keeps the flat-field save button
                                            // off after this point until a new run is started in
                                            // modes 5 or 6.
                                            mblnSend = false;
                                            for (int i10 = 0; i10 < PixelNum; i10++)
                                            {
                                                Average[i10] = Average[i10] / NumberOfAverage;
                                            }
                                            #region flatmean
                                            // FlatMean2 is the mean of a 100 x 100 block of the
                                            // averaged frame: rows 700 to 799 and columns 450 to
                                            // 549 in the first layout (700,450 = 700 * 1000 +
                                            // 450), or columns 600 to 699 in the second (910,600 =
                                            // 700 * 1300 + 600).
                                            double FlatMean = 0;
                                            double FlatMean2 = 0;
                                            double[] dblValue = new double[10000];
                                            if (FLG_Size1)
                                            {
                                                for (int i = 0; i < 100; i++)
                                                {
                                                    int from = 500 * 1400 + 450 + i * SIZE_HORIZONTAL;
                                                    int to = i * 100;
                                                    Array.Copy(Average, from, dblValue, to, 100);
                                                }
                                            }
                                            else
                                            {
                                                for (int i = 0; i < 100; i++)
                                                {
                                                    int from = 910600 + i * SIZE2_HORIZONTAL;
                                                    int to = i * 100;
                                                    Array.Copy(Average, from, dblValue, to, 100);
                                                }
                                            }
                                            for (int i = 0; i < 10000; i++) { FlatMean += dblValue[i]; }
                                            FlatMean2 = FlatMean / 10000;
                                            // Flat = 1000 * FlatMean2 / Average, with zero
                                            // averages treated as 1. Example: block mean 4000 and
                                            // pixel mean 3200 give 1250, so a raw 3200 corrects to
                                            // 3200 * 1250 / 1000 = 4000.
                                            for (int i2 = 0; i2 < PixelNum; i2++)
                                            {
                                                if (Average[i2] == 0) Average[i2] = 1;
                                                Flat[i2] = (ushort)((1000 / Average[i2]) * FlatMean2);
                                            }
                                            #endregion 
                                            // Zeroes Flat along the border: three full rows at the
                                            // top (TB = 3 * 1000) and at the bottom, plus two
                                            // triangles below the top rows. For row 3 + jj, the
                                            // first 115 - jj columns and the columns from 885 + jj
                                            // to 999 are cleared, so row 3 loses columns 0 to 114
                                            // and 885 to 999, and row 117 loses only columns 0 and
                                            // 999. Corrected pixels there become 0 before bit 15
                                            // is set.
                                            if (FLG_Size1)
                                            {
                                                int TB = 3000;
                                                Array.Clear(Flat, 0, TB);
                                                Array.Clear(Flat, SIZE_HORIZONTAL * SIZE_VERTICAL - TB, TB);
                                                for (int jj = 0; jj < 115; jj++)
                                                {
                                                    int Num1 = TB + jj * SIZE_HORIZONTAL;
                                                    int Num2 = TB + SIZE_HORIZONTAL - 115 + jj * 1001;
                                                    int L = 115 - jj;

                                                    Array.Clear(Flat, Num1, L);
                                                    Array.Clear(Flat, Num2, L);
                                                }
                                            }
                                            else
                                            {
                                                // Same border for the second layout: three rows of
                                                // 1300 at each end and triangles 270 wide on rows 3
                                                // to 272, with the right one starting at column 1030
                                                // + jj.
                                                int TB = 3900;
                                                Array.Clear(Flat, 0, TB);
                                                Array.Clear(Flat, SIZE2_HORIZONTAL * SIZE2_VERTICAL - TB, TB);
                                                for (int jj = 0; jj < 270; jj++)
                                                {
                                                    int Num1 = TB + jj * SIZE2_HORIZONTAL;
                                                    int Num2 = TB + SIZE2_HORIZONTAL - 270 + jj * 1301;
                                                    int L = 270 - jj;

                                                    Array.Clear(Flat, Num1, L);
                                                    Array.Clear(Flat, Num2, L);
                                                }
                                            }
                                            FlatFieldCorrectionIsReady = true;
                                            SNofFlatField = SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4");
                                            lblSNforFlatField.Content = "Available for SN:" + SNofFlatField.ToString();
                                            // Switching to one-time here makes the CreateTif or
                                            // CreateBitmap call below cancel the worker, which
                                            // ends the continuous flat-field run.
                                            rbtnOneTime.IsChecked = true;
                                            if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                                            {
                                                int k = string.Compare(SNofFlatField, SNofOperated, true);
                                                if (FlatFieldCorrectionIsReady && k == 0 && mblnSend) { btnSaveImageFlatField.IsEnabled = true; }
                                                else { btnSaveImageFlatField.IsEnabled = false; }
                                            }
                                            else { btnSaveImageFlatField.IsEnabled = false; }
                                        }
                                    }//end of if (GettingFlat)
                                    // Once a table exists, each accepted frame is corrected with
                                    // it and bit 15 is set: raw 3200 with Flat 1250 gives 32768 |
                                    // 4000.
                                    if (FlatFieldCorrectionIsReady)
                                    {
                                        for (int i = 0; i < PixelNum; i++)
                                        {
                                            FlatCorrection16[i] = (ushort)(MSB_16BIT | (ushort)(pixels16_2[i] * Flat[i] / 1000.0));
                                        }
                                    }
                                    if ((bool)rbtnTIFF.IsChecked)//tif_file
                                    {
                                        CreateTif("Normal", strFile);
                                    }
                                    if ((bool)rbtnBMP.IsChecked)//bitmap_file
                                    {
                                        CreateBitmap("Normal", strFile);
                                    }
                                    DateTime current = DateTime.Now;
                                    tbox1.AppendText("Image Capture Finished at " + current.ToString("HH:mm:ss.fff") + "." + System.Environment.NewLine + System.Environment.NewLine);
                                    tbox1.ScrollToEnd();
                                    // Each flat frame is saved as <serial>_frame<k>_forCal.tif.
                                    // The counter has already advanced, so k = NumberOfFlatField -
                                    // 1, and passing blnFrame true makes CreateTif write pixels16
                                    // instead of Flat.
                                    if (GettingFlat && !FLG_ForceTrig)
                                    {
                                        string strSerial = SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4");
                                        string strDir = CreateDeviceDirectoryName();
                                        string strTif = "_" + "frame" + (NumberOfFlatField - 1) + "_forCal";
                                        strFile = strDir + strSerial + strTif;
                                        CreateTif("Save", strFile, true);
                                        WriteLog("Create file of " + "\"" + strSerial + strTif + ".tif" + "\"");
                                        FlatFieldWriteLog("Create file of " + "\"" + strSerial + strTif + ".tif" + "\"");
                                    }
                                    // After the last flat frame, writes SN<serial>.tif while
                                    // GettingFlat is still true, so CreateTif writes Flat, then
                                    // writes the .CAL file, and only then clears GettingFlat.
                                    if (NumberOfFlatField == NumberOfAverage + 1)
                                    {
                                        strFile = CreateDeviceDirectoryName() + "SN" + SNofFlatField;
                                        CreateTif("Save", strFile);
                                        WriteLog("Create file of " + "\"SN" + SNofFlatField + ".tif" + "\"");
                                        FlatFieldWriteLog("Create file of " + "\"SN" + SNofFlatField + ".tif" + "\"");
                                        CreateCalFile(strFile);
                                        WriteLog("Create file of " + "\"SN" + SNofFlatField + ".cal" + "\"");
                                        FlatFieldWriteLog("Create file of " + "\"SN" + SNofFlatField + ".cal" + "\"");
                                        GettingFlat = false;

                                        //Select "forCal.tif" file acquired to create flat field frame and delete others
                                        string strSerial = SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4");
                                        string strDir = CreateDeviceDirectoryName();
                                        string[] strTif = new string[] { strSerial + "_frame1_forCal.tif", strSerial + "_frame2_forCal.tif", strSerial + "_frame3_forCal.tif", strSerial + "_frame4_forCal.tif", strSerial + "_frame5_forCal.tif",
                                                        strSerial + "_frame6_forCal.tif",strSerial + "_frame7_forCal.tif", strSerial + "_frame8_forCal.tif", strSerial + "_frame9_forCal.tif", strSerial + "_frame10_forCal.tif" };
                                        Console.WriteLine(NumberOfAverage - 1);
                                        Console.WriteLine(strTif.Length);
                                        // Index i names frame i + 1, so this deletes frame files
                                        // numbered above NumberOfAverage that an earlier run with
                                        // more frames left behind: with 3 it removes frames 4 to
                                        // 10. With more than 10 frames nothing is deleted.
                                        for (int i = NumberOfAverage; i < strTif.Length; i++)
                                        {
                                            string strDel = strDir + strTif[i];
                                            Console.WriteLine(strDel);
                                            if (System.IO.File.Exists(strDel) == true)
                                            {
                                                System.IO.File.Delete(strDel);
                                            }
                                        }
                                        MessageBox.Show("The flat field frame \"SN" + SNofFlatField + ".tif\" was created successfully.",
                                        "Flat field frame (create)", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    }
                                }
                                else
                                {
                                    tbox1.AppendText("****Image Caputure Failed.****" + Environment.NewLine);
                                    Worker.CancelAsync();
                                    GettingFlat = false;
                                }
                            }
                            ));
                            continue;
                        }
                        else
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                            {
                                tbox1.AppendText("****Image Caputure Failed.****" + Environment.NewLine);
                                Worker.CancelAsync();
                                GettingFlat = false;
                            }
                            ));
                            continue;
                        }
                    }
                }
                // Reached by modes 4 and 6 and by stopped captures, so the worker ends after that
                // single pass.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    Worker.CancelAsync();
                    GettingFlat = false;
                }
                ));
                return;
            }
        }
        /// <summary>
        /// Encodes one Gray16 frame with two bytes per pixel in each row stride. The source is
        /// pixels16 by default, Flat while a flat table is being built (except per-frame saves),
        /// and FlatCorrection16 when SaveWithFlatField is set, which wins. Display sizes keep the
        /// aspect of the rotated image: 400 * 1.506 = 602 and 400 * 1706 / 1300 = 524.
        /// </summary>
        private void CreateTif(string Mode, string FileName, bool blnFrame = false)
        {
            int stride = 0;
            int sizeHorizontal = 0;
            int SizeVertical = 0;
            if (FLG_Size1)
            {
                sizeHorizontal = SIZE_HORIZONTAL; SizeVertical = SIZE_VERTICAL; stride = SIZE_HORIZONTAL * 2;
                image1.Height = 400; image1.Width = 602;
            }
            else
            {
                sizeHorizontal = SIZE2_HORIZONTAL; SizeVertical = SIZE2_VERTICAL; stride = SIZE2_HORIZONTAL * 2;
                image1.Height = 400; image1.Width = 524;
            }
            BitmapSource bSrc = BitmapSource.Create(sizeHorizontal, SizeVertical,
                                                    96, 96, PixelFormats.Gray16, null, pixels16, stride);
            if (GettingFlat && !blnFrame)
            {
                bSrc = BitmapSource.Create(sizeHorizontal, SizeVertical, 96, 96, PixelFormats.Gray16, null, Flat, stride);
            }
            if (SaveWithFlatField)
            {
                bSrc = BitmapSource.Create(sizeHorizontal, SizeVertical, 96, 96, PixelFormats.Gray16, null, FlatCorrection16, stride);
            }

            TiffBitmapEncoder TIFencoder = new TiffBitmapEncoder();
            TIFencoder.Compression = TiffCompressOption.None;
            // The encoder gets its frame before bSrc can be swapped for the auto-contrast copy, so
            // saved files keep unstretched data while the screen shows the stretch.
            TIFencoder.Frames.Add(BitmapFrame.Create(bSrc));
            if (Mode != "Save")
            {
                if (chboxAutoContrast.IsChecked == true)
                {
                    bSrc = BitmapSource.Create(sizeHorizontal, SizeVertical,
                                96, 96, PixelFormats.Gray16, null, pixels16_auto, stride);
                }
                image1.Source = RotateImage(bSrc, 270);
            }
            if (rbtnContinuousSave.IsChecked == true || Mode == "Save")
            {
                string stringPath;
                int intLength = FileName.Length;
                // Adds ".tif" unless the name already ends with it: "scan.tif" stays as it is and
                // "scan" becomes "scan.tif".
                if (FileName.LastIndexOf(".tif") == intLength - 4)
                {
                    stringPath = FileName;
                }
                else
                {
                    stringPath = FileName + ".tif";
                }
                //create a stream in which to write the encoded image to.
                using (var stream = new FileStream(stringPath, FileMode.Create))
                {
                    TIFencoder.Save(stream);
                }
            }
            else if ((bool)rbtnOneTime.IsChecked && Mode == "Normal")
            {
                // One-time captures that are not saved end the worker here, after this single
                // frame is shown.
                Worker.CancelAsync();
            }
        }
        /// <summary>
        /// Builds a 24-bit gray image from pixels16_2 by dividing by 64 and clamping to 0 to 255,
        /// writing the same byte three times per pixel. Example: 6400 gives 100 and 16383 gives
        /// 255. It saves and shows the result in the same cases as CreateTif.
        /// </summary>
        private void CreateBitmap(string Mode, string FileName)
        {
            int PixelNum = 0, k = 0;
            int H = 0, V = 0;
            int i = 0;
            int stride = 0;
            if (FLG_Size1)
            {
                stride = SIZE_HORIZONTAL * 3; H = SIZE_HORIZONTAL; V = SIZE_VERTICAL; PixelNum = SIZE_IMAGE;
                image1.Height = 400; image1.Width = 602;
            }
            else
            {
                stride = SIZE2_HORIZONTAL * 3; H = SIZE2_HORIZONTAL; V = SIZE2_VERTICAL; PixelNum = SIZE2_IMAGE;
                image1.Height = 400; image1.Width = 524;
            }
            while (i < PixelNum)
            {
                double value = (double)pixels16_2[i] / 64;
                if (value > 255) value = 255; if (value < 0) value = 0;
                byte usPixel16 = (byte)value;
                bytBufDraw[k++] = usPixel16;
                bytBufDraw[k++] = usPixel16;
                bytBufDraw[k++] = usPixel16;
                i++;
            }
            BitmapSource bSrc = BitmapSource.Create(H, V, 96, 96, PixelFormats.Bgr24, null, bytBufDraw, stride);
                BmpBitmapEncoder BMPencoder = new BmpBitmapEncoder();
                BMPencoder.Frames.Add(BitmapFrame.Create(bSrc));
            if (rbtnContinuousSave.IsChecked == true || Mode == "Save")
            {
                string stringPath;
                int intLength = FileName.Length;
                if (FileName.LastIndexOf(".bmp") == intLength - 4)
                {
                    stringPath = FileName;
                }
                else
                {
                    stringPath = FileName + ".bmp";
                }
                //create a stream in which to write the encoded image to.
                using (var stream = new FileStream(stringPath, FileMode.Create))
                {
                    BMPencoder.Save(stream);
                }
            }
            else { if ((bool)rbtnOneTime.IsChecked && Mode == "Normal") { Worker.CancelAsync(); } }
            if (rbtnBMP.IsChecked == true || Mode != "Save")
            {
                image1.Source = RotateImage(bSrc, 270);
            }
        }
        /// <summary>
        /// Writes a 12-byte header followed by the Flat table as little-endian ushorts. The array
        /// is the size of the full response buffer, so the file is 12 + 2 * pixels + 4 zero bytes,
        /// 3,012,016 bytes for the first layout. Any error is shown in a message box instead of
        /// being thrown.
        /// </summary>
        private void CreateCalFile(string FileName)
        {
            try
            {
                byte[] Data;
                byte[] Header;
                byte[] b = new byte[2];

                int PixelNum = 0;
                if (FLG_Size1)
                {
                    Data = new byte[Buffer_Size];
                    Header = new byte[] { 0x02, 0, 0, 0, 0xE8, 0x03, 0, 0, 0xE2, 0x05, 0, 0 };
                    PixelNum = SIZE_IMAGE;
                }
                else
                {
                    Data = new byte[Buffer2_Size];
                    Header = new byte[] { 0x02, 0, 0, 0, 0x14, 0x05, 0, 0, 0xAA, 0x06, 0, 0 };
                    PixelNum = SIZE2_IMAGE;
                }
                for (int i = 0; i < PixelNum; i++)
                {
                    b = BitConverter.GetBytes(Flat[i]);
                    Data[i * 2] = b[0]; Data[i * 2 + 1] = b[1];
                }

                byte[] calData = new byte[Data.Length];
                for (int i = 0; i < 12; i++) calData[i] = Header[i];
                for (int i = 12; i < calData.Length; i++) calData[i] = Data[i - 12];

                string FILE_NAME = FileName + ".CAL";

                int dataLength = calData.Length;
                System.IO.FileStream fs = new System.IO.FileStream(FILE_NAME, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                fs.Write(calData, 0, dataLength);
                fs.Close();
            }
            catch (Exception exp)
            {
                MessageBox.Show("Failed in the save of the Cal file.\r\n" + "\r\n" + exp.Message);
            }
        }
        /// <summary>
        /// Turns the controls back on only when the run ended without Stop, because the Stop path
        /// does this in Worker_GetDummyImage_RunWorkerCompleted. For image modes with auto contrast
        /// on, it opens a fresh ContrastWindow, then suspends the device if it is marked, and
        /// finally sets the flat-field save button.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!FLG_ForceTrig)
            {
                FLG_ForceTrig = true;
                btnStop.IsEnabled = false;
                gboxFileFormat.IsEnabled = true;
                gboxMode.IsEnabled = true; cboxMode.IsEnabled = true;
                cboxSensor.IsEnabled = true;
                if (rbtnBMP.IsChecked == false) { chboxAutoContrast.IsEnabled = true; }
                btnSendCmdandReceiveData.IsEnabled = true; btnGetFlatImage.IsEnabled = true;
                tboxIncidentThreshold.IsEnabled = true;
                tboxIntegEndThreshold.IsEnabled = true;
                tboxIntegTime.IsEnabled = true;
                tboxAcquisitionTime.IsEnabled = true;
                btnSaveImage.IsEnabled = true;
                tboxNumberOfAverage.IsEnabled = true;
                tboxTimeToSuspend.IsEnabled = true;
                btnSuspend.IsEnabled = true;
                btnResume.IsEnabled = true;
                tboxTrigSens.IsEnabled = true;
                tboxTrigDarkLevel.IsEnabled = true;
                if (cboxMode.SelectedIndex != 3 && cboxMode.SelectedIndex != 4)
                {
                    if (chboxAutoContrast.IsChecked == true)
                    {
                        window = Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
                        if (window != null)
                        {
                            window.Close();
                        }
                        window = new ContrastWindow();
                        window.setParent(this, musLowContrast, musHighContrast);
                        window.Show();
                        updatePixelHistogram(pixels16_2);
                    }
                }

                if (mblnFlatFieldFrame) { mblnFlatFieldFrame = false; FlatFieldWriteLog("**********************************************************************************"); }
                if (SuspDevice[cboxSensor.SelectedIndex])
                {
                    GoToSuspend(); 
                }
                WriteLog("**********************************************************************************");
            }
            // The flat-field save button needs an auto-dark mode, a ready table, a table serial
            // equal to the operated serial, and a last run started in modes 5 or 6.
            if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
            {
                int j = string.Compare(SNofFlatField, SNofOperated, true);
                if (FlatFieldCorrectionIsReady && j == 0 && mblnSend) { btnSaveImageFlatField.IsEnabled = true; }
                else { btnSaveImageFlatField.IsEnabled = false; }
            }
            else { btnSaveImageFlatField.IsEnabled = false; }
        }

        /// <summary>
        /// Starts the photodiode reading, then stops it with fixed parameters and a 16-byte buffer.
        /// TRIG_SUCCESS is true only when both calls return 0. It is called inside a dispatcher
        /// call that already runs on the UI thread, so its own Invoke calls run straight away.
        /// </summary>
        private void GetTrigData()
        {
            TRIG_SUCCESS = false;
            uint success = 0;
            success = CMOS_USB.FENRAREL_GetTrigPdData(DeviceHandle, AcquisitionTime, TrigPdData, out bufferLength, ref IntegParam);
            WriteLog("FENRAREL_GetTrigPdData returned 0x" + success.ToString("X8"));
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                tbox1.AppendText("***FENRAREL_GetTrigPdData***" + "  returned 0x" + success.ToString("X4") + Environment.NewLine);
            }
            ));
            if (success != 0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    tbox1.AppendText("Reading Monitor photodiode failed." + Environment.NewLine);
                    tbox1.ScrollToEnd();
                }
                ));
                return;
            }
            CMOS_USB.UnitIntegrationParameter IntegParamClose;
            IntegParamClose.Xray_Incident_Threshold = 440;
            IntegParamClose.Xray_Integration_End_Threshold = 437;
            IntegParamClose.Integration_Time = 100;

            byte[] TriggerData = new byte[0x10];

            ulong stopBufferLength = 0;
            success = CMOS_USB.FENRAREL_StopTrigPdData(DeviceHandle, TriggerData, out stopBufferLength, ref IntegParamClose);
            WriteLog("FENRAREL_StopTrigPdData returned 0x" + success.ToString("X8"));
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                tbox1.AppendText("***FENRAREL_StopTrigPdData***" + "  returned 0x" + success.ToString("X4") + Environment.NewLine);
            }
            ));
            if (success == 0)
            {
                TRIG_SUCCESS = true;
            }
            else
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    tbox1.AppendText("Error occurred at Finish Phase of Monitor photodiode Reading.");
                    tbox1.ScrollToEnd();
                }
                ));
            }
        }

        /// <summary>
        /// Waits for the aborted capture thread to end, then runs GetDummyImage on its own thread
        /// and waits for it.
        /// </summary>
        private void Worker_GetDummyImage_DoWork(object sender, DoWorkEventArgs e)
        {
            do { } while (ThreadImage.IsAlive);
            ThreadDummy = new Thread(new ThreadStart(GetDummyImage));
            ThreadDummy.IsBackground = true;
            ThreadDummy.Start();
            ThreadDummy.Join();
        }

        /// <summary>
        /// Completes a Stop: it clears the flat and auto-dark flags, turns the controls back on,
        /// puts back the radio buttons saved for a flat run, logs the result and suspends the
        /// device if it is marked.
        /// </summary>
        private void Worker_GetDummyImage_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (Worker.IsBusy)
            {
                Worker.Dispose();
            }
            GettingFlat = false;
            AutoDark = false;
            btnStop.IsEnabled = false;
            gboxFileFormat.IsEnabled = true;
            gboxMode.IsEnabled = true; cboxMode.IsEnabled = true;
            cboxSensor.IsEnabled = true;
            if (rbtnBMP.IsChecked == false) { chboxAutoContrast.IsEnabled = true; }
            btnSendCmdandReceiveData.IsEnabled = true; btnGetFlatImage.IsEnabled = true;
            tboxIncidentThreshold.IsEnabled = true; 
            tboxIntegEndThreshold.IsEnabled = true;
            tboxIntegTime.IsEnabled = true;
            tboxAcquisitionTime.IsEnabled = true;
            btnSaveImage.IsEnabled = true; 
            tboxNumberOfAverage.IsEnabled = true;
            tboxTimeToSuspend.IsEnabled = true;
            btnSuspend.IsEnabled=true;
            btnResume.IsEnabled = true;
            tboxTrigSens.IsEnabled = true;
            tboxTrigDarkLevel.IsEnabled = true;
            if (mblnFlatFieldFrame)
            {
                rbtnOneTime.IsChecked = mblnOneTime; rbtnContinuousNoSave.IsChecked = mblnConCapt; rbtnContinuousSave.IsChecked = mblnConSave;
                mblnFlatFieldFrame = false; 
                FlatFieldWriteLog(ResultImage);
                FlatFieldWriteLog("**********************************************************************************");
            }
            WriteLog(ResultImage);
            if (SuspDevice[cboxSensor.SelectedIndex])
            {
                GoToSuspend();
            }
            if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
            {
                int i = string.Compare(SNofFlatField, SNofOperated, true);
                if (FlatFieldCorrectionIsReady && i == 0 && mblnSend) { btnSaveImageFlatField.IsEnabled = true; }
                else { btnSaveImageFlatField.IsEnabled = false; }
            }
            else { btnSaveImageFlatField.IsEnabled = false; }
            WriteLog("**********************************************************************************");
        }
        /// <summary>
        /// Rotates by the given angle (270 at every call) and converts to Gray16, so even BMP
        /// output is shown as 16-bit gray.
        /// </summary>
        private FormatConvertedBitmap RotateImage(BitmapSource BmpSrc, uint RotationAngle)
        {
            TransformedBitmap rotatedBmp = new TransformedBitmap();
            rotatedBmp.BeginInit();
            rotatedBmp.Source = BmpSrc;
            rotatedBmp.Transform = new RotateTransform(RotationAngle);
            rotatedBmp.EndInit();
            FormatConvertedBitmap ConvertBmp = new FormatConvertedBitmap();
            ConvertBmp.BeginInit();
            ConvertBmp.Source = rotatedBmp;
            ConvertBmp.DestinationFormat = PixelFormats.Gray16;
            ConvertBmp.EndInit();

            return ConvertBmp;
        }
        /// <summary>
        /// For continuous save, asks for a folder first, and cancelling the dialog leaves
        /// everything unchanged. It then locks the inputs, takes the handle of the selected sensor
        /// and starts Worker with FLG_ForceTrig false.
        /// </summary>
        private void btnSendCmdandReceiveData_Click(object sender, RoutedEventArgs e)
        {
            if (!Worker.IsBusy)
            {
                if (rbtnContinuousSave.IsChecked == true)
                {
                    System.Windows.Forms.FolderBrowserDialog dlgFolder = new System.Windows.Forms.FolderBrowserDialog();
                    dlgFolder.Description = "Please specify the folder.";
                    dlgFolder.RootFolder = System.Environment.SpecialFolder.Desktop;
                    if (dlgFolder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        strContinuousDirectory = dlgFolder.SelectedPath.ToString();
                    }
                    else
                    {
                        return;
                    }
                }
            }
            btnSendCmdandReceiveData.IsEnabled = false; btnGetFlatImage.IsEnabled = false;
            tboxIncidentThreshold.IsEnabled = false;
            tboxIntegEndThreshold.IsEnabled = false; 
            tboxIntegTime.IsEnabled = false;
            tboxAcquisitionTime.IsEnabled = false;
            btnSaveImage.IsEnabled = false; 
            tboxNumberOfAverage.IsEnabled = false;
            tboxTimeToSuspend.IsEnabled = false;
            btnSuspend.IsEnabled = false;
            btnResume.IsEnabled = false;
            btnSaveImageFlatField.IsEnabled = false;
            NumberOfFlatField = 1;
            GettingFlat = false;
            tboxTrigSens.IsEnabled = false;
            tboxTrigDarkLevel.IsEnabled = false;
            try
            {
                WriteLog("**********************************************************************************");
                DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];
                gboxFileFormat.IsEnabled = false;
                gboxMode.IsEnabled = false;
                cboxMode.IsEnabled = false;
                cboxSensor.IsEnabled = false;
                chboxAutoContrast.IsEnabled = false;
                if (tbox1.Text.Length > 0)
                {
                    tbox1.AppendText(System.Environment.NewLine);
                }
                tbox1.AppendText("Data Acquisition Start!" + System.Environment.NewLine);
                tbox1.ScrollToEnd();
                if (!Worker.IsBusy)
                {
                    FLG_ForceTrig = false;
                    Worker.RunWorkerAsync();
                    // Stop is enabled only for modes 0, 1, 5 and 6 or for continuous captures; for
                    // example mode 2 with one-time returns here with Stop still disabled.
                    if (cboxMode.SelectedIndex != 0 && cboxMode.SelectedIndex != 1 && cboxMode.SelectedIndex != 5 && cboxMode.SelectedIndex != 6)
                    {
                    if (rbtnContinuousNoSave.IsChecked != true && rbtnContinuousSave.IsChecked != true)
                    {
                        return;
                    }
                    }
                    btnStop.IsEnabled = true;

                    if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6) { mblnSend = true; }
                    else { mblnSend = false; }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// For modes 0, 1, 5 and 6 with a capture in progress: sets FLG_ForceTrig, aborts the bulk
        /// pipe and, if that returns 0, ends the capture thread and starts the dummy-image worker.
        /// In every other case it only asks Worker to cancel after its current pass.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            btnStop.IsEnabled = false;
            if (ThreadImage.IsAlive)
            {
                if (cboxMode.SelectedIndex == 0 || cboxMode.SelectedIndex == 1 || cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6) //forcetrig相当
                {
                    FLG_ForceTrig = true;
                    uint success = 0;
                    success = CMOS_USB.FENRAREL_AbortBulkPipe(DeviceHandle);
                    WriteLog("FENRAREL_AbortBulkPipe returned 0x" + success.ToString("X8"));
                    if (mblnFlatFieldFrame) 
                    { FlatFieldWriteLog("FENRAREL_AbortBulkPipe returned 0x" + success.ToString("X8")); }
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        tbox1.AppendText("***FENRAREL_AbortBulkPipe***" + "  returned 0x" + success.ToString("X4") + Environment.NewLine);
                    }
                    ));
                    if (success == 0)
                    {
                        ThreadImage.Abort();
                        do { } while (ThreadImage.IsAlive);
                        if (!Worker_GetDummyImage.IsBusy)
                        {
                            Worker_GetDummyImage.RunWorkerAsync();
                        }
                    }
                }
                else
                {
                    Worker.CancelAsync();
                }
            }
            else
            {
                Worker.CancelAsync();
            }
        }

        private void btnTextboxClear_Click(object sender, RoutedEventArgs e)
        {
            tbox1.Clear();
        }

        /// <summary>
        /// Filter index 1 saves TIFF and index 2 saves BMP. Both use "Save" mode, so the file is
        /// written whichever radio button is checked.
        /// </summary>
        private void SaveImage()
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "TIFF Image(*.tif)|*.tif|Bitmap Image(*.bmp)|*.bmp";
            dlg.FilterIndex = 1;
            dlg.Title = "Save As";
            dlg.RestoreDirectory = false;

            // Show save file dialog box
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // Save document

                string strFile = dlg.FileName;
                switch (dlg.FilterIndex)
                {
                    case 1://tif
                        CreateTif("Save", strFile);
                        break;
                    case 2://bitmap
                        CreateBitmap("Save", strFile);
                        break;
                    default:
                        break;
                }
            }
        }
        private void btnSaveImage_Click(object sender, RoutedEventArgs e)
        {
            SaveImage();
        }
        /// <summary>
        /// Closes all three slots, whatever DEVICE_CONNECTED is.
        /// </summary>
        private void CloseAllDevice()
        {
            for (int i = 0; i < MAXIMUM_DEVICE_COUNT; i++)
            {
                CMOS_USB.USB_CloseDevice(DeviceHandle_List[i]);
                WriteLog("FENRAREL_Closedevice was called.");
            }
            tbox1.ScrollToEnd();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Refuses to close while an acquisition is running.
            e.Cancel = !FLG_ForceTrig;
        }

        /// <summary>
        /// Closes the devices and the contrast window, then stops the device notifications
        /// registered by connectMyDevice.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            CloseAllDevice();
            window = Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
            if (window != null)
            {
                window.Close();
            }
            WriteLog("Window Closed");

            for (int i = 0; i < myDeviceManagement.Length; i++)
            {
                myDeviceManagement[i].StopReceivingDeviceNotifications(deviceNotificationHandle[i]);
            }
        }

        /// <summary>
        /// Works only after a frame has been accepted and with TIFF output. It stretches pixels16
        /// between the stored levels, shows the result, and opens a ContrastWindow or brings an
        /// existing one to the front.
        /// </summary>
        private void chboxAutoContrast_Checked(object sender, RoutedEventArgs e)
        {
            if (dataOK == true && rbtnTIFF.IsChecked == true)
            {
                UpdateImageContrast(pixels16, false, musLowContrast, musHighContrast);
                UpdateDisplayedImage(pixels16_auto);
                window = Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
                if (window == null)
                {
                    window = new ContrastWindow();
                    window.setParent(this, musLowContrast, musHighContrast);
                    window.Show();
                    updatePixelHistogram(pixels16_2);
                }
                else
                {
                    window.Activate();
                }
            }
        }

        /// <summary>
        /// Shows pixels16 without stretching and closes the contrast window.
        /// </summary>
        private void chboxAutoContrast_Unchecked(object sender, RoutedEventArgs e)
        {
            if (dataOK == true && rbtnTIFF.IsChecked == true)
            {
                int stride = 0;
                int sizeHorizontal = 0;
                int SizeVertical = 0;
                if (FLG_Size1)
                {
                    sizeHorizontal = SIZE_HORIZONTAL; SizeVertical = SIZE_VERTICAL; stride = SIZE_HORIZONTAL * 2;
                    image1.Height = 400; image1.Width = 602;
                }
                else
                {
                    sizeHorizontal = SIZE2_HORIZONTAL; SizeVertical = SIZE2_VERTICAL; stride = SIZE2_HORIZONTAL * 2;
                    image1.Height = 400; image1.Width = 524;
                }
                BitmapSource bSrc = BitmapSource.Create(sizeHorizontal, SizeVertical,
                                            96, 96, PixelFormats.Gray16, null, pixels16, stride);

                image1.Source = RotateImage(bSrc, 270);
                window = Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
                if (window != null)
                {
                    window.Close();
                }
            }
        }

        private void rbtnBMP_Unchecked(object sender, RoutedEventArgs e)
        {
            chboxAutoContrast.IsEnabled = true;
        }

        private void rbtnBMP_Checked(object sender, RoutedEventArgs e)
        {
            chboxAutoContrast.IsEnabled = false;
        }

        /// <summary>
        /// Modes 3 and 4 are single readings, so they force one-time capture and disable both
        /// continuous options.
        /// </summary>
        private void cboxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StartFlg)
            {
                if (cboxMode.SelectedIndex != 3 && cboxMode.SelectedIndex != 4)
                {
                    rbtnContinuousNoSave.IsEnabled = true;
                    rbtnContinuousSave.IsEnabled = true;
                }
                else
                {
                    rbtnOneTime.IsChecked = true;
                    rbtnContinuousNoSave.IsEnabled = false;
                    rbtnContinuousSave.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Yes creates a new flat field frame, allowed only in modes 5 or 6; No loads an existing
        /// one. Nothing happens while Worker is busy.
        /// </summary>
        private void btnGetFlatImage_Click(object sender, RoutedEventArgs e)
        {
            if (!Worker.IsBusy)
            {
                MessageBoxResult Flat = MessageBox.Show(
                    "If you create a new flat field frame, click \"Yes\"." + Environment.NewLine +
                    "If you load a existing flat field frame, click \"No\"." + Environment.NewLine +
                    "If you cancel this procedure, click \"Cancel\". ",
                    "Flat field frame (create or load?)", MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                switch (Flat)
                {
                    case MessageBoxResult.Yes:
                        if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6) CreateFlatFieldFrame();
                        else MessageBox.Show("Choose command, " + Environment.NewLine + "FENRAREL_GetXrayCorrectionImage XrayImage.mode = 0x1 or" + Environment.NewLine + "FENRAREL_GetXrayCorrectionImage XrayImage.mode = 0x2",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case MessageBoxResult.No:
                        ReadFlatFieldFrame();
                        break;
                }
            }
        }

        /// <summary>
        /// The flag is set only around SaveImage, so only this save picks FlatCorrection16 in
        /// CreateTif.
        /// </summary>
        private void btnSaveImageFlatField_Click(object sender, RoutedEventArgs e)
        {
            SaveWithFlatField = true;
            SaveImage();
            SaveWithFlatField = false;
        }

        /// <summary>
        /// Order matters: close all slots, clear the list, load the ID lists, search, wait 3 s,
        /// then register for notifications. A successful start disables this button.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            WriteLog("**********************************************************************************");
            CloseAllDevice();
            cboxSensor.Items.Clear();
            DeviceInfo.GetDeviceInfo(out VID, out PID, out GUID);
            SearchingSensors();
            if (DEVICE_CONNECTED != 0)
            {
                System.Threading.Thread.Sleep(3000);
            }
            if (DEVICE_CONNECTED != 0 && GetSensorInfo)
            {
                connectMyDevice();
                if (myDeviceDetected)
                {
                    WriteLogSelectDevice();
                    btnStart.IsEnabled = false;
                    for (int i = 0; i < DEVICE_CONNECTED; i++)
                    {
                        tbox1.AppendText(cboxSensor.Items[i] + " has been connected." + Environment.NewLine);
                        tbox1.ScrollToEnd();
                    }
                }
            }
            WriteLog("**********************************************************************************");
        }

        /// <summary>
        /// Sets the inputs, the action buttons and Stop as three groups, then pumps the dispatcher
        /// so the change is drawn before the worker starts.
        /// </summary>
        private void ChangeControlEnabled(bool blnSend, bool blnStop, bool blnOther)
        {
            gboxFileFormat.IsEnabled = blnOther;
            gboxMode.IsEnabled = blnOther;
            cboxMode.IsEnabled = blnOther;
            cboxSensor.IsEnabled = blnOther;
            chboxAutoContrast.IsEnabled = blnOther;
            tboxIncidentThreshold.IsEnabled = blnOther;
            tboxIntegEndThreshold.IsEnabled = blnOther;
            tboxIntegTime.IsEnabled = blnOther;
            tboxAcquisitionTime.IsEnabled = blnOther;
            tboxTimeToSuspend.IsEnabled = blnOther;
            tboxNumberOfAverage.IsEnabled = blnOther;
            tboxTrigSens.IsEnabled = blnOther;
            tboxTrigDarkLevel.IsEnabled = blnOther;
            btnSendCmdandReceiveData.IsEnabled = blnSend;
            btnGetFlatImage.IsEnabled = blnSend;
            btnSaveImage.IsEnabled = blnSend;
            btnSuspend.IsEnabled = blnSend;
            btnResume.IsEnabled = blnSend;
            btnSaveImageFlatField.IsEnabled = blnSend;
            btnStop.IsEnabled = blnStop;
            DoEvents();
        }

        /// <summary>
        /// Skips selection changes raised while a search is rebuilding the list, and index -1,
        /// which Clear produces.
        /// </summary>
        private void cboxSensor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!mblnSerch && cboxSensor.SelectedIndex >= 0)
            {
                WriteLogSelectDevice();
            }
        }

        /// <summary>
        /// Reads information from the selected device with the current thresholds, sets FLG_Size1
        /// from its type and logs its serial. If the read fails it returns without logging and
        /// leaves FLG_Size1 as it was.
        /// </summary>
        private void WriteLogSelectDevice()
        {
            CMOS_USB.UnitSensorInformation SensorInfo = new CMOS_USB.UnitSensorInformation();
            IntPtr SelectedHandle = DeviceHandle_List[cboxSensor.SelectedIndex];
            IntegParam.Xray_Incident_Threshold = Convert.ToUInt16(tboxIncidentThreshold.Text, 10);
            IntegParam.Xray_Integration_End_Threshold = Convert.ToUInt16(tboxIntegEndThreshold.Text, 10);
            IntegParam.Integration_Time = Convert.ToDouble(tboxIntegTime.Text);
            if (CMOS_USB.FENRAREL_GetSensorInformation(SelectedHandle, ref IntegParam, out SensorInfo) == 0)
            {
                if (SensorInfo.Sensor_Type < 128) FLG_Size1 = true;
                else FLG_Size1 = false;
            }
            else
            {
                return;
            }
            string strSerial = SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4");
            WriteLog("Select Device SN: " + strSerial);
        }

        /// <summary>
        /// Creates the fixed device folder if needed and returns it with a trailing backslash, so
        /// callers append file names directly.
        /// </summary>
        private string CreateDeviceDirectoryName()
        {
            string strDir = "C:\\CALTETIX\\S11684S11685\\Device\\";
            if (!System.IO.Directory.Exists(strDir))
            {
                System.IO.Directory.CreateDirectory(strDir);
            }
            return strDir;
        }

        /// <summary>
        /// Does nothing unless App.blnWriteLog is set. It appends to a Shift-JIS file on the
        /// desktop named by day, month and year, stamping every line of the message with the same
        /// time, so "a\r\nb" becomes two stamped lines. A write error is shown in a message box and
        /// the writer is closed in finally.
        /// </summary>
        private void WriteLog(string WrittenWords)
        {
            if (App.blnWriteLog)
            {
                System.IO.StreamWriter sw = null;
                try
                {
                    LogTime = DateTime.Now;
                    sw = new System.IO.StreamWriter(PathToDesktop + "\\" + "Log_(" + LogTime.ToString("ddMMyy") + ").txt", true, System.Text.Encoding.GetEncoding("Shift-JIS"));
                    System.IO.StringReader sr = new System.IO.StringReader(WrittenWords);
                    while (sr.Peek() > -1)
                    {
                        sw.WriteLine(LogTime.ToString("HH:mm:ss.fff") + " " + sr.ReadLine());
                    }
                }
                catch (Exception exp)
                {
                    MessageBox.Show(WrittenWords + "\r\n" + exp.Message);
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes to &lt;serial&gt;_Log.txt in the device folder, where the serial is the text
        /// after the last colon of the selected entry ("S/N:050123" gives "050123"). It goes
        /// through Dispatcher.Invoke so the worker can call it. Passing blnAppend false starts a
        /// new file, which CreateFlatFieldFrame does for its date line.
        /// </summary>
        private void FlatFieldWriteLog(string WrittenWords, bool blnAppend = true)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                string strSN = cboxSensor.Items[cboxSensor.SelectedIndex].ToString();
                int index = strSN.LastIndexOf(":");
                strSN = strSN.Substring(index + 1);
                LogTime = DateTime.Now;
                System.IO.StreamWriter sw = new System.IO.StreamWriter(CreateDeviceDirectoryName() + strSN + "_Log.txt", blnAppend, System.Text.Encoding.GetEncoding("Shift-JIS"));
                System.IO.StringReader sr = new System.IO.StringReader(WrittenWords);
                while (sr.Peek() > -1)
                {
                    sw.WriteLine(LogTime.ToString("HH:mm:ss.fff") + " " + sr.ReadLine());
                }
                sw.Close();
            }
            ));
        }

        /// <summary>
        /// Mean of the same 100 x 100 block, rows 700 to 799, that the flat-table builder uses:
        /// columns 450 to 549 in the first layout and 600 to 699 in the second.
        /// </summary>
        private void AverageFlatMean(ref double FlatMean, double[] dblValue)
        {
            double Total = 0;
            double[] dblArea = new double[10000];
            if (FLG_Size1)
            {
                for (int i = 0; i < 100; i++)
                {
                    int from = 700450 + i * SIZE_HORIZONTAL;
                    int to = i * 100;
                    Array.Copy(dblValue, from, dblArea, to, 100);
                }
            }
            else
            {
                for (int i = 0; i < 100; i++)
                {
                    int from = 910600 + i * SIZE2_HORIZONTAL;
                    int to = i * 100;
                    Array.Copy(dblValue, from, dblArea, to, 100);
                }
            }
            for (int i = 0; i < 10000; i++) { Total += dblArea[i]; }
            FlatMean = Total / 10000;
        }

        /// <summary>
        /// Runs on its own thread for SearchingSensors. It zeroes the shared SensorInformation
        /// first, so a failed read leaves zeros, and reports the outcome through GetSensorInfo.
        /// </summary>
        private void GetSN(object IntNO)
        {
            int index = (int)IntNO;
            SensorInformation.Lot_Serial_No = 0;
            SensorInformation.Sensor_Type = 0;
            SensorInformation.Firmware_Version = 0;
            if (CMOS_USB.FENRAREL_GetSensorInformation(DeviceHandle_List[index], ref IntegParam, out SensorInformation) == 0)
            {
                GetSensorInfo = true;
                return;
            }
            GetSensorInfo = false;
        }

        /// <summary>
        /// Also makes the selected sensor the current DeviceHandle; the suspend time is read from
        /// its text box as a decimal integer.
        /// </summary>
        private void GoToSuspend()
        {
            uint TimeToSuspend = Convert.ToUInt32(tboxTimeToSuspend.Text, 10);
            DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];
            uint success = CMOS_USB.USB_SuspendDevice(DeviceHandle, TimeToSuspend);
            WriteLog("USB_SuspendDevice returned 0x" + success.ToString("X8"));
            if (mblnFlatFieldFrame) { FlatFieldWriteLog("USB_SuspendDevice returned 0x" + success.ToString("X8")); }
        }

        private void StopSuspend()
        {
            DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];
            uint success = CMOS_USB.USB_ResumeDevice(DeviceHandle);
            WriteLog("USB_ResumeDevice returned 0x" + success.ToString("X8"));
            if (mblnFlatFieldFrame) { FlatFieldWriteLog("USB_ResumeDevice returned 0x" + success.ToString("X8")); }
        }

        /// <summary>
        /// Marks the slot as suspended, so later runs resume the device first and suspend it again
        /// when they finish.
        /// </summary>
        private void btnSuspend_Click(object sender, RoutedEventArgs e)
        {
            WriteLog("**********************************************************************************");
            SuspDevice[cboxSensor.SelectedIndex] = true;
            GoToSuspend();
            tbox1.AppendText("***USB_SuspendDevice***" + Environment.NewLine);
            WriteLog("**********************************************************************************");
        }

        /// <summary>
        /// Clears the slot's mark, so later runs leave the device awake.
        /// </summary>
        private void btnResume_Click(object sender, RoutedEventArgs e)
        {
            WriteLog("**********************************************************************************");
            SuspDevice[cboxSensor.SelectedIndex] = false;
            StopSuspend();
            tbox1.AppendText("***USB_ResumeDevice***" + Environment.NewLine);
            WriteLog("**********************************************************************************");
        }

        /// <summary>
        /// Builds a text block from the operating system, processor and computer system classes; OS
        /// architecture is added only when the OS major version is 6 or higher. The closing rule is
        /// added in finally, even if a query throws.
        /// </summary>
        private void PcSystemInfo(out string strInfo)
        {
            strInfo = "System Information\r\n" + "===============================================================================\r\n";
            ManagementClass mcOperatingSystem = null;
            ManagementClass mcProcessor = null;
            ManagementClass mcComputerSystem = null;
            try
            {
                OperatingSystem os = Environment.OSVersion;
                mcOperatingSystem = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mcOperatingSystem.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    strInfo = strInfo + "OS\t\t\t\t = " + mo["Caption"] + "\r\n";
                    strInfo = strInfo + "Version\t\t\t = " + mo["Version"] + mo["CSDVersion"] + "\r\n";
                    strInfo = strInfo + "Memory Size\t\t = " + mo["TotalVisibleMemorySize"] + "\r\n";
                    strInfo = strInfo + "System Name\t\t = " + mo["CSName"] + "\r\n";
                    strInfo = strInfo + "OS Manufacturer\t\t = " + mo["Manufacturer"] + "\r\n";
                    if (os.Version.Major >= 6)
                    {
                        strInfo = strInfo + "OS Architecture\t\t = " + mo["OSArchitecture"] + "\r\n";
                    }
                }
                moc.Dispose();
                mcOperatingSystem.Dispose();

                mcProcessor = new ManagementClass("Win32_Processor");
                moc = mcProcessor.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    strInfo = strInfo + "Processor\t\t\t = " + mo["Name"] + "\r\n";
                }
                moc.Dispose();
                mcProcessor.Dispose();

                mcComputerSystem = new ManagementClass("Win32_ComputerSystem");
                moc = mcComputerSystem.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    strInfo = strInfo + "System Manufacturer\t = " + mo["Manufacturer"] + "\r\n";
                    strInfo = strInfo + "System Model\t\t = " + mo["Model"] + "\r\n";
                }
                moc.Dispose();
                mcComputerSystem.Dispose();
            }
            finally
            {
                if (mcComputerSystem != null) mcComputerSystem.Dispose();
                if (mcProcessor != null) mcProcessor.Dispose();
                if (mcOperatingSystem != null) mcOperatingSystem.Dispose();
                strInfo = strInfo + "===============================================================================";
            }
        }

        /// <summary>
        /// Does nothing for stopped captures. Otherwise it averages the center block of pixels16_2
        /// and, except in modes 2 and 7, prints a dose. Auto-dark modes divide directly, while the
        /// others first subtract 5000 and clamp at zero. Example: average 6360 with coefficient
        /// 13.6 gives 100 normally and 468 in auto-dark.
        /// </summary>
        private void OutputRangeAndDoseCurrent(int PixelNum)
        {
            if (!FLG_ForceTrig)
            {
                double[] dblPixels = new double[SIZE2_IMAGE];
                double AverageOutput;
                for (int i = 0; i < PixelNum; i++)
                {
                    dblPixels[i] = pixels16_2[i];
                }
                AverageOutput = 0;
                AverageFlatMean(ref AverageOutput, dblPixels);
                tbox1.Text += "Average output : " + AverageOutput.ToString("0") + " [LSB]" + Environment.NewLine;
                WriteLog("Average output : " + AverageOutput.ToString("0") + " [LSB]");
                if (mblnFlatFieldFrame) { FlatFieldWriteLog("Average output : " + AverageOutput.ToString("0") + " [LSB]"); }
                if (cboxMode.SelectedIndex != 2 && cboxMode.SelectedIndex != 7)
                {
                    double Dose;
                    if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                    {
                        Dose = AverageOutput / (double)dCoeff;
                    }
                    else
                    {
                        AverageOutput -= 5000;
                        if (AverageOutput < 0) AverageOutput = 0;
                        Dose = AverageOutput / (double)dCoeff;
                    }
                    tbox1.Text += "Total X-ray dose : " + Dose.ToString("0") + " [uGy]" + Environment.NewLine;
                    WriteLog("Total X-ray dose : " + Dose.ToString("0") + " [uGy]");
                    if (mblnFlatFieldFrame) { FlatFieldWriteLog("Total X-ray dose : " + Dose.ToString("0") + " [uGy]"); }
                }
            }
        }

        /// <summary>
        /// If SN&lt;serial&gt;.tif already exists: No backs up the old files first, Yes overwrites
        /// them, and Cancel stops. It then starts a new per-sensor log, saves the radio buttons and
        /// runs the worker in continuous no-save mode, so frames keep coming until NumberOfAverage
        /// have been collected.
        /// </summary>
        private void CreateFlatFieldFrame()
        {
            string strDirDevice = "", strSnFile = "", SensorNameString = "";
            if (CheckCorrectionFile(out strDirDevice, out strSnFile, out SensorNameString) == true)
            {
                MessageBoxResult result = MessageBox.Show("The flat field frame " + "\"SN" + SensorNameString + ".tif" + "\"" + " already exists in the folder " + "\"" +  strDirDevice + "\"" + "." + Environment.NewLine +
                    "If you overwrite the existing frame, click \"yes\"." + Environment.NewLine +
                    "If you retain the existing frame and create a new one, click \"No\"." + Environment.NewLine +
                    "If you cancel this procedure, click \"cancel\".",
                    "Flat field frame (overwrite or create a new one)", MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                if (result == MessageBoxResult.No) { BackupFlatFieldFrame(SensorNameString); }
                else if (result == MessageBoxResult.Cancel) { return; }
            }
            try
            {
                string strPcSystemInfo;
                PcSystemInfo(out strPcSystemInfo);
                DateTime Date = DateTime.Now;
                FlatFieldWriteLog(Date.ToString("yyyy/MM/dd"), false);
                FlatFieldWriteLog(strPcSystemInfo);
                WriteLog("**********************************************************************************");
                FlatFieldWriteLog("**********************************************************************************");
                if (tbox1.Text.Length > 0) { tbox1.AppendText(System.Environment.NewLine); }
                tbox1.ScrollToEnd();
                if (!Worker.IsBusy)
                {
                    DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];
                    for (int i = 0; i < SIZE2_IMAGE; i++)
                    { Average[i] = MAX_RANGE; }
                    mblnOneTime = (bool)rbtnOneTime.IsChecked; mblnConCapt = (bool)rbtnContinuousNoSave.IsChecked; mblnConSave = (bool)rbtnContinuousSave.IsChecked;
                    rbtnContinuousNoSave.IsChecked = true;
                    mblnFlatFieldFrame = true; GettingFlat = true; FLG_ForceTrig = false; NumberOfFlatField = 1;
                    ChangeControlEnabled(false, true, false);
                    Worker.RunWorkerAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Moves rather than copies the frame, table and log files of the serial into a backup
        /// folder; files that do not exist are skipped.
        /// </summary>
        private void BackupFlatFieldFrame(string strSerial)
        {
            DateTime dtNow = System.DateTime.Now;
            string strDir = CreateDeviceDirectoryName();
            // The backup folder is named with day, month and year plus the 24-hour time. Two
            // backups within the same hour-minute reuse the same folder.
            string strBackup = strDir + "Backup\\SN" + strSerial + "\\" + dtNow.ToString("ddMMyy") + "_" + dtNow.ToString("HHmm") + "\\";
            string[] strCopyFile = new string[] {strSerial + "_frame1_forCal.tif", strSerial + "_frame2_forCal.tif", strSerial + "_frame3_forCal.tif", strSerial + "_frame4_forCal.tif", strSerial + "_frame5_forCal.tif", strSerial + "_frame6_forCal.tif",
                                                strSerial + "_frame7_forCal.tif", strSerial + "_frame8_forCal.tif",strSerial + "_frame9_forCal.tif", strSerial + "_frame10_forCal.tif",
                                                "SN" +strSerial + ".tif", "SN" +strSerial + ".cal", strSerial + "_Log.txt"};
            if (!System.IO.Directory.Exists(strBackup)) { System.IO.Directory.CreateDirectory(strBackup); }
            for (int i = 0; i < strCopyFile.Length; i++)
            {
                string strRoot = strDir + strCopyFile[i];
                Console.WriteLine(strRoot);
                if (System.IO.File.Exists(strRoot) == true)
                {
                    string strIndex = strBackup + strCopyFile[i];
                    System.Console.WriteLine(strIndex);
                    System.IO.File.Move(strRoot, strIndex);
                }
            }
        }
        /// <summary>
        /// Loads the first page of SN&lt;serial&gt;.tif into Flat with a stride of 2 * width bytes
        /// (2000 or 2600), where the layout comes from the current FLG_Size1. In auto-dark modes,
        /// when the last run's serial matches, it builds FlatCorrection16 from the last frame at
        /// once and enables the flat-field save button.
        /// </summary>
        private void ReadFlatFieldFrame()
        {
            string strDirDevice = "", strSnFile = "", SensorNameString = "";     
            if (CheckCorrectionFile(out strDirDevice, out strSnFile,out SensorNameString) != true)
            {
                MessageBox.Show("The flat field frame " + "\"SN" + SensorNameString + ".tif" + "\"" + " do not exist in the folder " + "\"" + strDirDevice + "\"" + "." + Environment.NewLine +
                    "If you have "+"\"SN" + SensorNameString+".tif" + "\""+ " in another folder, "+ "copy the frame to the folder shown above." + Environment.NewLine +
                    "If you do not have " +"\"SN" + SensorNameString + ".tif"+ "\"" + ", create the frame by clicking " + "\"" + "Get Flat Field Frame" + "\""+ " button in this application.",
                    "Flat field frame (cannot find a flat field frame)", MessageBoxButton.OK, MessageBoxImage.Asterisk);

            }
            else
            {
                try
                {
                    string FILE_NAME = strSnFile;
                    int stride = 2000;
                    if (FLG_Size1 == false) stride = 2600;
                    using (FileStream fileStream = new FileStream(FILE_NAME, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        BitmapDecoder winTiffDecoder = new TiffBitmapDecoder(fileStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        BitmapSource convertedBitmap = winTiffDecoder.Frames[0];
                        convertedBitmap.CopyPixels(Flat, stride, 0);
                    }
                    int fileLength = FILE_NAME.LastIndexOf("\\");
                    int intLength = FILE_NAME.LastIndexOf(".");
                    // Takes the text between "\SN" and the last dot: "...\Device\SN050123.tif"
                    // gives "050123".
                    SNofFlatField = FILE_NAME.Substring(fileLength + 3, intLength - (fileLength + 3));
                    System.Windows.MessageBox.Show("The flat field frame " + "\"SN" + SensorNameString + ".tif" + "\"" + " was loaded successfully.",
                     "Flat field frame(finished loading a flat field frame)", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    lblSNforFlatField.Content = "Available for SN:" + SNofFlatField.ToString();
                    FlatFieldCorrectionIsReady = true;
                    if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                    {
                        int PixelNum = SIZE_IMAGE;
                        if (FLG_Size1 == false) { PixelNum = SIZE2_IMAGE; }
                        int j = string.Compare(SNofFlatField, SNofOperated, true);
                        if (mblnSend && j == 0)
                        {
                            for (int i = 0; i < PixelNum; i++)
                            {
                                FlatCorrection16[i] = (ushort)(MSB_16BIT | (ushort)(pixels16_2[i] * Flat[i] / 1000.0));
                            }
                            btnSaveImageFlatField.IsEnabled = true;
                        }
                        else { btnSaveImageFlatField.IsEnabled = false; }
                    }
                    else { btnSaveImageFlatField.IsEnabled = false; }
                }
                catch
                {
                    MessageBox.Show("Failed in the acquisition of flat field frame.");
                }
            }
        }
        /// <summary>
        /// Derives the serial from the selected entry and returns true only when
        /// SN&lt;serial&gt;.tif exists in the device folder; the out values are set in every case
        /// for the caller's messages.
        /// </summary>
        private bool CheckCorrectionFile(out string strDirDevice,out string strSnFile,out string SensorNameString)
        {
            string strSN = cboxSensor.Items[cboxSensor.SelectedIndex].ToString();
            int index = strSN.LastIndexOf(":");
            strSN = strSN.Substring(index+1);
            SensorNameString = strSN; 
            strDirDevice = CreateDeviceDirectoryName();
            strSnFile = strDirDevice + "SN" + strSN + ".tif"; 
            if (System.IO.Directory.Exists(strDirDevice))  { if (System.IO.File.Exists(strSnFile)) { return true; } return false; }
            return false;
        }

        private void FitToView()
        {
            if (image1.Source != null)
            {
                scrollViewer1.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer1.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                image1.Width = scrollViewer1.Width;
                image1.Height = scrollViewer1.Height;
                DisplayRange = 0;
            }
        }

        private void Display100image()
        {
            if (image1.Source != null)
            {
                scrollViewer1.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollViewer1.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (FLG_Size1 == true) { image1.Width = SIZE_VERTICAL; image1.Height = SIZE_HORIZONTAL; }
                else { image1.Width = SIZE2_VERTICAL; image1.Height = SIZE2_HORIZONTAL; }
                DisplayRange = 1;
            }
        }

        /// <summary>
        /// Both contrast entry points do the same: stretch pixels16 between the given levels and
        /// redraw it.
        /// </summary>
        public void SetLowContrast(ushort usLowContrast, ushort usHighContrast) {

            UpdateImageContrast(pixels16, false, usLowContrast, usHighContrast);
            UpdateDisplayedImage(pixels16_auto);
        }

        public void SetHighContrast(ushort usLowContrast, ushort usHighContrast) {

            UpdateImageContrast(pixels16, false, usLowContrast, usHighContrast);
            UpdateDisplayedImage(pixels16_auto);
        }

        /// <summary>
        /// Auto mode finds the min and max of the data and stores them as levels without bit 15,
        /// unless the min is below 32767, in which case they are stored unchanged. Manual mode adds
        /// 32768 back to the levels. Example: levels 232 and 7232 give a span of 33000 to 40000 and
        /// a factor of 65535 / 7000. A span below 1 uses a factor of 65535.
        /// </summary>
        private void UpdateImageContrast(ushort[] PixelData, bool Auto, ushort LowLevel, ushort HighLevel)
        {
            uint PixelNum = 0;
            if (FLG_Size1) { PixelNum = SIZE_IMAGE; }
            else { PixelNum = SIZE2_IMAGE; }
            double max_d = 0;
            double min_d = MAX_RANGE;
            if (Auto)
            {
                for (int i = 0; i < PixelNum; i++)
                {
                    if (PixelData[i] > max_d) max_d = PixelData[i];
                    if (PixelData[i] < min_d) min_d = PixelData[i];
                }
                musHighContrast = (ushort)(max_d - MSB_16BIT);
                musLowContrast = (ushort)(min_d - MSB_16BIT);
                if (min_d < (MSB_16BIT - 1))
                {
                    musHighContrast = (ushort)max_d; musLowContrast = (ushort)min_d;
                }
            }
            else { max_d = HighLevel + MSB_16BIT; min_d = LowLevel + MSB_16BIT; }
            double factor = MAX_RANGE / (max_d - min_d);
            if ((max_d - min_d) < 1) { factor = MAX_RANGE; }
            for (int i = 0; i < PixelNum; i++)
            {
                pixels16_auto[i] = (ushort)((PixelData[i] - min_d) * factor);
            }
        }

        /// <summary>
        /// Rebuilds the displayed Gray16 image from the given array and applies the stored zoom
        /// again.
        /// </summary>
        private void UpdateDisplayedImage(ushort[] DisplayedImage)
        {
            if (dataOK == true)
            {
                int stride = 0;
                int sizeHorizontal = 0;
                int SizeVertical = 0;
                if (FLG_Size1)
                {
                    sizeHorizontal = SIZE_HORIZONTAL; SizeVertical = SIZE_VERTICAL; stride = SIZE_HORIZONTAL * 2;
                    image1.Height = 400; image1.Width = 602;
                }
                else
                {
                    sizeHorizontal = SIZE2_HORIZONTAL; SizeVertical = SIZE2_VERTICAL; stride = SIZE2_HORIZONTAL * 2;
                    image1.Height = 400; image1.Width = 524;
                }
                BitmapSource bSrc = BitmapSource.Create(sizeHorizontal, SizeVertical,
                                                        96, 96, PixelFormats.Gray16, null, DisplayedImage, stride);
                image1.Source = RotateImage(bSrc, 270);

                if (DisplayRange == 0)
                {
                    FitToView();
                }
                else if (DisplayRange == 1)
                {
                    Display100image();
                }
            }
        }
        /// <summary>
        /// Counts pixels16_2 into 16384 bins, so it relies on every value being below 16384, and
        /// plots the counts against bin index in the current ContrastWindow, which every caller
        /// sets first. The view runs from -327.68 with width 16384 + 5 * 327.68 = 18022.4, and its
        /// height is 1.2 times the largest count.
        /// </summary>
        private void updatePixelHistogram(ushort[] pixels14bit)
        {
            uint PixelNum = SIZE_IMAGE;
            uint[] Count = new uint[SENSOR_MAX];
            int[] count = new int[SENSOR_MAX];
            if (FLG_Size1 == false) PixelNum = SIZE2_IMAGE;
            for (int i = 0; i < PixelNum; i++)
            {
                Count[pixels14bit[i]]++;
                if (i < SENSOR_MAX) count[i] = i;
            }
            double max_d = 0; double min_d = SENSOR_MAX;
            for (int i = 0; i < PixelNum; i++)
            {
                if (pixels14bit[i] > max_d) max_d = pixels14bit[i];
                if (pixels14bit[i] < min_d) min_d = pixels14bit[i];
            }
            uint max_count_d = 0;
            for (int i = 0; i < SENSOR_MAX; i++)
            {
                if (Count[i] > max_count_d) max_count_d = Count[i];
            }
            EnumerableDataSource<int> ds1 = new EnumerableDataSource<int>(count);
            ds1.SetXMapping(x => Convert.ToDouble(x));

            // Converting from uint to double
            EnumerableDataSource<uint> ds2 = new EnumerableDataSource<uint>(Count);
            ds2.SetYMapping(y => Convert.ToDouble(y));

            CompositeDataSource compositeDataSource = new CompositeDataSource(ds1, ds2);
            window.plotter3.Children.Remove(ImageFrequency);
            ImageFrequency = window.plotter3.AddLineGraph(compositeDataSource, Colors.Green, 3, "image histogram");
            double Xoffset = 0, Yoffset = 0;
            Xoffset = SENSOR_MAX * -0.02;
            Yoffset = max_count_d * -0.1;
            window.plotter3.Visible = new Rect(0 + Xoffset, Yoffset, SENSOR_MAX - Xoffset * 5, max_count_d - Yoffset * 2);
            window.plotter3.LegendVisible = false;
        }
    }
}
