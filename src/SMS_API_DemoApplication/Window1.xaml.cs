/*
 * Drives up to three USB X-ray image sensors through the native SMS_API calls and shows, saves and
 * corrects the images they return. btnStart_Click loads the VID/PID/GUID tables, SearchingSensors
 * opens each device and its pipe and reads its serial number on a helper thread, and
 * connectMyDevice registers for device-change messages that WndProc answers by closing and
 * re-searching every sensor. The acquisition button starts the BackgroundWorker, whose
 * Worker_DoWork reads the text boxes through the Dispatcher, picks a mode and runs GetImage on its
 * own thread (GetImage in turn starts WaitEvent to watch transfer events). After each image it
 * decodes DataResponseBuffer into the shared pixel arrays, prints average output and dose, builds
 * or applies the flat-field table, and writes TIFF, BMP and .CAL files. FLG_ForceTrig is the
 * shared flag that tells the worker, GetImage, btnStop_Click and the completion handler whether a
 * run ended normally or was stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using WinUsbSample;
using System.Management;
using System.Threading;

namespace SMS_API_DemoApplication
{
    public partial class Window1 : System.Windows.Window
    {
        #region variable
        // 指定できるデバイス数の最大値
        private const byte MAXIMUM_DEVICE_COUNT = 3;
        // GUIDデバイスインタフェース(デバイスマネージャからは見えないデバイスインタフェースGUID)を生成
        const string WINUSB_DEVICEINTERFACE_GUID_STRING = "{6C477250-0AED-44a8-95B7-992DCA6C7CB9}";

        /// <summary>
        /// Size-1 geometry is 1000 x 1506 = 1,506,000 pixels, so a response is 1,506,000 * 2 + 16 =
        /// 3,012,016 bytes. Worker_DoWork reads pixel words from byte 14 up to Buffer_Size - 2,
        /// which is exactly SIZE_IMAGE words, and accepts a frame only when bufferLength equals
        /// this size.
        /// </summary>
        private const int SIZE_HORIZONTAL = 1000; //1000(H) x 1506(V)
        private const int SIZE_VERTICAL = 1506;
        private const int SIZE_IMAGE = SIZE_HORIZONTAL * SIZE_VERTICAL;
        private const int Buffer_Size = SIZE_IMAGE * 2 + 16;  //1000x1506 *2 +16

        /// <summary>
        /// Size-2 geometry is 1300 x 1706 = 2,217,800 pixels, giving 4,435,616 bytes per response.
        /// Every per-pixel array in this class is sized for this larger geometry, so both sensor
        /// sizes fit in the same buffers.
        /// </summary>
        private const int SIZE2_HORIZONTAL = 1300; //1300(H) x 1706(V)
        private const int SIZE2_VERTICAL = 1706;
        private const int SIZE2_IMAGE = SIZE2_HORIZONTAL * SIZE2_VERTICAL;
        private const int Buffer2_Size = SIZE2_IMAGE * 2 + 16;  //2217800x2 +16
        /// <summary>
        /// Three bytes per pixel for the size-2 image (2,217,800 * 3), the largest 24-bit frame
        /// that CreateBitmap writes into bytBufDraw.
        /// </summary>
        private const int SIZE_IMAGE_RGB = 6653400; //Size_Horizontal*Size_Vertical*3 pixel

        /// <summary>
        /// Window message and wParam values compared in WndProc; arrival and remove-complete both
        /// lead to a full re-search of the sensors.
        /// </summary>
        private const int WM_DEVICECHANGE = 537; //センサーの接続/切断イベント発生
        private const int DBT_DEVICEREMOVECOMPLETE = 32772; //センサー切断
        private const int DBT_DEVICEARRIVAL = 32768;//センサーの接続
        /// <summary>
        /// SENSOR_MAX / 16 = 1024 is the bin count of the trigger photodiode histogram, while
        /// updatePixelHistogram uses all 16384 bins for image pixels.
        /// </summary>
        private const int SENSOR_MAX = 16384; //表示ヒストグラムの最大表示数
        private const int MAX_RANGE = 65535;  //ヒストグラムのX軸  
        /// <summary>
        /// OR'ed into every displayed pixel of pixels16 and FlatCorrection16; UpdateImageContrast
        /// subtracts or adds it again when converting between stored levels and contrast-window
        /// levels.
        /// </summary>
        private const int MSB_16BIT = 0x8000; //unsigned短整数をマスクするための値
        /// <summary>
        /// Number of valid entries at the front of DeviceHandle_List, from 0 to
        /// MAXIMUM_DEVICE_COUNT; it also bounds the loops that list connected sensors.
        /// </summary>
        private byte DEVICE_CONNECTED;

        /// <summary>
        /// Limit for joining the GetSN thread in SearchingSensors; if it runs longer, that sensor
        /// is treated as failed.
        /// </summary>
        private static readonly TimeSpan waitTime = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Parallel arrays filled by DeviceInfo.GetDeviceInfo in btnStart_Click; SearchingSensors
        /// and connectMyDevice walk them by the same index.
        /// </summary>
        public UInt16[] VID;
        public UInt16[] PID;
        public string[] GUID;
        /// <summary>
        /// Slots are filled in the order sensors are opened, matching the order of cboxSensor
        /// items, so the combo index selects the handle; DeviceHandle is the copy used by the
        /// current operation.
        /// </summary>
        public IntPtr[] DeviceHandle_List = new IntPtr[MAXIMUM_DEVICE_COUNT];
        public IntPtr DeviceHandle = new IntPtr(-1);
        /// <summary>
        /// Element 0 is passed as the abort event to FENRAREL_WaitEvent.
        /// </summary>
        public IntPtr[] AbortEvent_List = new IntPtr[2];
        public IntPtr AbortHandle = new IntPtr(-1);

        //デバイス変更クラス
        DeviceManagement[] myDeviceManagement;
        /// <summary>
        /// Parallel to myDeviceManagement and deviceNotificationHandle, sized to GUID.Length by
        /// connectMyDevice; a null entry means no device path was found for that GUID.
        /// </summary>
        string[] myDevicePathName;
        IntPtr[] deviceNotificationHandle;
        /// <summary>
        /// Once true, connectMyDevice returns at once, so registration for notifications happens a
        /// single time per session.
        /// </summary>
        bool myDeviceDetected = false;

        private IntPtr INVALID_HANDLE_VALUE = (IntPtr)(-1);
        /// <summary>
        /// True while idle or after Stop; set false when a run starts. Window_Closing refuses to
        /// close while it is false, and Worker_RunWorkerCompleted restores the controls only when
        /// it is still false.
        /// </summary>
        private bool FLG_ForceTrig = true;
        /// <summary>
        /// Set right after InitializeComponent so that cboxMode_SelectionChanged ignores any
        /// selection events raised while the XAML is loaded.
        /// </summary>
        private bool StartFlg = false;
        /// <summary>
        /// Built by btnStop_Click on the UI thread and printed later by GetImage after the blocking
        /// image call returns, then cleared.
        /// </summary>
        private string strAbortPipeReturn = "";
        /// <summary>
        /// UInt32.MaxValue means FENRAREL_ForceTrigAndGetDummy was not called for the current stop.
        /// </summary>
        private UInt64 ForceTrigAndGetDummyResult = UInt32.MaxValue;
        private string strForceTriggerGetDummyReturn = "";
        /// <summary>
        /// Gray bytes for BMP output, three equal bytes per pixel.
        /// </summary>
        private byte[] bytBufDraw = new byte[SIZE_IMAGE_RGB];
        /// <summary>
        /// Decided from Sensor_Type: below 0x80 means the 1000 x 1506 geometry, otherwise 1300 x
        /// 1706.
        /// </summary>
        private bool FLG_Size1 = true;  //true: size1, false: size2
        /// <summary>
        /// Set only around SaveImage by btnSaveImageFlatField_Click, making CreateTif encode
        /// FlatCorrection16.
        /// </summary>
        private bool SaveWithFlatField;

        private SMS_API.UnitXrayImage DummyImage;
        BackgroundWorker Worker;
        private SMS_API.UnitXrayImage XrayImage;
        private SMS_API.UnitIntegrationParameter IntegParam;
        SMS_API.UnitSensorInformation SensorInformation;
        bool GetSensorInfo = false;
        /// <summary>
        /// Reallocated on each trigger photodiode run to AcquisitionCount samples.
        /// </summary>
        private UInt16[] TrigPdData;
        /// <summary>
        /// pixels16 holds raw values with bit 15 set for display, pixels16_2 the raw values,
        /// pixels16_auto the contrast-stretched copy, Flat the gain table scaled by 1000,
        /// FlatCorrection16 the corrected image, and Average the running sum and then the mean of
        /// flat frames.
        /// </summary>
        private UInt16[] pixels16 = new UInt16[SIZE2_IMAGE];
        private UInt16[] pixels16_2 = new UInt16[SIZE2_IMAGE];
        private UInt16[] pixels16_auto = new UInt16[SIZE2_IMAGE];
        private UInt16[] dark = new UInt16[SIZE2_IMAGE];
        private UInt16[] Flat = new UInt16[SIZE2_IMAGE];
        private UInt16[] FlatCorrection16 = new UInt16[SIZE2_IMAGE];
        private Double[] Average = new Double[SIZE2_IMAGE];
        /// <summary>
        /// Sample count for the trigger photodiode run, from the device or estimated from
        /// AcquisitionTime.
        /// </summary>
        private int AcquisitionCount = 0;
        private Double AcquisitionTime = 0;
        /// <summary>
        /// Receives each image response; 4,450,000 bytes exceeds Buffer2_Size (4,435,616). Byte 1
        /// is checked against Mode &lt;&lt; 4 and bytes 6 to 9 give the capture time used in file
        /// names.
        /// </summary>
        private byte[] DataResponseBuffer = new byte[4450000];

        private LineGraph TrigPD_Graph;//trigger photo diode
        private LineGraph Frequency;

        /// <summary>
        /// Byte count reported by the native image and photodiode calls; compared with Buffer_Size
        /// or Buffer2_Size to accept a frame.
        /// </summary>
        private ulong bufferLength = 0;
        private Thread ThreadImage;
        private Thread ThreadImageData;
        private Thread ThreadSearchSensors;

        /// <summary>
        /// Becomes true after the first accepted image; the contrast handlers and
        /// UpdateDisplayedImage do nothing before that.
        /// </summary>
        private bool dataOK = false;
        /// <summary>
        /// Selects FENRAREL_GetXrayCorrectionImage instead of FENRAREL_GetXrayImage; set by combo
        /// modes 5 to 7 and cleared after each decoded frame or after a stop.
        /// </summary>
        private bool AutoDark = false;
        /// <summary>
        /// GettingFlat is true while flat frames are collected; NumberOfFlatField is the 1-based
        /// index of the next flat frame; FlatFieldCorrectionIsReady becomes true once a table is
        /// built or loaded.
        /// </summary>
        private bool GettingFlat = false;
        private int NumberOfFlatField = 1;
        private bool FlatFieldCorrectionIsReady = false;

        DateTime LogTime;
        /// <summary>
        /// SNofFlatField names the sensor the flat table came from, SNofOperated the sensor of the
        /// last image; they are compared ignoring case before the flat-field save button is
        /// enabled.
        /// </summary>
        private string SNofFlatField = "FFFFFF";
        private string SNofOperated = "FFFFFF";
        /// <summary>
        /// Set by GetTrigData only when both the read and the stop of photodiode data return 0.
        /// </summary>
        private bool TRIG_SUCCESS = false;
        /// <summary>
        /// Number of flat frames to average, parsed from tboxNumberOfAverage.
        /// </summary>
        private ushort NumberOfAverage = 1;
        /// <summary>
        /// Divisor that turns mean output into dose, chosen per sensor type in Worker_DoWork.
        /// </summary>
        decimal dCoeff;

        /// <summary>
        /// Per-device flag: when true the device is resumed before an acquisition and suspended
        /// again when it ends.
        /// </summary>
        private bool[] SuspDevice = new bool[MAXIMUM_DEVICE_COUNT];
        /// <summary>
        /// True while a flat-field frame is being created; it adds per-sensor log lines through
        /// FlatFieldWriteLog and makes the end of the run restore the saved radio buttons.
        /// </summary>
        bool mblnFlatFieldFrame = false;

        /// <summary>
        /// Folder for continuous-save files; starts at the desktop and is replaced by the folder
        /// picked in btnSendCmdandReceiveData_Click.
        /// </summary>
        string strContinuousDirectory;

        string PathToDesktop = "";

        string ResultImage = "";

        /// <summary>
        /// mblnSend is true for a run started in combo mode 5 or 6 and is cleared when a flat table
        /// is finished.
        /// </summary>
        private bool mblnSend;
        /// <summary>
        /// While true, cboxSensor_SelectionChanged skips WriteLogSelectDevice, because the combo is
        /// being cleared and refilled.
        /// </summary>
        private bool mblnSerch;
        /// <summary>
        /// Radio-button states saved by CreateFlatFieldFrame and restored when a stopped flat-field
        /// run ends.
        /// </summary>
        private bool mblnOneTime = true;
        private bool mblnConCapt;
        private bool mblnConSave;

        /// <summary>
        /// Contrast window opened for auto contrast; its sliders call SetLowContrast and
        /// SetHighContrast.
        /// </summary>
        private ContrastWindow window;
        /// <summary>
        /// Contrast levels without the bit-15 offset, passed to ContrastWindow.setParent.
        /// </summary>
        private ushort musLowContrast;
        private ushort musHighContrast;
        private LineGraph ImageFrequency;
        /// <summary>
        /// 0 means fit to view and 1 means 100 %, re-applied by UpdateDisplayedImage after each
        /// redraw.
        /// </summary>
        private byte DisplayRange;

        public ulong NEW_ACQUISITION_COUNT = 669643;
        #endregion

        /// <summary>
        /// Sets the initial UI state, wires the BackgroundWorker, marks every device for suspend,
        /// logs system information and makes sure the device folder exists; no sensor is opened
        /// until btnStart_Click.
        /// </summary>
        public Window1()
        {
            InitializeComponent();

            StartFlg = true;
            // Index 2 maps to Mode 3 in Worker_DoWork.
            cboxMode.SelectedIndex = 2;  //default
            strContinuousDirectory = "";

            // Empty arrays make the loops in CheckDeviceNameMatch and Window_Closed run zero times
            // until connectMyDevice sizes them.
            myDeviceManagement = new DeviceManagement[0];
            myDevicePathName = new string[0];
            deviceNotificationHandle = new IntPtr[0];

            // Fits the graph view to its current content.
            plotter.FitToView();

            //バックグラウンドワーカーとイベント関連付け
            Worker = new BackgroundWorker();
            // Worker_DoWork runs the acquisition loop; Worker_RunWorkerCompleted runs on the UI
            // thread when it returns; cancellation support lets CancelAsync end continuous runs.
            Worker.DoWork += Worker_DoWork;
            Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            Worker.WorkerSupportsCancellation = true;

            //Set parameter to Sensor SN of combo
            cboxSensor.SelectedIndex = 0;

            // These stay disabled until SearchingSensors reads a sensor's information.
            btnSendCmdandReceiveData.IsEnabled = false;
            btnGetFlatImage.IsEnabled = false;
            btnSaveImage.IsEnabled = false;
            btnResume.IsEnabled = false;
            btnSuspend.IsEnabled = false;

            // Desktop path is the folder for the daily log and the photodiode CSV file.
            PathToDesktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

            strContinuousDirectory = PathToDesktop;

            WriteLog("Window Opened");

            // With all flags true, each device is suspended after an acquisition and resumed
            // before the next unless Resume clears its flag.
            SuspDevice[0] = true;
            SuspDevice[1] = true;
            SuspDevice[2] = true;

            string strInfo = "";
            // Collects OS, processor and system details through WMI for the log.
            PcSystemInfo(out strInfo);

            WriteLog(strInfo);

            //Create "C:\CALTETIX\SMS_API\Device"
            CreateDeviceDirectoryName();
        }

        /// <summary>
        /// Shrinks the image to the scroll viewer and hides scroll bars; the choice is kept in
        /// DisplayRange so redraws keep it.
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
        /// Shows the image at full size. Width takes the vertical size because RotateImage turns
        /// frames by 270 degrees, so a 1000 x 1506 frame is displayed 1506 wide and 1000 high.
        /// </summary>
        private void mi100_Click(object sender, RoutedEventArgs e)
        {
            if (image1.Source != null)
            {
                scrollViewer1.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollViewer1.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (FLG_Size1)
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
        /// Opens up to MAXIMUM_DEVICE_COUNT sensors, opens each one's pipe, reads its serial number
        /// on a helper thread with a five-second limit and adds "S/N:" entries to cboxSensor. The
        /// first failure to open a pipe or read information adds a reconnect entry, disables
        /// acquisition and stops handling further devices.
        /// </summary>
        private void SearchingSensors()
        {
            IntPtr hDevice = INVALID_HANDLE_VALUE;
            IntPtr hPipe = INVALID_HANDLE_VALUE;
            mblnSerch = true;

            // デバイスノードを開く
            DEVICE_CONNECTED = 0;
            // Each pass opens at most one device and appends its handle, so three passes can fill
            // all three slots.
            for (int LOOP = 0; LOOP < MAXIMUM_DEVICE_COUNT; LOOP++)
            {
                if (DEVICE_CONNECTED == MAXIMUM_DEVICE_COUNT) { break; }

                for (int i = 0; i < VID.Length; i++)
                {
                    // The VID/PID/GUID pairs are tried in order; a failed USB_SetVid ends the
                    // search for this pass and the first valid handle from USB_OpenDevice wins.
                    if (SMS_API.USB_SetVid(VID[i], GUID[i]) == INVALID_HANDLE_VALUE) { break; }
                    hDevice = SMS_API.USB_OpenDevice(PID[i]);
                    if (hDevice != INVALID_HANDLE_VALUE) { break; }
                }
                WriteLog("USB_OpenDevice returned 0x" + hDevice.ToString("X8"));

                // Only valid handles are stored, so slots 0 to DEVICE_CONNECTED - 1 hold opened
                // devices.
                if (hDevice != INVALID_HANDLE_VALUE)
                {
                    DeviceHandle_List[DEVICE_CONNECTED] = hDevice;
                    DEVICE_CONNECTED++;
                }
            }

            if (DEVICE_CONNECTED != 0)
            {
                // Default integration parameters that GetSN sends with its sensor information
                // request.
                IntegParam.Xray_Incident_Threshold = 450;
                IntegParam.Xray_Integration_End_Threshold = 435;
                IntegParam.Integration_Time = 1.0;

                for (int index = 0; index < DEVICE_CONNECTED; index++)
                {
                    hPipe = SMS_API.USB_OpenPipe(DeviceHandle_List[index]);
                    WriteLog("USB_OpenPipe returned 0x" + hPipe.ToString("X8"));

                    if (hPipe != INVALID_HANDLE_VALUE)
                    {
                        // GetSN runs on a background thread and reports through the shared
                        // GetSensorInfo and SensorInformation fields; Join returning false after
                        // five seconds sends this device to the error branch.
                        ThreadSearchSensors = new Thread(GetSN);
                        ThreadSearchSensors.IsBackground = true;
                        ThreadSearchSensors.Start(index);

                        if (ThreadSearchSensors.Join(waitTime) && GetSensorInfo == true)
                        {
                            WriteLog("FENRAREL_GetSensorInformation returned 0x0");
                            tbox1.AppendText("***FENRAREL_GetSensorInformation***  return value 0x0" + Environment.NewLine);
                            tbox1.ScrollToEnd();
                            // Item text is "S/N:" followed by the type as two hex digits and the
                            // lot as four, e.g. type 0x12 and lot 0x00AB give "S/N:1200AB";
                            // CheckCorrectionFile and FlatFieldWriteLog take the text after the
                            // last colon.
                            cboxSensor.Items.Add("S/N:" + SensorInformation.Sensor_Type.ToString("X2") + SensorInformation.Lot_Serial_No.ToString("X4"));
                            btnSendCmdandReceiveData.IsEnabled = true;
                            btnGetFlatImage.IsEnabled = true;
                            btnSaveImage.IsEnabled = true;
                            btnSuspend.IsEnabled = true;
                            btnResume.IsEnabled = true;

                            // The suspend time read from the device is shown in tboxTimeToSuspend,
                            // which GoToSuspend reads back later.
                            UInt32 time = 0;
                            UInt32 success = SMS_API.USB_GetSuspendTime(DeviceHandle_List[index], ref time);
                            WriteLog("USB_GetSuspendTime returned 0x" + success.ToString("X8"));
                            if (success == 0)
                            {
                                tboxTimeToSuspend.Text = Convert.ToString(time);
                                tbox1.AppendText("Read SuspendTime" + Environment.NewLine);
                            }
                        }
                        else
                        {
                            // The break below leaves the device loop, so sensors after this one
                            // are not handled.
                            MessageBox.Show("FENRAREL_GetSensorInformation failed." + Environment.NewLine +
                                            "Please restart operation with the following steps." + Environment.NewLine +
                                            "1st; Click OK of this popup." + Environment.NewLine +
                                            "2nd; Disconnect the sensor." + Environment.NewLine +
                                            "3rd; Close SMS_API.exe." + Environment.NewLine +
                                            "4th; Connect the sensor to another USB port." + Environment.NewLine +
                                            "5th; Execute SMS_API.exe.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                            tbox1.AppendText(Environment.NewLine +
                                            "FENRAREL_GetSensorInformation failed." + Environment.NewLine +
                                            "Please restart operation with the following steps." + Environment.NewLine +
                                            "1st; Click OK of this popup." + Environment.NewLine +
                                            "2nd; Disconnect the sensor." + Environment.NewLine +
                                            "3rd; Close SMS_API.exe." + Environment.NewLine +
                                            "4th; Connect the sensor to another USB port." + Environment.NewLine +
                                            "5th; Execute SMS_API.exe." + Environment.NewLine);
                            cboxSensor.Items.Add("**reconnect the sensor**");
                            btnSendCmdandReceiveData.IsEnabled = false;
                            btnGetFlatImage.IsEnabled = false;
                            btnStart.IsEnabled = false;
                            break;
                        }
                    }
                    else
                    {
                        // Same recovery text as above, written only to the text box when the pipe
                        // cannot be opened.
                        tbox1.AppendText(Environment.NewLine +
                                        "USB_OpenPipe failed." + Environment.NewLine +
                                        "Please restart operation with the following steps." + Environment.NewLine +
                                        "1st; Click OK of this popup." + Environment.NewLine +
                                        "2nd; Disconnect the sensor." + Environment.NewLine +
                                        "3rd; Close SMS_API.exe." + Environment.NewLine +
                                        "4th; Connect the sensor to another USB port." + Environment.NewLine +
                                        "5th; Execute SMS_API.exe." + Environment.NewLine);
                        cboxSensor.Items.Add("**reconnect the sensor**");
                        btnSendCmdandReceiveData.IsEnabled = false;
                        btnGetFlatImage.IsEnabled = false;
                        btnStart.IsEnabled = false;
                        break;
                    }
                }
                //End For, connect sensors

                mblnSerch = false; 
                // mblnSerch was cleared just before, so this selection change may run
                // WriteLogSelectDevice for the first entry.
                cboxSensor.SelectedIndex = 0;
            }
            else
            {
                // No device opened: acquisition stays disabled and the text box says so.
                btnSendCmdandReceiveData.IsEnabled = false;
                btnGetFlatImage.IsEnabled = false;
                tbox1.AppendText("There is no sensor." + Environment.NewLine);
            }
            tbox1.ScrollToEnd();
        }

        /// <summary>
        /// Finds each GUID's device path and registers this window for device-change notifications
        /// with it; the registration happens once, because a detected device leaves
        /// myDeviceDetected set. Needs the window's HwndSource, so it can only run after the window
        /// is shown.
        /// </summary>
        private bool connectMyDevice()
        {
            string myDevicePathName1st = "";
            try
            {
                if (!myDeviceDetected)
                {
                    myDeviceManagement = new DeviceManagement[GUID.Length];
                    myDevicePathName = new string[GUID.Length];
                    deviceNotificationHandle = new IntPtr[GUID.Length];

                    // デバイスマネージャが特定したインターフェイスのデバイスパスを取得する
                    // GUID値を指定し、コンピュータにインストールしている、クラスに定義されているデバイスを特定する
                    for (int i = 0; i < GUID.Length; i++)
                    {
                        // Each entry of GUID must be a valid GUID string, otherwise the Guid
                        // constructor throws and the rethrow below passes it to the caller.
                        Guid WINUSB_DEVICEINTERFACE_GUID = new Guid(GUID[i]);
                        myDeviceManagement[i] = new DeviceManagement();
                        // A found path is kept per index; CheckDeviceNameMatch later compares
                        // notification data with it.
                        if (myDeviceManagement[i].FindDeviceFromGuid(WINUSB_DEVICEINTERFACE_GUID, ref myDevicePathName1st))
                        {
                            myDeviceDetected = true;
                            myDevicePathName[i] = myDevicePathName1st;
                        }

                        // デバイスが特定できた場合は、取り外しを通知する
                        // デバイスインターフェイス変更通知をレジストリに登録する
                        // インターフェイスのデバイスのクラスGUIDと進捗状況を渡す
                        if (myDeviceDetected)
                        {
                            // レジストリに登録するメッセージを受信できるようにする
                            // ハンドルを取得し、ウインドウプロシージャ登録メソッドを設定する
                            var source = PresentationSource.FromVisual(this) as HwndSource;
                            // The window handle tells the system where to send WM_DEVICECHANGE;
                            // the handle stored in deviceNotificationHandle[i] is released in
                            // Window_Closed.
                            myDeviceManagement[i].RegisterForDeviceNotifications(this.myDevicePathName[i], source.Handle, WINUSB_DEVICEINTERFACE_GUID, ref deviceNotificationHandle[i]);
                        }
                    }
                }
                // True once any GUID has matched a device path.
                return myDeviceDetected;
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace.
                throw;
            }
        }


        //通知を受ける準備処理
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The window handle exists only from this point, so the WndProc hook that receives
            // device-change messages is attached here.
            HwndSource source = HwndSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Handles only WM_DEVICECHANGE and marks it handled. When the notification matches a
        /// registered device path, both arrival and removal reopen every sensor through PlugSensor
        /// and list the sensors found.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                handled = true;
                // wParam carries the event type; only arrival and remove-complete are acted on.
                if ((Int32)wParam == DBT_DEVICEARRIVAL)  //接続
                {
                    WriteLog("**********************************************************************************");
                    if (CheckDeviceNameMatch(lParam))
                    {
                        // Blocks the UI thread for 3000 ms before re-opening the sensors.
                        System.Threading.Thread.Sleep(3000); //時間にゆとりを持たせる。
                        if (DEVICE_CONNECTED != 0)
                        {
                            if (GetSensorInfo == true)
                            {
                                // Pumps the dispatcher through DoEvents until the send button is
                                // enabled again, so a running acquisition can finish and restore
                                // the controls before the devices are closed.
                                while (btnSendCmdandReceiveData.IsEnabled != true)
                                {
                                    DoEvents();
                                }
                            }
                        }
                        tbox1.AppendText("S11684-12/S11685-12 has been connected." + Environment.NewLine);
                        // Closes all devices and searches again, which rebuilds cboxSensor and
                        // DEVICE_CONNECTED.
                        PlugSensor(); //センサー接続
                        for (int i = 0; i < DEVICE_CONNECTED; i++)
                        {
                            tbox1.AppendText(cboxSensor.Items[i] + " has been connected." + Environment.NewLine);
                            tbox1.ScrollToEnd();
                        }
                    }
                    WriteLog("**********************************************************************************");
                }
                // Removal runs the same re-search so the remaining sensors are reopened with fresh
                // handles and list entries.
                if ((Int32)wParam == DBT_DEVICEREMOVECOMPLETE)//切断
                {
                    WriteLog("**********************************************************************************");
                    if (CheckDeviceNameMatch(lParam))
                    {
                        // As on arrival, waits for a running acquisition to re-enable the send
                        // button first.
                        if (GetSensorInfo == true)
                        {
                            while (btnSendCmdandReceiveData.IsEnabled != true)
                            {
                                DoEvents();
                            }
                        }
                        tbox1.AppendText("S1x684/S1x685 has been disconnected." + Environment.NewLine);
                        PlugSensor(); //センサー接続
                        for (int i = 0; i < DEVICE_CONNECTED; i++)
                        {
                            tbox1.AppendText(cboxSensor.Items[i] + " has been connected." + Environment.NewLine);
                            tbox1.ScrollToEnd();
                        }
                    }
                    WriteLog("**********************************************************************************");
                }

            }
            // Zero is returned for every message; the handled flag decides whether WPF processes
            // it further.
            return IntPtr.Zero;
        }

        //特定したインターフェイスのデバイスパスにデバイスが切断されているか判定
        private bool CheckDeviceNameMatch(IntPtr lParam)
        {
            // True when the notification data in lParam matches any stored device path; indices
            // whose path was never found are skipped.
            bool retval = false;
            for (int i = 0; i < myDeviceManagement.Length; i++)
            {
                if (myDevicePathName[i] != null && myDeviceManagement[i].DeviceNameMatch(lParam, myDevicePathName[i]))
                {
                    retval = true;
                    break;
                }
            }
            return retval;
        }

        //センサー接続処理
        private void PlugSensor()
        {
            // Sets mblnSerch so that clearing and refilling cboxSensor does not trigger
            // WriteLogSelectDevice; SearchingSensors clears it again when sensors are found.
            mblnSerch = true;
            CloseAllDevice();
            cboxSensor.Items.Clear();
            SearchingSensors();
        }
        /// <summary>
        /// Runs on ThreadImage for one image: starts WaitEvent, makes the blocking image call into
        /// DataResponseBuffer, then on the UI thread prints the results and, after a stop, restores
        /// the controls itself. It returns only after the WaitEvent thread has ended.
        /// </summary>
        private void GetImage()
        {
            UInt32 success = 0;
            bufferLength = 0;

            IntPtr bufferSize = new IntPtr(DataResponseBuffer.Length);
            IntPtr pDataResponseBuffer = Marshal.AllocHGlobal(DataResponseBuffer.Length);
            Marshal.Copy(DataResponseBuffer, 0, pDataResponseBuffer, DataResponseBuffer.Length);
            FastMemSet.MemSet(pDataResponseBuffer, 0, bufferSize);
            Marshal.FreeHGlobal(pDataResponseBuffer);

            // WaitEvent runs alongside the blocking image call and switches the receiving
            // indicator as transfer events arrive.
            ThreadImageData = new Thread(WaitEvent);
            ThreadImageData.Priority = ThreadPriority.Highest;
            ThreadImageData.IsBackground = true;
            ThreadImageData.Start();

            // Dispatcher.Invoke is synchronous and is needed because this method runs off the UI
            // thread.
            this.Dispatcher.Invoke(
            DispatcherPriority.Normal,
            (Action)(() => {
                DateTime time = System.DateTime.Now;
                tbox1.AppendText("Image Capture Start at " + time.ToString("HH:mm:ss.fff") + "." + Environment.NewLine);
                tbox1.ScrollToEnd();
            }));

            // AutoDark, set by combo modes 5 to 7, selects the correction-image call; both calls
            // block until the transfer ends or the pipe is aborted.
            if (AutoDark == false)
            {
                success = SMS_API.FENRAREL_GetXrayImage(DeviceHandle, DataResponseBuffer, out bufferLength, ref XrayImage);
                ResultImage = "FENRAREL_GetXrayImage returned 0x" + success.ToString("X8") + Environment.NewLine + "BufferLength was " + bufferLength.ToString();
            }
            else
            {
                success = SMS_API.FENRAREL_GetXrayCorrectionImage(DeviceHandle, DataResponseBuffer, out bufferLength, ref XrayImage);
                ResultImage = "FENRAREL_GetXrayCorrectionImage returned 0x" + success.ToString("X8") + Environment.NewLine + "BufferLength was " + bufferLength.ToString();
            }

            // The UI block runs for every image, but the restore part applies only after
            // btnStop_Click has filled the stop messages.
            this.Dispatcher.Invoke(
            DispatcherPriority.Normal,
            (Action)(() =>
            {
                // strAbortPipeReturn is filled only by btnStop_Click, so this prints only after a
                // stop.
                if (FLG_ForceTrig && strAbortPipeReturn.Length > 0)
                {
                    tbox1.AppendText(strAbortPipeReturn);
                    strAbortPipeReturn = "";
                }

                if(AutoDark == false)
                {
                    tbox1.AppendText("***FENRAREL_GetXrayImage***  returned 0x" + success.ToString("X4") + Environment.NewLine + "BufferLength was " + bufferLength.ToString() + Environment.NewLine);
                }
                else
                {
                    tbox1.AppendText("***FENRAREL_GetXrayCorrectionImage***  returned 0x" + success.ToString("X4") + Environment.NewLine + "BufferLength was " + bufferLength.ToString() + Environment.NewLine);
                }

                // After a stop Worker_RunWorkerCompleted finds FLG_ForceTrig true and skips its
                // restore, so the controls are re-enabled here instead.
                if(FLG_ForceTrig && strForceTriggerGetDummyReturn.Length > 0)
                {
                    tbox1.AppendText(strForceTriggerGetDummyReturn);
                    strForceTriggerGetDummyReturn = "";
                    // Result 0 and 65 print their own messages; any other result prints only the
                    // returned code above.
                    switch (ForceTrigAndGetDummyResult)
                    {
                        case 0:
                            tbox1.AppendText("Image Capture was Cancelled." + Environment.NewLine);
                            break;

                        case 65:
                            tbox1.AppendText("Stop Button was Clicked during Image Data Transfer Phase." + Environment.NewLine);
                            break;
                    }
                    // Resetting the sentinel keeps the next stop from reusing this result.
                    ForceTrigAndGetDummyResult = UInt32.MaxValue;

                    if(Worker.IsBusy)
                    {
                        Worker.Dispose();
                    }
                    GettingFlat = true;
                    AutoDark = false;
                    btnStop.IsEnabled = false;

                    gboxFileFormat.IsEnabled = true;
                    gboxMode.IsEnabled = true;
                    cboxMode.IsEnabled = true;
                    cboxSensor.IsEnabled = true;
                    if (rbtnBMP.IsChecked == false)
                    {
                        chboxAutoContrast.IsEnabled = true;
                    }
                    btnSendCmdandReceiveData.IsEnabled = true;
                    btnGetFlatImage.IsEnabled = true;
                    tboxIncidentThreshold.IsEnabled    = true;
                    tboxIntegEndThreshold.IsEnabled    = true;
                    tboxIntegTime.IsEnabled = true;
                    tboxAcquisitionTime.IsEnabled = true;
                    btnSaveImage.IsEnabled = true;
                    tboxNumberOfAverage.IsEnabled	 = true;
                    tboxTimeToSuspend.IsEnabled = true;
                    btnSuspend.IsEnabled = true;
                    btnResume.IsEnabled = true;
                    tboxTrigSens.IsEnabled = true;
                    tboxTrigDarkLevel.IsEnabled = true;
                    cboxTotalDose.IsEnabled = true;

                    // A stopped flat-field run restores the radio buttons saved by
                    // CreateFlatFieldFrame and closes that section of the per-sensor log.
                    if (mblnFlatFieldFrame == true)
                    {
                        rbtnOneTime.IsChecked = mblnOneTime;
                        rbtnContinuousNoSave.IsChecked = mblnConCapt;
                        rbtnContinuousSave.IsChecked = mblnConSave;
                        mblnFlatFieldFrame = false;
                        FlatFieldWriteLog(ResultImage);
                        FlatFieldWriteLog("**********************************************************************************");
                    }
                    WriteLog(ResultImage);

                    // Index of the selected sensor; a stopped run still puts the device to sleep
                    // when its flag is set.
                    if (SuspDevice[cboxSensor.SelectedIndex] == true)
                    {
                        GoToSuspend();
                    }

                    // Flat-field save is offered only in combo modes 5 and 6, with a ready table
                    // whose serial equals SNofOperated ignoring case, and only for a run started
                    // in one of those modes (mblnSend); the same rule is repeated in
                    // Worker_DoWork, Worker_RunWorkerCompleted and ReadFlatFieldFrame.
                    if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                    {
                        int i = String.Compare(SNofFlatField, this.SNofOperated, true);
                        if (FlatFieldCorrectionIsReady == true && i == 0 && mblnSend == true)
                        {
                            btnSaveImageFlatField.IsEnabled = true;
                        }
                        else
                        {
                            btnSaveImageFlatField.IsEnabled = false;
                        }
                    }
                    else
                    {
                        btnSaveImageFlatField.IsEnabled = false;
                    }
                    WriteLog("**********************************************************************************");
                }
                tbox1.ScrollToEnd();
            }));

            //終了させる
            ThreadImageData.Join();
            // Reached after the Join above returns, which happens once WaitEvent has seen event 2
            // and left its loop.
            ThreadImageData.Abort();
        }
        //データ取得　非同期
        private void WaitEvent()
        {
            // Polls FENRAREL_WaitEvent for the current DeviceHandle. Event 1 checks the receiving
            // indicator, event 2 unchecks it and ends the loop; any other event or a nonzero
            // return waits 1 ms and polls again.
            UInt32 success = 0;
            UInt64 EventNumber = 0;
            bool retry_end = false;

            while (retry_end == false)
            {
                EventNumber = 0;
                // Waits with timeout UInt32.MaxValue, passing AbortEvent_List[0] as the abort
                // event; EventNumber is reset before each call so a failed call leaves it 0.
                success = SMS_API.FENRAREL_WaitEvent(DeviceHandle, ref EventNumber, UInt32.MaxValue, AbortEvent_List[0]);
                if (success == 0)
                {
                    // UI changes go through Dispatcher.Invoke because this runs on
                    // ThreadImageData.
                    if(EventNumber == 1)
                    {
                        this.Dispatcher.Invoke(
                            new Action(() => {
                                rbtnImageDataReceiving.IsChecked = true;
                            }));
                    }
                    else if (EventNumber == 2)
                    {
                        // Event 2 ends the loop, which lets the Join in GetImage return.
                        this.Dispatcher.Invoke(
                            new Action(() => {
                                rbtnImageDataReceiving.IsChecked = false;
                            }));
                        retry_end = true;
                    }
                }
                // The 1 ms sleep spaces out repeated calls when the wait returns without event 2.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Finds the range of nonzero photodiode samples and the tallest of the 1024 histogram
        /// bins. Zero samples are left out of the range but still counted in bin 0, and ties keep
        /// the lowest bin. Example: samples {0, 5, 5, 9} give max 9, min 5, max_count 2 at
        /// max_point 5, provided min starts above 5.
        /// </summary>
        private void SearchCount(int N, int[] Counter, ref double max, ref double min, ref int max_count, ref int max_point)
        {
            //最大値・最小値検索
            for (int i = 0; i < N; i++)
            {
                // Values only lower min and raise max, so the caller's starting values act as
                // bounds (Worker_DoWork starts min at 1023 and max at 0).
                if (TrigPdData[i] > 0)
                {
                    if (TrigPdData[i] > max) { max = TrigPdData[i]; }
                    if (TrigPdData[i] < min) { min = TrigPdData[i]; }
                }
            }

            //カウンター部数の最大値とその時の値を検索
            for (ulong loop = 0; loop < SENSOR_MAX / 16; loop++)
            {
                // Strict greater-than keeps the first bin on ties.
                if (Counter[loop] > max_count)
                {
                    max_count = Counter[loop];
                    max_point = (int)loop;
                }
            }
        }

        /// <summary>
        /// Processes pending dispatcher work inside the current call. ExitFrames is queued at
        /// Background priority, so work of higher priority runs first; ExitFrames then ends the
        /// frame. WndProc and ChangeControlEnabled use it to let the UI update or catch up.
        /// </summary>
        public void DoEvents()
        {
            // The frame object is handed to ExitFrames, which clears its Continue flag.
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background,
                                                new DispatcherOperationCallback(ExitFrames), frame);
            // Runs the nested loop until the frame's Continue is false.
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Dispatcher callback that ends the frame pushed by DoEvents; the return value is not
        /// used.
        /// </summary>
        public object ExitFrames(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }
        /// <summary>
        /// Acquisition loop of the BackgroundWorker. Each pass reads the mode and parameters from
        /// the UI, runs one capture, photodiode read or information read, then decodes the image,
        /// updates dose and flat-field data and writes files. It repeats until CancelAsync is
        /// requested, which happens after one-time captures, modes 4 and 6, failures and stops.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Parse flags for the five text boxes; only the first four decide whether the run
            // stops.
            bool[] result = new bool[5];
            bool FLG_continue = true;
            UInt32 success = 0;
            ulong AcquireCNT = 0;
            SMS_API.UnitSensorInformation SensorInfo = new SMS_API.UnitSensorInformation();
            
            // Resumes the selected device before the first capture when its suspend flag is set;
            // it runs on the UI thread because it reads cboxSensor.
            this.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                (Action)(() => {
                    if (SuspDevice[this.cboxSensor.SelectedIndex] == true)
                    {
                        StopSuspend();
                    }
                }));

            // Continuous modes loop here; one-time captures end when CreateTif or CreateBitmap
            // calls CancelAsync.
            while (!Worker.CancellationPending)
            {
                this.Dispatcher.Invoke(
                    DispatcherPriority.Normal,
                    (Action)(() => {
                        // Maps the combo index to the device mode; indices 5 to 7 reuse modes 1 to
                        // 3 and add the correction call, e.g. index 6 gives Mode 2 with AutoDark
                        // true.
                        switch (cboxMode.SelectedIndex)
                        {
                            case 0: // Mode = 0x1: X-ray image capture(Normal mode)
                                XrayImage.Mode = 1;
                                break;
                            case 1: // Mode = 0x2: X-ray image capture (Fast mode)						
                                XrayImage.Mode = 2;
                                break;
                            case 2: // Mode = 0x3: X-ray image capture(Normal + HDR mode)			
                                XrayImage.Mode = 3;
                                break;
                            case 3: // Mode = 0x4: Trigger PD data
                                XrayImage.Mode = 4;
                                break;
                            case 4: // Mode = 0x6: Sensor information
                                XrayImage.Mode = 6;
                                break;
                            // AutoDark is only set here; it is cleared after the frame is decoded
                            // or in GetImage after a stop.
                            case 5: // Dark level correction Normal mode
                                XrayImage.Mode = 1;
                                AutoDark = true;
                                break;
                            case 6: // Dark level correction Fast mode
                                XrayImage.Mode = 2;
                                AutoDark = true;
                                break;
                            case 7: // Dark level correction Normal + HDR mode
                                XrayImage.Mode = 3;
                                AutoDark = true;
                                break;
                        }

                        // Flags are cleared before each pass so earlier results do not carry over.
                        for (int i = 0; i < 5; i++)
                        {
                            result[i] = false;
                        }
                        // TryParse writes straight into XrayImage.IntegParam and stores 0 there
                        // when parsing fails.
                        result[0] = ushort.TryParse(this.tboxIncidentThreshold.Text, out XrayImage.IntegParam.Xray_Incident_Threshold);
                        result[1] = ushort.TryParse(this.tboxIntegEndThreshold.Text, out XrayImage.IntegParam.Xray_Integration_End_Threshold);
                        result[2] = double.TryParse(this.tboxIntegTime.Text, out XrayImage.IntegParam.Integration_Time);
                        result[3] = double.TryParse(this.tboxAcquisitionTime.Text, out AcquisitionTime);
                        // The average count is parsed here, but its flag is outside the check
                        // below.
                        result[4] = ushort.TryParse(this.tboxNumberOfAverage.Text, out NumberOfAverage);

                        // Any failed parse among the thresholds, integration time and acquisition
                        // time stops the run.
                        for (int i = 0; i < 4; i++)
                        {
                            if (result[i] == false)
                            {
                                FLG_continue = false;
                            }
                        }
                    }));

                // Returning ends DoWork; Worker_RunWorkerCompleted then restores the controls
                // because FLG_ForceTrig is still false.
                if (FLG_continue == false)
                {
                    MessageBox.Show("Please input valid value.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Branches on the device mode set above, not on the combo index.
                switch (XrayImage.Mode)
                {
                    case 0x1:
                    case 0x2:
                    case 0x3:
                        this.Dispatcher.Invoke(
                            DispatcherPriority.Normal, 
                            (Action)(() => {
                                // Parses the text boxes again into the separate IntegParam field,
                                // which the sensor information request sends.
                                IntegParam.Xray_Incident_Threshold = Convert.ToUInt16(this.tboxIncidentThreshold.Text, 10);
                                IntegParam.Xray_Integration_End_Threshold = Convert.ToUInt16(this.tboxIntegEndThreshold.Text, 10);
                                IntegParam.Integration_Time = Convert.ToDouble(this.tboxIntegTime.Text);
                                success = SMS_API.FENRAREL_GetSensorInformation(DeviceHandle, ref IntegParam, out SensorInfo);
                                // Continuous runs log a header with the 1-based number of the
                                // image about to be captured (AcquireCNT + 1).
                                if (rbtnOneTime.IsChecked == false)
                                {
                                    string strDesignation = "[";
                                    if (rbtnContinuousSave.IsChecked == true){
                                        strDesignation = "Continuous save [";
                                    }
                                    else if (rbtnContinuousNoSave.IsChecked == true)
                                    {
                                        strDesignation = "Continuous capture [";
                                    }
                                    WriteLog("-----------------------------------------------------------------------------" + Environment.NewLine +
                                             strDesignation + (AcquireCNT + 1).ToString() + " images]");
                                }
                                // The return code is logged whether or not the call succeeded.
                                WriteLog("FENRAREL_GetSensorInformation returned 0x" + success.ToString("X8"));
                                if (mblnFlatFieldFrame == true)
                                {
                                    FlatFieldWriteLog("FENRAREL_GetSensorInformation returned 0x" + success.ToString("X8"));
                                }

                                // SNofOperated is the serial in the same form as the combo text,
                                // e.g. "1200AB"; the flat-field save button compares it with
                                // SNofFlatField.
                                if (success == 0)
                                {
                                    //Sensor typeとlot serial no.取得
                                    SNofOperated = SensorInfo.Sensor_Type.ToString("X2")
                                                               + SensorInfo.Lot_Serial_No.ToString("X4");
                         
                                }
                                tbox1.AppendText("Image Acquisition Start!" + Environment.NewLine);
                                // Prompts for each flat frame with an ordinal: 1st, 2nd, 3rd, then
                                // "th", e.g. frame 4 of 5 gives "Irradiate X-ray for 4th of 5
                                // image.".
                                if (this.GettingFlat == true)
                                {
                                    if (NumberOfFlatField == 1)
                                    {
                                        tbox1.AppendText("Irradiate X-ray for 1st" + " of " + NumberOfAverage.ToString() + " image. "
                                            + Environment.NewLine + "Get an X-ray image without object." + Environment.NewLine);
                                    }
                                    else if (NumberOfFlatField == 2)
                                    {
                                        tbox1.AppendText("Irradiate X-ray for 2nd" +  " of " + NumberOfAverage.ToString() + " image. " + Environment.NewLine);
                                    }
                                    else if (NumberOfFlatField == 3)
                                    {
                                        tbox1.AppendText("Irradiate X-ray for 3rd" + " of " + NumberOfAverage.ToString() + " image. " + Environment.NewLine);
                                    }
                                    else
                                    {
                                        tbox1.AppendText("Irradiate X-ray for " + NumberOfFlatField.ToString() + "th of " + NumberOfAverage.ToString() + " image. " + Environment.NewLine);
                                    }
                                    tbox1.ScrollToEnd();
                                }
                            }));

                        // success comes from the sensor information call in the UI block above; on
                        // failure FLG_Size1 and dCoeff keep their previous values.
                        if (success == 0)
                        {
                            // Types below 0x80 use the 1000 x 1506 geometry.
                            if (SensorInfo.Sensor_Type < 0x80)
                            {
                                FLG_Size1 = true;
                            }
                            else
                            {
                                FLG_Size1 = false;
                            }

                            //センサー種別から線量換算係数を決定
                            string strSensorType = SensorInfo.Sensor_Type.ToString("X");
                            // Takes the last hex digit of Sensor_Type. Examples: 0x12 gives 2,
                            // which is even and below 8, so 13.6; 0x13 gives 3, so 10.0; 0x3A
                            // gives 10, a size-1 type below 0x40, so 13.6; 0x9A is a size-2 type
                            // below 0xC0, so 13.6.
                            byte typeDigit = (byte)Convert.ToInt32(strSensorType[strSensorType.Length - 1].ToString(), 16);
                            // A last digit from 0 to 7 decides by parity alone; digits 8 to F fall
                            // through to the range checks on the full type.
                            if (typeDigit < 8)
                            {
                                if (typeDigit == 0 || typeDigit == 2 || typeDigit == 4 || typeDigit == 6)
                                {
                                    dCoeff = 13.6m;
                                }
                                else
                                {
                                    dCoeff = 10.0m;
                                }
                            }
                            else if (FLG_Size1)
                            {
                                // Size-1 types: below 0x40 uses 13.6, otherwise 10.0.
                                if (SensorInfo.Sensor_Type < 0x40)
                                {
                                    dCoeff = 13.6m;
                                }
                                else
                                {
                                    dCoeff = 10.0m;
                                }
                            }
                            else if (SensorInfo.Sensor_Type < 0xC0)
                            {
                                dCoeff = 13.6m;
                            }
                            else
                            {
                                dCoeff = 10.0m;
                            }
                        }

                        // GetImage runs on its own thread while this worker waits in Join, so the
                        // two run one after the other; btnStop_Click checks ThreadImage.IsAlive to
                        // see whether a capture is in progress.
                        ThreadImage = new Thread(GetImage);
                        ThreadImage.IsBackground = true;
                        ThreadImage.Start();
                        ThreadImage.Join();
                        // FLG_ForceTrig is true here only when btnStop_Click stopped the capture;
                        // the worker then cancels itself and skips decoding.
                        if (FLG_ForceTrig == true)
                        {
                            this.Dispatcher.Invoke(
                                DispatcherPriority.Normal,
                                (Action)(() => {
                                    if (rbtnOneTime.IsChecked == true)
                                    {
                                        this.lblAcquireCNT.Content = "0 images";
                                    }
                                    // ThreadImage has already been joined above, so IsAlive is
                                    // false at this point.
                                    if (ThreadImage.IsAlive)
                                    {
                                        ThreadImage.Abort();
                                    }
                                    FLG_ForceTrig = true;
                                    Worker.CancelAsync();
                                }));
                        }
                        else
                        {
                            this.Dispatcher.Invoke(
                                DispatcherPriority.Normal,
                                (Action)(() => {
                                    // The counter only advances for captures that were not
                                    // stopped; it is shown as "N images".
                                    this.lblAcquireCNT.Content = ++AcquireCNT + " images";
                                }));
                            // ResultImage was set by GetImage for this capture.
                            WriteLog(ResultImage);
                        }
                        break;

                    //input
                    case 0x4:

                        // Trigger photodiode run: obtains the sample count, reads all samples
                        // through GetTrigData, plots samples and their histogram, prints bins and
                        // dose, and writes a CSV file on the desktop.
                        this.Dispatcher.Invoke(
                            DispatcherPriority.Normal,
                            (Action)(() => {                            
                                for (int i = 0; i < 4; i++)
                                {
                                    result[i] = false;
                                }

                                // Results of these parses are not checked in this branch; a failed
                                // parse leaves 0 in that IntegParam field.
                                result[0] = ushort.TryParse(this.tboxIncidentThreshold.Text, out IntegParam.Xray_Incident_Threshold);
                                result[1] = ushort.TryParse(this.tboxIntegEndThreshold.Text, out IntegParam.Xray_Integration_End_Threshold);
                                result[2] = double.TryParse(this.tboxIntegTime.Text, out IntegParam.Integration_Time); 

                                // Called with the acquisition time negated and a two-word buffer;
                                // on success the words are joined as high << 16 plus low, e.g.
                                // {0x86A0, 0x0001} gives 65536 + 34464 = 100000 samples.
                                UInt64 trigLength = 4;
                                UInt16[] bufferData = new UInt16[2];
                                success = SMS_API.FENRAREL_GetTrigPdData(DeviceHandle, AcquisitionTime * -1.0, bufferData, out trigLength, ref IntegParam);
                                if(success == 0)
                                {
                                    AcquisitionCount = ((int)bufferData[1] << 16) + bufferData[0];
                                }
                                else
                                {
                                    // Without a count from the device, the count is estimated as
                                    // AcquisitionTime / 0.000478, e.g. 1.0 gives 2092 after
                                    // truncation.
                                    AcquisitionCount = (int)(AcquisitionTime / 0.000478);
                                }
                                // The buffer is sized to the count, and bufferLength holds its
                                // size in bytes (two per sample).
                                TrigPdData = new UInt16[AcquisitionCount];
                                bufferLength = (UInt64)AcquisitionCount * 2;


                                DateTime PD_time = System.DateTime.Now;

                                // Fills TrigPdData and sets TRIG_SUCCESS; it runs here inside the
                                // UI block.
                                GetTrigData();

                                Double Mon_T = 0.0;
                                double Mon_O = 0.0;
                                // Sensitivity and dark level of the monitoring photodiode are read
                                // on each run.
                                bool blnSensitivity = double.TryParse(this.tboxTrigSens.Text, out Mon_T); 
                                bool blnDarkLevel = double.TryParse(this.tboxTrigDarkLevel.Text, out Mon_O);
                                double dose = 0.0;
                                // A sensitivity that does not parse or is not positive, or a dark
                                // level that does not parse or is negative, is replaced by the
                                // defaults: sensitivity 1 and dark level 0.
                                if (blnSensitivity == false || Mon_T <= 0 || blnDarkLevel == false || Mon_O < 0)
                                {
                                    tbox1.AppendText("Sensitivity or Dark level of monitoring photodiode is invalid value." + Environment.NewLine);
                                    Mon_T = 1;
                                    Mon_O = 0;
                                }

                                // Plotting, printing and the CSV are skipped unless the read and
                                // the stop both succeeded.
                                if (TRIG_SUCCESS == true)
                                {
                                    int loop = 0;
                                    int Number = AcquisitionCount;
                                    double[] Data_x = new double[Number];
                                    double[] Data_y = new double[Number];
                                    Int16 Mon_Data = 0;
                                    double max_y = 0;
                                    // Seconds per sample, e.g. 1.0 / 2000 = 0.0005.
                                    double time = AcquisitionTime / AcquisitionCount;
                                    while (loop < Number)
                                    {
                                        // Nonzero samples get a time and a dark-corrected value;
                                        // zero samples wait 100 ms and leave their x and y at 0.
                                        if (TrigPdData[loop] != 0)
                                        {
                                            Data_x[loop] = time * (loop + 1);
                                            // Dark level is subtracted and negatives are clamped
                                            // to 0; the result is divided by the sensitivity.
                                            Mon_Data = (short)(TrigPdData[loop] - Mon_O);
                                            if (Mon_Data < 0) { Mon_Data = 0; }
                                            Data_y[loop] = Mon_Data / Mon_T;
                                            // Dose adds value * seconds * 1000 per sample, e.g.
                                            // sample 600, dark 100, sensitivity 2 and 0.0005 s add
                                            // 250 * 0.5 = 125.
                                            dose = dose + Data_y[loop] * time * 1000;
                                            loop++;
                                            if (max_y < Mon_Data / Mon_T) { max_y = Mon_Data / Mon_T; }

                                        }
                                        else
                                        {
                                            // The loop still advances past a zero sample.
                                            System.Threading.Thread.Sleep(100);
                                            loop++;
                                        }
                                    }

                                    // Pairs the sample times with the values as one data source
                                    // for the line graph.
                                    EnumerableDataSource<double> graphData_x = Data_x.AsXDataSource<double>();
                                    EnumerableDataSource<double> graphData_y = Data_y.AsYDataSource<double>();
                                    CompositeDataSource graphData = graphData_x.Join(graphData_y);

                                    //表示範囲固定指定
                                    this.plotter.Visible = new Rect(0, 0, Number, 1024);

                                    //現在までのグラフのクリア
                                    this.plotter.Children.Remove(this.TrigPD_Graph);
                                    // The previous photodiode graph was removed just above so only
                                    // the new one is shown.
                                    this.plotter.FitToView();
                                    //グラフのプロット
                                    this.TrigPD_Graph = this.plotter.AddLineGraph(graphData, Colors.Blue, 0.5, "Trig. PD Data");

                                    // Margins of 10 % around the data: x runs from -0.1 *
                                    // AcquisitionTime over a width of 1.2 * AcquisitionTime, y
                                    // from -0.1 * max_y over a height of 1.3 * max_y; e.g. 2 s
                                    // gives x from -0.2 with width 2.4.
                                    double graphlimit_x = AcquisitionTime * -0.1f;
                                    double graphlimit_y = max_y * -0.1f;
                                    double graphwidth_x = AcquisitionTime - graphlimit_x * 2;
                                    double graphwidth_y = max_y - graphlimit_y * 3;
                                    this.plotter.Visible = new Rect(graphlimit_x, graphlimit_y, graphwidth_x, graphwidth_y);
                                    this.plotter.LegendVisible = false;

                                    // 1024 bins indexed directly by the sample value, so each
                                    // sample must be below 1024.
                                    int[] Counter = new int[SENSOR_MAX / 16];
                                    double max = 0;
                                    // min starts at the highest bin index so SearchCount can only
                                    // lower it.
                                    double min = SENSOR_MAX / 16 - 1;
                                    int max_count = 0;
                                    int max_point = 0;
                                    int max_reset = 0;
                                    int Counter_axis = 0;

                                    //データの取得個数をカウンター
                                    for (int i = 0; i < Number; i++)
                                    {
                                        // Zero samples are counted too, in bin 0.
                                        Counter[TrigPdData[i]]++;
                                    }

                                    //最大値・最小値検索カウンター部数の最大値とその時の値を検索
                                    SearchCount(Number, Counter, ref max, ref min, ref max_count, ref max_point);

                                    // By default the y scale of the histogram follows the tallest
                                    // bin overall.
                                    max_reset = max_count;

                                    // When the maximum sample reaches 440, the y scale follows the
                                    // tallest bin from 440 upward instead, so a large count in the
                                    // lower bins does not flatten that part of the plot.
                                    if (max >= 440)
                                    {
                                        max_reset = 0;
                                        for (int i = 440; i < SENSOR_MAX / 16; i++)
                                        {
                                            if (Counter[i] > max_reset)
                                            {
                                                max_reset = Counter[i];
                                            }
                                        }
                                    }

                                    // X values 0 to 1023 match the bin indices of Counter.
                                    EnumerableDataSource<int> graphData2_x = Enumerable.Range(0, 1024).ToArray().AsXDataSource();
                                    EnumerableDataSource<int> graphData2_y = Counter.AsYDataSource();
                                    CompositeDataSource graphData2 = graphData2_x.Join(graphData2_y);

                                    this.plotter2.Children.Remove(this.Frequency);
                                    this.Frequency = this.plotter2.AddLineGraph(graphData2, Colors.Red, 2, "Frequency");
                                    this.plotter2.LegendVisible = false;
                                    this.plotter2.FitToView();

                                    // Lower y limit is -10 % of max_reset truncated toward zero,
                                    // e.g. 57 gives -5 and a height of 57 + 15 = 72.
                                    Counter_axis = (int)(max_reset * -0.1M);
                                    if (max < 440)
                                    {
                                        // Below 440 the x window runs from min - 5 with width max
                                        // - min + 11; from 440 it runs from min - 20 with width
                                        // max - min + 50.
                                        this.plotter2.Visible = new Rect(min - 5, Counter_axis, max - min + 11, max_reset - Counter_axis * 3);
                                    }
                                    else
                                    {
                                        this.plotter2.Visible = new Rect(min - 20, Counter_axis, max - min + 50, max_reset - Counter_axis * 3);
                                    }

                                    //読取完了処理
                                    tbox1.AppendText("Reading Monitor photodiode Ended." + Environment.NewLine);
                                    tbox1.AppendText("Maximum value:" + max.ToString() + " Minimum value:" + min.ToString() + Environment.NewLine);
                                    tbox1.AppendText(Environment.NewLine);
                                    // Prints each bin from min to max with its count, two per
                                    // line, a tab between the two, and a final newline when the
                                    // last bin is alone on its line.
                                    int binsPrinted = 0;
                                    for (int i = (int)min; i < (int)max + 1; i++)
                                    {
                                        binsPrinted++;
                                        tbox1.AppendText(i.ToString("####") + ":" + Counter[i].ToString("####0").PadLeft(5));
                                        if (binsPrinted % 2 == 0)
                                        {
                                            tbox1.AppendText(Environment.NewLine);
                                        }
                                        else
                                        {
                                            tbox1.AppendText("\t");
                                            if(i == (int)max)
                                            {
                                                tbox1.AppendText(Environment.NewLine);
                                            }


                                        }

                                    }

                                    // Dose sum from the loop above, printed with one decimal.
                                    tbox1.AppendText("Total X-ray dose was " + dose.ToString("F1") + "uGy" + Environment.NewLine);
                                    tbox1.ScrollToEnd();

                                    //時系列データをファイルに保存
                                    StreamWriter sw = new StreamWriter(PathToDesktop + "\\" + "Monitor_PD_Data.csv", false, Encoding.GetEncoding("ASCII"));
                                    // The CSV has max(1024, AcquisitionCount) rows, e.g. 2000
                                    // samples give 2000 rows and 300 samples give 1024 rows; the
                                    // file is overwritten on each run.
                                    int MAX_DATA = SENSOR_MAX / 16;
                                    if (MAX_DATA < AcquisitionCount) { MAX_DATA = AcquisitionCount; }
                                    sw.WriteLine(PD_time);
                                    sw.WriteLine("Time-series data,Monitor PD value" + "," + "Frequency");
                                    for (int i = 0; i < MAX_DATA; i++)
                                    {
                                        // More samples than bins: rows past bin 1023 hold only the
                                        // sample.
                                        if (SENSOR_MAX / 16 < AcquisitionCount) 
                                        {
                                            if (i < SENSOR_MAX / 16)
                                            {
                                                sw.Write(TrigPdData[i].ToString() + "," + i + "," + Counter[i].ToString());
                                            }
                                            else
                                            {
                                                sw.Write(TrigPdData[i].ToString());
                                            }
                                        }
                                        else
                                        {
                                            // Fewer samples than bins: rows past the last sample
                                            // start with a comma so bin and count stay in columns
                                            // two and three.
                                            if (i < AcquisitionCount)
                                            {
                                                sw.Write(TrigPdData[i].ToString() + "," + i + "," + Counter[i].ToString());
                                            }
                                            else
                                            {
                                                sw.Write("," + i + "," + Counter[i].ToString());
                                            }
                                        }
                                        sw.WriteLine();
                                    }

                                    // The file is closed explicitly; an exception before this
                                    // point would leave it open.
                                    sw.Close();
                                }
                            }));
                        break;
                    // Reads and prints the sensor's serial and stored integration settings, then
                    // cancels the worker so this runs once.
                    case 6:
                        this.Dispatcher.Invoke(
                            DispatcherPriority.Normal,
                            (Action)(() => {
                                for (int i = 0; i < 4; i++)
                                {
                                    result[i] = false;
                                }

                                // Parse results are not used here; the Convert calls below do the
                                // actual parsing and throw on invalid text.
                                result[0] = ushort.TryParse(this.tboxIncidentThreshold.Text, out IntegParam.Xray_Incident_Threshold);
                                result[1] = ushort.TryParse(this.tboxIntegEndThreshold.Text, out IntegParam.Xray_Integration_End_Threshold);
                                result[2] = double.TryParse(this.tboxIntegTime.Text, out IntegParam.Integration_Time);

                                IntegParam.Xray_Incident_Threshold = Convert.ToUInt16(this.tboxIncidentThreshold.Text, 10);
                                IntegParam.Xray_Integration_End_Threshold = Convert.ToUInt16(this.tboxIntegEndThreshold.Text, 10);
                                IntegParam.Integration_Time = Convert.ToDouble(this.tboxIntegTime.Text);

                                // Sends the integration parameters from the text boxes with the
                                // request.
                                success = SMS_API.FENRAREL_GetSensorInformation(DeviceHandle, ref IntegParam, out SensorInfo);

                                WriteLog("FENRAREL_GetSensorInformation returned 0x" + success.ToString("X8"));
                                tbox1.AppendText("***FENRAREL_GetSensorInformation*** " + "returned 0x" + success.ToString("X4") + Environment.NewLine);

                                // Only a zero return prints the stored thresholds and integration
                                // time.
                                if (success == 0)
                                {
                                    tbox1.AppendText("***********Sensor Information***********" + Environment.NewLine);
                                    tbox1.AppendText("SN:0x" + SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4") + Environment.NewLine);
                                    tbox1.AppendText("Integration start Threshold:" + SensorInfo.IntegParam.Xray_Incident_Threshold.ToString() + Environment.NewLine);
                                    tbox1.AppendText("Integration stop Threshold:" + SensorInfo.IntegParam.Xray_Integration_End_Threshold.ToString() + Environment.NewLine);
                                    tbox1.AppendText("Integration Time[msec]:" + SensorInfo.IntegParam.Integration_Time.ToString("F0") + Environment.NewLine);
                                    tbox1.AppendText("****************************************" + Environment.NewLine);
                                    tbox1.ScrollToEnd();
                                }
                                else
                                {
                                    tbox1.AppendText("Reading Sensor Information Failed." + Environment.NewLine);
                                    tbox1.ScrollToEnd();
                                }
                            }));
                        // Information mode runs a single pass.
                        Worker.CancelAsync();
                        break;
                }
                // Decoding happens only for captures that were not stopped; a stopped run cancels
                // the worker and returns.
                if (FLG_ForceTrig != true)
                {
                    // Modes 4 and 6 have no image to decode, so they cancel the worker and leave
                    // DoWork.
                    if ((XrayImage.Mode == 0x1) || (XrayImage.Mode == 0x2) || (XrayImage.Mode == 0x3))
                    {
                        // Byte 1 of the response must equal the mode shifted left by four, e.g.
                        // 0x30 for mode 3; otherwise the capture is reported as failed.
                        if (DataResponseBuffer[1] == XrayImage.Mode << 4)
                        {
                            int PixelNum = 0;
                            int LOOP2Max = 0;
                            int pixelIndex = 0;
                            // The geometry picks how many words to read: from byte 14 to
                            // Buffer_Size - 2 in steps of 2 gives exactly 1,506,000 words for size
                            // 1 and 2,217,800 for size 2.
                            if (FLG_Size1)
                            {
                                LOOP2Max = Buffer_Size - 2;
                                PixelNum = SIZE_IMAGE;
                            }
                            else
                            {
                                LOOP2Max = Buffer2_Size - 2;
                                PixelNum = SIZE2_IMAGE;
                            }
                            for (int i = 14; i < LOOP2Max; i = i + 2)
                            {
                                UInt16 temp;
                                // Little-endian word from the response; pixels16_2 keeps the raw
                                // value and pixels16 gets bit 15 set, e.g. 0x1234 becomes 0x9234.
                                temp = System.BitConverter.ToUInt16(DataResponseBuffer, i);
                                pixels16_2[pixelIndex] = temp;
                                pixels16[pixelIndex++] = (UInt16)(MSB_16BIT | temp);
                            }
                            // Cleared after each decoded frame; modes 5 to 7 set it again at the
                            // top of the next pass.
                            AutoDark = false;
                            {
                                this.Dispatcher.Invoke(
                                    DispatcherPriority.Normal,
                                    (Action)(() => {
                                        if (success == 0)
                                        {
							                // The frame is accepted only when the reported length
							                // matches the geometry decided for this sensor.
							                if ((bufferLength == Buffer_Size && FLG_Size1) || (bufferLength == Buffer2_Size && !FLG_Size1))
							                {
                                                //Image取得時間
                                                DateTime time = System.DateTime.Now;

                                                // Bytes 6 to 9 read as a UInt32 and divided by
                                                // 30,000,000 give the seconds text, e.g. 45,000,000
                                                // gives "1.500sec".
                                                double seconds = (double)(System.BitConverter.ToUInt32(DataResponseBuffer, 6)) / 30000000;
                                                string sec = seconds.ToString("F3") + "sec";

                                                // File name is the chosen folder, the local time
                                                // with a 12-hour clock, and the seconds text, e.g.
                                                // "20240101_031502_1.500sec" before the extension.
                                                string fileName = strContinuousDirectory + "\\" + time.ToString("yyyyMMdd_hhmmss") + "_" + sec;

							                    // Enables the contrast handlers and
							                    // UpdateDisplayedImage.
							                    dataOK = true;
                            
                                                // Auto mode records the current range in
                                                // musLowContrast and musHighContrast for the
                                                // contrast window.
                                                UpdateImageContrast(pixels16, true, 0, 0);

                                                //グラフ用配列作成
                                                int[] histgram = new int[0x10000];

                                                for (int i = 0; i < PixelNum; i++)
                                                {
                                                    histgram[pixels16[i]]++;
                                                }

                                                //最大値抽出
                                                double max = 0;
                                                // Recomputes the range of pixels16 and stretches it
                                                // over 0 to 65535 into pixels16_auto, replacing the
                                                // result of UpdateImageContrast. Example: min 0x8100
                                                // and max 0x9100 give a factor of 65535 / 4096, so
                                                // 0x8900 maps to about 32767.
                                                double min = MAX_RANGE;
                                                for (int i = 0; i < PixelNum; i++)
                                                {
                                                    if (pixels16[i] > max) { max = pixels16[i]; }
                                                    if (pixels16[i] < min) { min = pixels16[i]; }
						                        }
                                                Double value = MAX_RANGE / (max - min);
                                                for (int i = 0; i < PixelNum; i++)
                                                {
                                                    pixels16_auto[i] = (ushort)((pixels16[i] - min) * value);
                                                }

                                                // Prints the mean output and dose for this frame.
                                                OutputRangeAndDoseCurrent(PixelNum);

                                                // The first flat frame overwrites Average and later
                                                // ones add to it; after NumberOfAverage frames the
                                                // counter equals NumberOfAverage + 1, e.g. with 3
                                                // frames it reaches 4 and the sum is divided by 3.
                                                if (GettingFlat == true)
                                                {
                                                    for (int i = 0; i < PixelNum; i++)
                                                    {
                                                        if (NumberOfFlatField == 1)
                                                        {
                                                            Average[i] = pixels16_2[i];
                                                        }
                                                        else
                                                        {
                                                            Average[i] = Average[i] + pixels16_2[i];
                                                        }
                                                    }
                                                    NumberOfFlatField++;
                                                    if (NumberOfFlatField == NumberOfAverage + 1)
                                                    {
                                                        // Clearing mblnSend keeps flat-field save disabled
                                                        // until a new run in mode 5 or 6.
                                                        mblnSend = false;
                                                        for (int i = 0; i < PixelNum; i++)
                                                        {
                                                            Average[i] = Average[i] / NumberOfAverage;
                                                        }

                                                        double SubTotal = 0;
                                                        double FlatMean = 0;

                                                        // A 100 x 100 block is copied from Average, 100
                                                        // values per row, each row advanced by the image
                                                        // width from offset 700450 (size 1) or 910600 (size
                                                        // 2); its mean is FlatMean, the same block
                                                        // AverageFlatMean uses.
                                                        double[] dmlValue = new double[10000];

                                                        if (FLG_Size1 == true)
                                                        {
                                                            for (int loop = 0; loop < 100; loop++)
                                                            {
                                                                int oldIndex = 700450 + loop * SIZE_HORIZONTAL;//100：size1-image S/N ratio detection area,1000：1 Edge Stratification (PixNum)
                                                                int newIndex = loop * 100;
                                                                System.Array.Copy(Average, oldIndex, dmlValue, newIndex, 100);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            for (int loop = 0; loop < 100; loop++)
                                                            {
                                                                int oldIndex = 910600 + loop * SIZE2_HORIZONTAL;//100：size2-image S/N ratio detection area,1300：1 Edge Stratification(PixNum)
                                                                int newIndex = loop * 100;
                                                                System.Array.Copy(Average, oldIndex, dmlValue, newIndex, 100);
                                                            }
                                                        }
                                                        for (int i = 0; i <= 10000 - 1; i++)
                                                        {
                                                            SubTotal = SubTotal + dmlValue[i];
                                                        }
                                                        FlatMean = SubTotal / 10000;
                                                        
                                                        // Gain per pixel is 1000 / Average * FlatMean, with
                                                        // zero averages replaced by 1. Example: FlatMean
                                                        // 8000 and Average 10000 give 800, so correction
                                                        // later maps raw 10000 to 10000 * 800 / 1000 = 8000.
                                                        for (int i = 0; i < PixelNum; i++)
                                                        {
                                                            if (Average[i] == 0)
                                                            {
                                                                Average[i] = 1;
                                                            }
                                                            Flat[i] = (ushort)(1000 / Average[i] * FlatMean);
                                                        }


                                                        // Zeroes the first and last 3000 entries of the
                                                        // size-1 table and two triangular runs: pass k
                                                        // clears 115 - k entries from 3000 + k * 1000 and
                                                        // from 3885 + k * 1001, e.g. k = 1 clears 114
                                                        // entries at 4000 and at 4886. Corrected pixels
                                                        // there become 0x8000.
                                                        if (FLG_Size1 == true)
                                                        {
                                                            Array.Clear(Flat, 0, 3000);
                                                            Array.Clear(Flat, 1503000, 3000);
                                                            for (int loop = 0; loop < 115; loop++)
                                                            {
                                                                int oldIndex1 = 3000 + loop * SIZE_HORIZONTAL;
                                                                int oldIndex2 = 3885 + loop * 1001;
                                                                int clearLength = 115 - loop;
                                                                Array.Clear(Flat, oldIndex1, clearLength);
                                                                Array.Clear(Flat, oldIndex2, clearLength);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Size-2 version: the first and last 3900 entries
                                                            // (2,213,900 + 3900 = 2,217,800) and runs of 270 - k
                                                            // entries from 3900 + k * 1300 and from 4930 + k *
                                                            // 1301.
                                                            Array.Clear(Flat, 0, 3900);
                                                            Array.Clear(Flat, 2213900, 3900);
                                                            for (int loop = 0; loop < 270; loop++)
                                                            {
                                                                int oldIndex1 = 3900 + loop * SIZE2_HORIZONTAL;
                                                                int oldIndex2 = 4930 + loop * 1301;
                                                                int clearLength = 270 - loop;
                                                                Array.Clear(Flat, oldIndex1, clearLength);
                                                                Array.Clear(Flat, oldIndex2, clearLength);
                                                            }
                                                        }

                                                        // The table now belongs to the sensor that captured
                                                        // the frames; the label shows its serial.
                                                        FlatFieldCorrectionIsReady = true;
                                                        SNofFlatField = SensorInfo.Sensor_Type.ToString("X2")
                                                                      + SensorInfo.Lot_Serial_No.ToString("X4");
                                                        lblSNforFlatField.Content = "Available for SN:" + SNofFlatField;
                                                        // Switching to one-time makes the CreateTif call
                                                        // below cancel the worker, which ends the flat-field
                                                        // loop after this frame.
                                                        rbtnOneTime.IsChecked = true;

                                                        if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                                                        {
                                                            int i = String.Compare(SNofFlatField, this.SNofOperated, true);
                                                            if (FlatFieldCorrectionIsReady == true && i == 0 && mblnSend == true)
                                                            {
                                                                btnSaveImageFlatField.IsEnabled = true;
                                                            }
                                                            else
                                                            {
                                                                btnSaveImageFlatField.IsEnabled = false;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            btnSaveImageFlatField.IsEnabled = false;
                                                        }
                                                    }
                                                }
                                                // Once a table exists every frame also gets a
                                                // corrected copy, raw * Flat / 1000 with bit 15 set.
                                                if (FlatFieldCorrectionIsReady == true)
                                                {
                                                    for (int i = 0; i < PixelNum; i++)
                                                    {
                                                        FlatCorrection16[i] = (ushort)(MSB_16BIT | (UInt16)((double)(pixels16_2[i]) * Flat[i] / 1000));
                                                    }
                                                }

						                        // Display and saving follow the format radio
						                        // buttons; in flat-field mode CreateTif shows and
						                        // saves the Flat table.
						                        if((bool)rbtnTIFF.IsChecked){
							                        CreateTif("Normal", fileName);
						                        }
						                        if((bool)rbtnBMP.IsChecked){
							                        CreateBitmap("Normal", fileName);
						                        }

                                                time = System.DateTime.Now;
                                                tbox1.AppendText("Image Capture Finished at " + time.ToString("HH:mm:ss.fff") + "." + Environment.NewLine + Environment.NewLine);
                                                tbox1.ScrollToEnd();

                                                // Each flat frame is saved as the raw image named
                                                // type, lot and "_frameN_forCal", with N =
                                                // NumberOfFlatField - 1 because the counter has
                                                // already advanced, e.g. "1200AB_frame2_forCal.tif".
                                                if (GettingFlat == true && !this.FLG_ForceTrig)
                                                {
                                                    string strType = SensorInfo.Sensor_Type.ToString("X2");
                                                    string strLot = SensorInfo.Lot_Serial_No.ToString("X4");
                                                    string dirDevice = CreateDeviceDirectoryName();
                                                    string strNumber = "frame" + (NumberOfFlatField - 1).ToString() + "_forCal";
                                                    string strFileName = strType + strLot + "_" + strNumber;
                                                    fileName = dirDevice + strFileName;
                                                    // Passing true makes CreateTif encode pixels16
                                                    // instead of Flat.
                                                    CreateTif("Save", fileName, true);    //forCal作成
                                                    WriteLog("Create file of " + "\"" + strFileName + ".tif\"");
                                                    FlatFieldWriteLog("Create file of " + "\"" + strFileName + ".tif\"");
                                                }
                                                // After the last flat frame, the table is saved as
                                                // "SN<serial>.tif" and as a .CAL file.
                                                if (NumberOfFlatField == NumberOfAverage + 1)
                                                {
                                                    // CreateTif must run while GettingFlat is still true
                                                    // so it encodes Flat rather than the image.
                                                    fileName = CreateDeviceDirectoryName() + "SN" + SNofFlatField;
                                                    CreateTif("Save", fileName);    //.tif作成
                                                    WriteLog("Create file of " + "\"SN" + SNofFlatField + ".tif\"");
                                                    FlatFieldWriteLog("Create file of " + "\"SN" + SNofFlatField + ".tif\"");

                                                    CreateCalFile(fileName);       //.cal作成
                                                    WriteLog("Create file of " + "\"SN" + SNofFlatField + ".cal\"");
                                                    FlatFieldWriteLog("Create file of " + "\"SN" + SNofFlatField + ".cal\"");
                                                    // Cleared after both files are written so later
                                                    // frames are saved as normal images.
                                                    GettingFlat = false;

                                                    string strType = SensorInfo.Sensor_Type.ToString("X2");
                                                    string strLot = SensorInfo.Lot_Serial_No.ToString("X4");
                                                    string dirDevice = CreateDeviceDirectoryName();
                                                    string[] arrFile = {strType + strLot + "_frame1_forCal.tif",
                                                                        strType + strLot + "_frame2_forCal.tif",
                                                                        strType + strLot + "_frame3_forCal.tif",
                                                                        strType + strLot + "_frame4_forCal.tif",
                                                                        strType + strLot + "_frame5_forCal.tif",
                                                                        strType + strLot + "_frame6_forCal.tif",
                                                                        strType + strLot + "_frame7_forCal.tif",
                                                                        strType + strLot + "_frame8_forCal.tif",
                                                                        strType + strLot + "_frame9_forCal.tif",
                                                                        strType + strLot + "_frame10_forCal.tif"
                                                                       };
                                                    Console.WriteLine(NumberOfAverage - 1);
                                                    Console.WriteLine(arrFile.Length);
                                                    // Deletes leftover frame files numbered above
                                                    // NumberOfAverage from an earlier larger run, e.g.
                                                    // NumberOfAverage 3 removes frames 4 to 10 if
                                                    // present.
                                                    for (int loop = NumberOfAverage; loop < arrFile.Length; loop++)
                                                    {
                                                        string strPath = dirDevice + arrFile[loop];
                                                        Console.WriteLine(strPath);
                                                        if (System.IO.File.Exists(strPath) == true)
                                                        {
                                                            System.IO.File.Delete(strPath);
                                                        }
                                                    }
                                                    MessageBox.Show("The flat field frame " + "\"SN" + SNofFlatField + ".tif\" was created successfully.", "Flat field frame (create)", MessageBoxButton.OK, MessageBoxImage.Information);
                                                }
                                            }
                                            else
                                            {
                                                // A length that does not match the geometry counts
                                                // as a failed capture and stops the run.
                                                tbox1.AppendText("****Image Capture Failed.****" + Environment.NewLine);
                                                Worker.CancelAsync();
                                                GettingFlat = false;
                                            }
                                        }
                                        else
                                        {
                                            // A nonzero sensor information return also ends the
                                            // run as a failure.
                                            tbox1.AppendText("****Image Capture Failed.****" + Environment.NewLine);
                                            Worker.CancelAsync();
                                            GettingFlat = false;
                                        }
                                    }));
                            }
                        }
                        else
                        {
                            // Header mode byte mismatch: reported as a failure and the run ends.
                            this.Dispatcher.Invoke(
                                DispatcherPriority.Normal,
                                (Action)(() => {
                                    tbox1.AppendText("****Image Capture Failed.****" + Environment.NewLine);
                                    Worker.CancelAsync();
                                    GettingFlat = false;
                                }));
                        }
                    }
                    else
                    {
                        // Image modes are the only ones decoded; other modes end the worker here.
                        this.Dispatcher.Invoke(
                            DispatcherPriority.Normal,
                            (Action)(() => {
                                Worker.CancelAsync();
                                GettingFlat = false;
                            }));
                        return;
                    }
                }
                else
                {
                    // After a stop the worker ends here; GetImage has already restored the
                    // controls.
                    this.Dispatcher.Invoke(
                        DispatcherPriority.Normal,
                        (Action)(() => {
                            Worker.CancelAsync();
                            GettingFlat = false;
                        }));
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a 16-bit gray frame from the active pixel array, shows it rotated when Mode is
        /// not "Save", and writes it when Mode is "Save" or continuous save is on. In one-time
        /// "Normal" captures it ends the worker instead of saving. The image box sizes keep the
        /// rotated shape, e.g. 602 / 400 ≈ 1506 / 1000.
        /// </summary>
        private void CreateTif(string Mode, string FileName, bool blnFrame = false)
        {
            int stride = 0;
            int width = 0;
            int height = 0;
            if (FLG_Size1)
            {
                width = SIZE_HORIZONTAL;
                height = SIZE_VERTICAL;
                stride = SIZE_HORIZONTAL * 2;
                image1.Height = 400;
                image1.Width = 602;
            }
            else
            {
                width = SIZE2_HORIZONTAL;
                height = SIZE2_VERTICAL;
                stride = SIZE2_HORIZONTAL * 2;
                image1.Height = 400;
                image1.Width = 524;
            }

            // Stride is two bytes per pixel, e.g. 2000 bytes for a 1000-pixel row.
            BitmapSource frame = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null, pixels16, stride);

            // During flat-field creation the Flat table is encoded unless blnFrame asks for the
            // raw frame.
            if (GettingFlat == true && blnFrame == false)
            {
                frame = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null, Flat, stride);
            }
            // Checked after the flat-field case, so a corrected-image save takes precedence.
            if (SaveWithFlatField == true)
            {
                frame = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null, FlatCorrection16, stride);
            }

            // The encoder takes the frame chosen so far, so the auto-contrast frame below is only
            // displayed and not written.
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Compression = TiffCompressOption.None;
            encoder.Frames.Add(BitmapFrame.Create(frame));

            // Only the display uses the stretched copy, and only when auto contrast is checked.
            if (Mode != "Save" && (bool)chboxAutoContrast.IsChecked)
            {
                frame = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null, pixels16_auto, stride);
            }

            if (Mode != "Save")
            {
                image1.Source = RotateImage(frame, 270);
            }

            // Both continuous save and explicit saves write the file.
            if ((bool)rbtnContinuousSave.IsChecked || Mode == "Save")
            {
                string tifFile;
                int cnt = FileName.Length;
                // Adds ".tif" unless the name already ends with it, e.g. "a.tif" has length 5 and
                // ".tif" at index 1 = 5 - 4.
                if (FileName.LastIndexOf(".tif") == cnt - 4)
                    tifFile = FileName;
                else
                    tifFile = FileName + ".tif";
                // FileMode.Create overwrites an existing file.
                using (FileStream stream = new FileStream(tifFile, FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
            else if ((bool)rbtnOneTime.IsChecked && Mode == "Normal")
            {
                // A one-time capture ends the worker loop after its first displayed frame.
                Worker.CancelAsync();
            }
        }

        /// <summary>
        /// Converts raw pixels to 8-bit gray BMP data and saves or ends the run under the same
        /// rules as CreateTif. The displayed image is this gray frame, not the contrast-stretched
        /// one.
        /// </summary>
        private void CreateBitmap(string Mode, string FileName)
        {
            int count = 0;
            int dest = 0;
            int numpixels = 0;
            int width = 0;
            int height = 0;
            int stride = 0;
            if (FLG_Size1)
            {
                stride = SIZE_HORIZONTAL * 3;
                width = SIZE_HORIZONTAL;
                height = SIZE_VERTICAL;
                numpixels = SIZE_IMAGE;
                image1.Height = 400;
                image1.Width = 602;
            }
            else
            {
                stride = SIZE2_HORIZONTAL * 3;
                width = SIZE2_HORIZONTAL;
                height = SIZE2_VERTICAL;
                numpixels = SIZE2_IMAGE;
                image1.Height = 400;
                image1.Width = 524;
            }
            // Fills three bytes per pixel into bytBufDraw, which is large enough for the size-2
            // image.
            while (count < numpixels)
            {
                // Integer division by 64 before conversion, e.g. 10000 gives 156 and 16383 gives
                // 255; larger values are clamped to 255.
                double value = pixels16_2[count] / 64;
                if (value > 255)
                {
                    value = 255;
                }
                if (value < 0)
                {
                    value = 0;
                }
                // The value is already a whole number from 0 to 255, so the conversion does not
                // round.
                byte valueCast = Convert.ToByte(value);
                bytBufDraw[dest++] = valueCast;
                bytBufDraw[dest++] = valueCast;
                bytBufDraw[dest++] = valueCast;
                count++;
            }
            // Bgr24 with three equal bytes gives gray; stride is three bytes per pixel.
            BitmapSource frame = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, bytBufDraw, stride);
            BmpBitmapEncoder encoderBmp = new BmpBitmapEncoder();
            encoderBmp.Frames.Add(BitmapFrame.Create(frame));

            // Same save rule as CreateTif, with ".bmp" added when missing.
            if ((bool)rbtnContinuousSave.IsChecked || Mode == "Save")
            {
                string bmpFile;
                int cnt = FileName.Length;
                if (FileName.LastIndexOf(".bmp") == cnt - 4)
                    bmpFile = FileName;
                else
                    bmpFile = FileName + ".bmp";
                using (FileStream stream = new FileStream(bmpFile, FileMode.Create))
                {
                    encoderBmp.Save(stream);
                }
            }
            else if ((bool)rbtnOneTime.IsChecked && Mode == "Normal")
            {
                Worker.CancelAsync();
            }
            // Shown when BMP is selected or for any non-save call.
            if ((bool)rbtnBMP.IsChecked || Mode != "Save")
            {
                image1.Source = RotateImage(frame, 270);
            }
        }

        /// <summary>
        /// Writes the Flat table as a .CAL file: a 12-byte header chosen by the geometry followed
        /// by the table as little-endian 16-bit words. Any exception is shown in a message box
        /// rather than passed on.
        /// </summary>
        private void CreateCalFile(string FileName)
        {
            try
            {
                byte[] bytAll;
                byte[] bytFileHeader;
                byte[] bytTemp = new byte[2];
                int intPixelNum = 0;
                // bytAll has Buffer_Size bytes, 16 more than the pixel words; those extra bytes
                // stay zero.
                if (FLG_Size1)
                {
                    bytAll = new byte[Buffer_Size];
                    bytFileHeader = new byte[] { 2, 0, 0, 0, 0xE8, 3, 0, 0, 0xE2, 5, 0, 0 };  //1000x1506
                    intPixelNum = SIZE_IMAGE;
                }
                else
                {
                    bytAll = new byte[Buffer2_Size];
                    bytFileHeader = new byte[] { 2, 0, 0, 0, 20, 5, 0, 0, 170, 6, 0, 0 };  //1300x1706
                    intPixelNum = SIZE2_IMAGE;
                }

                // Each table entry becomes two bytes in BitConverter order.
                for (int i = 0; i < intPixelNum; i++)
                {
                    bytTemp = BitConverter.GetBytes(Flat[i]);
                    bytAll[i * 2] = bytTemp[0];
                    bytAll[i * 2 + 1] = bytTemp[1];
                }

                // The output has the same length as bytAll, so the header takes the place of 12 of
                // the 16 trailing zero bytes, e.g. size 1 writes 3,012,016 bytes: 12 header bytes,
                // 3,012,000 table bytes and 4 zero bytes.
                byte[] bytCalFile = new byte[bytAll.Length];
                for (int i = 0; i < 12; i++)
                {
                    bytCalFile[i] = bytFileHeader[i];
                }
                for (int i = 12; i < bytCalFile.Length; i++)
                {
                    bytCalFile[i] = bytAll[i - 12];
                }

                // ".CAL" is appended to the given name, which has no extension here.
                string strFile = FileName + ".CAL";
                FileStream wfs = new FileStream(strFile, FileMode.Create, FileAccess.Write);
                wfs.Write(bytCalFile, 0, bytCalFile.Length);
                wfs.Close();
            }
            catch (Exception ex)
            {
                // The error is shown and the method returns normally.
                MessageBox.Show("Failed in the save of the Cal file.\r\n\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread when DoWork returns. After a run that was not stopped it
        /// re-enables the controls, reopens the contrast window for image modes with auto contrast,
        /// ends flat-field logging and suspends the device; the flat-field save rule is applied in
        /// every case.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A stopped run was already restored in GetImage, so this block runs only after a
            // normal end.
            if (FLG_ForceTrig != true)
            {
                // Setting the flag back lets the window close and marks the app idle.
                FLG_ForceTrig = true;
                btnStop.IsEnabled = false;

                gboxFileFormat.IsEnabled = true;
                gboxMode.IsEnabled = true;
                cboxMode.IsEnabled = true;
                cboxSensor.IsEnabled = true;
                if ((bool)rbtnBMP.IsChecked == false)
                {
                    chboxAutoContrast.IsEnabled = true;
                }
                btnSendCmdandReceiveData.IsEnabled = true;
                btnGetFlatImage.IsEnabled = true;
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
                cboxTotalDose.IsEnabled = true;


                 // Modes 3 and 4 produce no image, so no contrast window is opened.
                 if (cboxMode.SelectedIndex != 3 && cboxMode.SelectedIndex != 4)
                {
                    if ((bool)chboxAutoContrast.IsChecked)
                    {
                        //コンストラスト調整ウィンドウの初期化
                        window = System.Windows.Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
                        // Any open contrast window is closed so the new one starts with the
                        // current levels.
                        if (window != null)
                        {
                            window.Close();
                        }
                        window = new ContrastWindow();
                        window.setParent(this, musLowContrast, musHighContrast);

                        // ウィンドウが収まっているスクリーンの作業エリアを得る
                        System.Windows.Rect area = System.Windows.SystemParameters.WorkArea;
                        // 各方向のオフセットを計算する
                        double xdelta = area.Width - window.Width;
                        // Offsets that keep the window inside the work area, e.g. a 1920-wide area
                        // and a 400-wide window give 1520, so a Left of 2000 is moved back to
                        // 1520.
                        double ydelta = area.Height - window.Height;

                        // ウィンドウの原点が出力装置に確実に表示されるように調整する
                        window.Left = this.Left + this.Width;
                        if (window.Left > xdelta) window.Left = xdelta;
                        window.Top = this.Top;
                        if (window.Top > ydelta) window.Top = ydelta;

                        window.Show();

                        // The histogram uses raw pixel values; window must be assigned before this
                        // call.
                        updatePixelHistogram(pixels16_2);
                    }
                }
                // Closes the flat-field log section after a normal end.
                if (mblnFlatFieldFrame == true)
                { 
                    mblnFlatFieldFrame = false;
                    FlatFieldWriteLog("**********************************************************************************");
                }
                // Suspends the device again after each run when its flag is set.
                if (SuspDevice[cboxSensor.SelectedIndex] == true)
                {
                    GoToSuspend();
                }
                WriteLog("**********************************************************************************");
            }
            // Same serial and mode rule as in GetImage.
            if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
            {
                int i = String.Compare(SNofFlatField, this.SNofOperated, true);
                if (FlatFieldCorrectionIsReady == true && i == 0 && mblnSend == true)
                {
                    btnSaveImageFlatField.IsEnabled = true;
                }
                else
                {
                    btnSaveImageFlatField.IsEnabled = false;
                }
            }
            else
            {
                btnSaveImageFlatField.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reads AcquisitionTime worth of photodiode samples into TrigPdData and then stops the
        /// photodiode transfer. TRIG_SUCCESS becomes true only when both calls return 0.
        /// </summary>
        private void GetTrigData()
        {
            // Cleared first so a failed read leaves no earlier success behind.
            TRIG_SUCCESS = false;

            UInt32 success = 0;

            // bufferLength receives the reported byte count.
            success = SMS_API.FENRAREL_GetTrigPdData(DeviceHandle, AcquisitionTime, TrigPdData, out bufferLength, ref IntegParam);
            WriteLog("FENRAREL_GetTrigPdData returned 0x" + success.ToString("X8"));

            this.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                (Action)(() => {
                    tbox1.AppendText("***FENRAREL_GetTrigPdData***  returned 0x" + success.ToString("X4") + Environment.NewLine);
                }));

            if(success != 0)
            {
                this.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                (Action)(() => {
                    tbox1.AppendText("Reading Monitor photodiode failed." + Environment.NewLine);
                    tbox1.ScrollToEnd();
                }));

                // On return code 3 the transfer is still stopped, using the current IntegParam;
                // the result is not checked.
                if (success == 3){
			        byte[] cBuf = new byte[16];
			        UInt64 length;

			        success = SMS_API.FENRAREL_StopTrigPdData(DeviceHandle, cBuf, out length, ref IntegParam);
                }
            }
            else
            {
                // The stop after a successful read sends fixed parameters 450, 435 and 100.0
                // rather than the text box values.
                SMS_API.UnitIntegrationParameter IPara;
                IPara.Xray_Incident_Threshold = 450;
                IPara.Xray_Integration_End_Threshold = 435;
                IPara.Integration_Time = 100.0;

                Byte[] cBuf = new Byte[16];
                UInt64 length;

                success = SMS_API.FENRAREL_StopTrigPdData(DeviceHandle, cBuf, out length, ref IPara);
                WriteLog("FENRAREL_StopTrigPdData returned 0x" + success.ToString("X8"));

                this.Dispatcher.Invoke(
                    DispatcherPriority.Normal,
                    (Action)(() => {
                        tbox1.AppendText("***FENRAREL_StopTrigPdData***  returned 0x" + success.ToString("X4") + Environment.NewLine);
                    }));

                // Success here completes the photodiode read.
                if(success == 0)
                {
                    TRIG_SUCCESS = true;
                }
                else
                {
                    this.Dispatcher.Invoke(
                    DispatcherPriority.Normal,
                    (Action)(() => {
                        tbox1.AppendText("Error occurred at Finish Phase of Monitor photodiode Reading.");
                        tbox1.ScrollToEnd();
                    }));
                }
            }
        }

        /// <summary>
        /// Rotates a frame by the given angle, e.g. 270 turns a 1000 x 1506 frame into 1506 x 1000,
        /// and converts the result to Gray16 for display.
        /// </summary>
        private FormatConvertedBitmap RotateImage(BitmapSource BmpSrc, UInt32 RotationAngle)
        {
            TransformedBitmap tb = new TransformedBitmap();
            tb.BeginInit();
            tb.Source = BmpSrc;
            tb.Transform = new RotateTransform(RotationAngle);
            tb.EndInit();

            FormatConvertedBitmap newFormatedBitmapSource = new FormatConvertedBitmap();
            newFormatedBitmapSource.BeginInit();
            newFormatedBitmapSource.Source = tb;
            newFormatedBitmapSource.DestinationFormat = PixelFormats.Gray16;
            newFormatedBitmapSource.EndInit();

            return newFormatedBitmapSource;
        }

        #region GUIイベント
        /// <summary>
        /// Starts an acquisition with the selected sensor. Continuous save first asks for a folder
        /// and a cancelled dialog ends here; otherwise the controls are locked, flat-field counting
        /// is reset and the worker is started with FLG_ForceTrig false.
        /// </summary>
        private void btnSendCmdandReceiveData_Click(object sender, RoutedEventArgs e)
        {
            
            if (Worker.IsBusy != true){
                // The folder is asked for only when no worker is running.
                if ((bool)rbtnContinuousSave.IsChecked)
                {
                    var dialog = new System.Windows.Forms.FolderBrowserDialog();
                    dialog.Description = "Please specify the folder.";
                    dialog.RootFolder = System.Environment.SpecialFolder.Desktop;

                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        strContinuousDirectory = dialog.SelectedPath;
                    }
                    else
                    {
                        return;
                    }
                }
            }


            // Inputs are locked until Worker_RunWorkerCompleted or GetImage re-enables them.
            btnSendCmdandReceiveData.IsEnabled = false;
            btnGetFlatImage.IsEnabled = false;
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
            // A normal acquisition starts with flat-field collection off and the counter at 1.
            NumberOfFlatField = 1;
            GettingFlat = false;
            tboxTrigSens.IsEnabled = false;
            tboxTrigDarkLevel.IsEnabled = false;
            cboxTotalDose.IsEnabled = false;

            try
            {
                WriteLog("**********************************************************************************");

                // DeviceHandle must be set before the worker starts; the worker and GetImage use
                // it.
                DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];

                gboxFileFormat.IsEnabled = false;
                gboxMode.IsEnabled = false;
                cboxMode.IsEnabled = false;
                cboxSensor.IsEnabled = false;
                chboxAutoContrast.IsEnabled = false;

                if (tbox1.Text.Length > 0) { tbox1.AppendText(Environment.NewLine); }
                tbox1.AppendText("Data Acquisition Start!" + Environment.NewLine);
                tbox1.ScrollToEnd();
                
                // A busy worker is not restarted, though the controls above are still locked.
                if (Worker.IsBusy != true)
                {
                    FLG_ForceTrig = false;
                    Worker.RunWorkerAsync();
                    // Stop is offered for combo modes 0, 1, 5 and 6 and for any continuous run;
                    // one-time captures in other modes end by themselves.
                    if (cboxMode.SelectedIndex == 0 || cboxMode.SelectedIndex == 1 || cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6 ||
                        ((bool)rbtnContinuousNoSave.IsChecked) == true || ((bool)rbtnContinuousSave.IsChecked) == true)
                    {
                        btnStop.IsEnabled = true;
                        // mblnSend marks a run in mode 5 or 6, which is needed before flat-field
                        // save can be enabled.
                        if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                        {
                            mblnSend = true;
                        }
                        else
                        {
                            mblnSend = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Stops an acquisition. During an image capture in combo modes 0, 1, 5 or 6 it aborts the
        /// bulk pipe and forces a dummy trigger so the blocking call in GetImage returns; the
        /// worker then sees FLG_ForceTrig and cancels itself. Otherwise it requests cancellation so
        /// a continuous loop ends after its current pass.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            btnStop.IsEnabled = false;
            if (ThreadImage.IsAlive == true)
            {
                if (cboxMode.SelectedIndex == 0 || cboxMode.SelectedIndex == 1 || cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                {
                    // Set before aborting so GetImage and the worker treat the returning capture
                    // as stopped.
                    FLG_ForceTrig = true;
                    UInt32 success = UInt32.MaxValue;
                    success = SMS_API.FENRAREL_AbortBulkPipe(DeviceHandle);

                    // The dummy trigger is sent only when the pipe abort succeeded.
                    if (success == 0)
                    {
                        byte[] Data_Response_Buffer = new byte[4450000];
                        ulong bufferLength = 0;

                        // Mode 8 with its own buffer, so DataResponseBuffer is not touched.
                        DummyImage.Mode = 8;
                        ForceTrigAndGetDummyResult = SMS_API.FENRAREL_ForceTrigAndGetDummy(DeviceHandle, Data_Response_Buffer, out bufferLength, ref DummyImage);
                    }

                    WriteLog("FENRAREL_AbortBulkPipe returned 0x" + success.ToString("X8"));
                    if (mblnFlatFieldFrame == true)
                    {
                        FlatFieldWriteLog("FENRAREL_AbortBulkPipe returned 0x" + success.ToString("X8"));
                    }
                    // These strings are printed by GetImage once its blocking call returns.
                    strAbortPipeReturn = "***FENRAREL_AbortBulkPipe***  returned 0x" + success.ToString("X4") + Environment.NewLine;

                    if (ForceTrigAndGetDummyResult != UInt32.MaxValue)
                    {
                        WriteLog("FENRAREL_ForceTrigAndGetDummy returned 0x" + ForceTrigAndGetDummyResult.ToString("X8"));
                        if (mblnFlatFieldFrame == true)
                        {
                            FlatFieldWriteLog("FENRAREL_ForceTrigAndGetDummy returned 0x" + ForceTrigAndGetDummyResult.ToString("X8"));
                        }
                        strForceTriggerGetDummyReturn = "***FENRAREL_ForceTrigAndGetDummy***  returned 0x" + ForceTrigAndGetDummyResult.ToString("X4") + Environment.NewLine;
                    }
                    // Returns without CancelAsync; the worker cancels itself when it sees
                    // FLG_ForceTrig.
                    return;
                }
            }
            // Cancellation is checked at the top of the worker loop, so the current pass still
            // finishes.
            Worker.CancelAsync();
        }

        private void btnTextboxClear_Click(object sender, RoutedEventArgs e)
        {
            tbox1.Clear();
        }

        /// <summary>
        /// Saves the current frame through CreateTif or CreateBitmap with Mode "Save", which writes
        /// the file whatever the radio buttons say.
        /// </summary>
        private void SaveImage()
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            // 保存ダイアログを開く前に値を取得する
            sfd.Filter = "TIFF Image(*.tif)|*.tif|Bitmap Image(*.bmp)|*.bmp";
            sfd.FilterIndex = 1;
            sfd.Title = "Save As";
            sfd.RestoreDirectory = false;
            if (sfd.ShowDialog() == true)
            {
                string file = sfd.FileName;
                // FilterIndex 1 is TIFF and 2 is BMP, matching the filter string order.
                switch (sfd.FilterIndex)
                {
                    case 1:
                        CreateTif("Save", file);
                        break;
                    case 2:
                        CreateBitmap("Save", file);
                        break;
                }
            }
        }
        private void btnSaveImage_Click(object sender, RoutedEventArgs e)
        {
            SaveImage();
        }

        /// <summary>
        /// Calls USB_CloseDevice on every slot of DeviceHandle_List, whatever DEVICE_CONNECTED is,
        /// and leaves the slots unchanged.
        /// </summary>
        private void CloseAllDevice()
        {
            for (int i = 0; i < MAXIMUM_DEVICE_COUNT; i++)
            {
                SMS_API.USB_CloseDevice(DeviceHandle_List[i]);
                WriteLog("FENRAREL_Closedevice was called.");
            }
            tbox1.ScrollToEnd();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while a run is active (FLG_ForceTrig false).
            e.Cancel = !FLG_ForceTrig;
        }

        /// <summary>
        /// Closes the devices and any contrast window, then releases each registered device
        /// notification.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            CloseAllDevice();
            //コンストラスト調整ウィンドウを閉じる
            window = System.Windows.Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
            if (window != null)
            {
                window.Close();
            }
            WriteLog("Window Closed");

            // Loops over the arrays sized by connectMyDevice; they stay empty if it never ran.
            for (int index = 0; index < myDeviceManagement.Length; index++)
            {
                myDeviceManagement[index].StopReceivingDeviceNotifications(deviceNotificationHandle[index]);
            }
        }

        /// <summary>
        /// After the first image, with TIFF selected, redraws with the stored contrast levels and
        /// opens the contrast window, or brings an open one to the front.
        /// </summary>
        private void chboxAutoContrast_Checked(object sender, RoutedEventArgs e)
        {
            if (dataOK == true)
            {
                if ((bool)rbtnTIFF.IsChecked)
                {
                    // Manual levels are used here, so the previous contrast choice is kept.
                    UpdateImageContrast(pixels16, false, musLowContrast, musHighContrast);
                    UpdateDisplayedImage(pixels16_auto);
                    //コンストラスト調整ウィンドウの初期化
                    window = System.Windows.Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
                    // Only one contrast window is kept; a new one is placed right of the main
                    // window, inside the work area.
                    if (window == null)
                    {
                        window = new ContrastWindow();
                        window.setParent(this, musLowContrast, musHighContrast);

                        // ウィンドウが収まっているスクリーンの作業エリアを得る
                        System.Windows.Rect area = System.Windows.SystemParameters.WorkArea;
                        // 各方向のオフセットを計算する
                        double xdelta = area.Width - window.Width;
                        double ydelta = area.Height - window.Height;

                        // ウィンドウの原点が出力装置に確実に表示されるように調整する
                        window.Left = this.Left + this.Width;
                        if (window.Left > xdelta) window.Left = xdelta;
                        window.Top = this.Top;
                        if (window.Top > ydelta) window.Top = ydelta;

                        window.Show();

                        updatePixelHistogram(pixels16_2);
                    }
                    else
                    {
                        window.Activate();
                    }
                }
            }
        }

        /// <summary>
        /// Turns auto contrast off by showing pixels16 unstretched and closing the contrast window;
        /// like the check handler, it acts only after the first image with TIFF selected.
        /// </summary>
        private void chboxAutoContrast_Unchecked(object sender, RoutedEventArgs e)
        {
            if (dataOK == true)
            {
                if ((bool)rbtnTIFF.IsChecked)
                {
                    int stride = 0;
                    int width = 0;
                    int height = 0;
                    if (FLG_Size1)
                    {
                        width = SIZE_HORIZONTAL;
                        height = SIZE_VERTICAL;
                        stride = SIZE_HORIZONTAL * 2;
                        image1.Height = 400;
                        image1.Width = 602;
                    }
                    else
                    {
                        width = SIZE2_HORIZONTAL;
                        height = SIZE2_VERTICAL;
                        stride = SIZE2_HORIZONTAL * 2;
                        image1.Height = 400;
                        image1.Width = 524;
                    }
                    TiffBitmapEncoder encoder = new TiffBitmapEncoder();
                    encoder.Compression = TiffCompressOption.None;
                    BitmapSource frame = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null, pixels16, stride);
                    encoder.Frames.Add(BitmapFrame.Create(frame));

                    // Rotated like every other displayed frame.
                    image1.Source = RotateImage(frame, 270);
                    //コンストラスト調整ウィンドウを閉じる
                    window = System.Windows.Application.Current.Windows.OfType<ContrastWindow>().FirstOrDefault();
                    if (window != null)
                    {
                        window.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Auto contrast is only offered for TIFF because CreateBitmap shows its own gray data.
        /// </summary>
        private void rbtnBMP_Unchecked(object sender, RoutedEventArgs e)
        {
            chboxAutoContrast.IsEnabled = true;
        }

        private void rbtnBMP_Checked(object sender, RoutedEventArgs e)
        {
            chboxAutoContrast.IsEnabled = false;
        }

        /// <summary>
        /// Combo modes 3 and 4 are single reads, so continuous options are disabled and one-time is
        /// selected for them.
        /// </summary>
        private void cboxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StartFlg == true)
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
        /// Asks whether to create or load a flat-field frame. Creating needs combo mode 5 or 6;
        /// loading reads "SN&lt;serial&gt;.tif" for the selected sensor.
        /// </summary>
        private void btnGetFlatImage_Click(object sender, RoutedEventArgs e)
        {
            if (Worker.IsBusy != true)
            {
                // Cancel is the default button, so closing the box does nothing.
                MessageBoxResult result = System.Windows.MessageBox.Show("If you create a new flat field frame, click \"Yes\".\r\n"
                                                                         + "If you load a existing flat field frame, click \"No\".\r\n"
                                                                         + "If you cancel this procedure, click \"Cancel\". ", 
                                                                        "Flat field frame (create or load?)", MessageBoxButton.YesNoCancel, MessageBoxImage.Information, MessageBoxResult.Cancel);

                if (result == MessageBoxResult.Yes)
                {
                    if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                    {
                        CreateFlatFieldFrame();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Choose command, " + "\r\n" +
                                   "FENRAREL_GetXrayCorrectionImage XrayImage.mode = 0x1 or" + "\r\n" +
                                   "FENRAREL_GetXrayCorrectionImage XrayImage.mode = 0x2", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else if (result == MessageBoxResult.No)
                {
                    // Loading works in any mode; the save button depends on the mode check in
                    // ReadFlatFieldFrame.
                    ReadFlatFieldFrame();
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The flag is set only for this save so later saves write the normal image.
        /// </summary>
        private void btnSaveImageFlatField_Click(object sender, RoutedEventArgs e)
        {
            SaveWithFlatField = true;
            SaveImage();
            SaveWithFlatField = false;
        }
        #endregion
        #region 起動時処理






        /// <summary>
        /// Reopens all sensors from scratch: closes old handles, reloads the VID/PID/GUID tables,
        /// searches, waits three seconds when something opened, then registers for device
        /// notifications and lists the sensors. The start button is disabled once a device is
        /// registered.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            WriteLog("**********************************************************************************");
            // Old handles are closed before the list is rebuilt.
            CloseAllDevice(); //非管理ソースの解放
            cboxSensor.Items.Clear();
            // Without the device tables nothing else can be found, so the method ends here.
            if (DeviceInfo.GetDeviceInfo(out VID, out PID, out GUID) == false)
            {
                MessageBox.Show("Could not find a part of the path 'C:\\Windows\\System32\\DriverStore\\FileRepository'.");
                return;
            }

            SearchingSensors(); //接続されたセンサー情報の取得と接続

            // A 3000 ms pause on the UI thread after sensors are opened.
            if (DEVICE_CONNECTED != 0) //センサー起動時接続時3秒待ち
            {
                System.Threading.Thread.Sleep(3000);
            }

            // Single & evaluates both sides; neither has side effects, so the result equals &&.
            if (DEVICE_CONNECTED != 0 & GetSensorInfo == true)
            {
                // Registers notifications once per session; later calls return the stored result.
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
        #endregion
        #region データ取得完了処理

        //定義引数1:送信ボタン2:停止ボタン3:センサー情報取得ボタン以外
        private void ChangeControlEnabled(bool blnSend, bool blnStop, bool blnOther)
        {
            // Sets three groups of controls: settings inputs (blnOther), action buttons including
            // flat-field save (blnSend) and the stop button (blnStop). DoEvents at the end lets
            // the changes take effect before the caller starts the worker.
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
            cboxTotalDose.IsEnabled = blnOther;
            btnSendCmdandReceiveData.IsEnabled = blnSend;
            btnGetFlatImage.IsEnabled = blnSend;
            btnSaveImage.IsEnabled = blnSend;
            btnSuspend.IsEnabled = blnSend;
            btnResume.IsEnabled = blnSend;
            btnSaveImageFlatField.IsEnabled = blnSend;
            btnStop.IsEnabled = blnStop;
            DoEvents();
        }
        #endregion

        private void cboxSensor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while SearchingSensors rebuilds the list.
            if (mblnSerch != true) WriteLogSelectDevice();
        }

        /// <summary>
        /// Queries the selected sensor's information to set FLG_Size1 and log its serial; on a
        /// nonzero return nothing is logged and FLG_Size1 keeps its value.
        /// </summary>
        private void WriteLogSelectDevice()
        {
            IntPtr hDevice = INVALID_HANDLE_VALUE;
            SMS_API.UnitSensorInformation SensorInfo = new SMS_API.UnitSensorInformation();
            UInt32 success = 0;

            // The combo index picks the handle, since both follow the order in which sensors were
            // opened.
            hDevice = DeviceHandle_List[cboxSensor.SelectedIndex];

            IntegParam.Xray_Incident_Threshold = Convert.ToUInt16(this.tboxIncidentThreshold.Text, 10);
            IntegParam.Xray_Integration_End_Threshold = Convert.ToUInt16(this.tboxIntegEndThreshold.Text, 10);
            IntegParam.Integration_Time = Convert.ToDouble(this.tboxIntegTime.Text);

            // The parameters from the text boxes are sent with the request.
            success = SMS_API.FENRAREL_GetSensorInformation(hDevice, ref IntegParam, out SensorInfo);
            if (success == 0)
            {
                // Same geometry rule as in Worker_DoWork: types below 0x80 are size 1.
                if (SensorInfo.Sensor_Type < 0x80)
                {
                    FLG_Size1 = true;
                }
                else
                {
                    FLG_Size1 = false;
                }
            }
            else
            {
                return;
            }
            // Serial formatted as in the combo, e.g. "1200AB".
            string SN = SensorInfo.Sensor_Type.ToString("X2") + SensorInfo.Lot_Serial_No.ToString("X4");
            WriteLog("Select Device SN: " + SN);
        }

        /// <summary>
        /// Creates the fixed device folder if missing and returns it with a trailing backslash so
        /// callers can append file names directly.
        /// </summary>
        private string CreateDeviceDirectoryName()
        {
            string dirDevice = @"C:\CALTETIX\SMS_API\Device\";
            if (System.IO.Directory.Exists(dirDevice) == false)
            {
                System.IO.Directory.CreateDirectory(dirDevice);
            }
            return dirDevice;
        }

        /// <summary>
        /// Appends to a daily log on the desktop, one file per day named by ddMMyy, when
        /// App.blnWriteLog is true. Each line of the text gets the same time stamp, e.g. "a\nb"
        /// gives two stamped lines.
        /// </summary>
        private void WriteLog(string WrittenWords)
        {
            if (App.blnWriteLog == true)
            {
                System.IO.StreamWriter os = null;
                try
                {
                    LogTime = System.DateTime.Now;
                    // Append mode with Shift-JIS encoding; each call opens and closes the file.
                    os = new StreamWriter(PathToDesktop + "\\" + "Log_(" + LogTime.ToString("ddMMyy") + ").txt", true, Encoding.GetEncoding("Shift-JIS"));
                    System.IO.StringReader sr = new StringReader(WrittenWords);
                    while (sr.Peek() > -1)
                    {
                        os.WriteLine(LogTime.ToString("HH:mm:ss.fff") + " " + sr.ReadLine());
                    }
                }
                catch (Exception ex) // 発生した例外の処理  
                {
                    // A write error shows the text with the exception message; the finally block
                    // still closes the file.
                    MessageBox.Show(WrittenWords + "\r\n" + ex.Message);
                    return;
                }
                finally
                {
                    if (os != null)
                    {
                        os.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Appends to (or with blnAppend false, replaces) the per-sensor log
        /// "&lt;serial&gt;_Log.txt" in the device folder, e.g. "1200AB_Log.txt" for "S/N:1200AB".
        /// Runs through the Dispatcher because it reads cboxSensor and is called from worker
        /// threads too.
        /// </summary>
        private void FlatFieldWriteLog(string WrittenWords, bool blnAppend = true)
        {
            this.Dispatcher.Invoke(
                   DispatcherPriority.Normal,
                   (Action)(() => {
                       string serial;
                       // The serial is the text after the last colon of the selected combo item.
                       serial = cboxSensor.Items[cboxSensor.SelectedIndex].ToString();
                       int cnt = serial.LastIndexOf(":");
                       serial = serial.Substring(cnt + 1);
                       LogTime = System.DateTime.Now;
                       // CreateFlatFieldFrame passes false once to start a new log with the date.
                       StreamWriter os = new StreamWriter(CreateDeviceDirectoryName() + serial + "_Log.txt", blnAppend, Encoding.GetEncoding("Shift-JIS"));
                       System.IO.StringReader sr = new StringReader(WrittenWords);
                       while (sr.Peek() > -1)
                       {
                           os.WriteLine(LogTime.ToString("HH:mm:ss.fff") + " " + sr.ReadLine());
                       }
                       os.Close();
                   }));
        }

        /// <summary>
        /// Returns the mean of a 100 x 100 block of dblValue: 100 values per row, rows advanced by
        /// the image width. For size 1 the rows start at 700450, 701450 and so on up to 799450.
        /// </summary>
        private void AverageFlatMean(ref double FlatMean, double[] dblValue)
        {
            double SubTotal = 0; // 加算結果
            double[] dmlValue = new double[10000];

            if (FLG_Size1 == true)
            {
                // Same block and offsets as the flat-field table uses, so output and flat
                // statistics are measured in one place.
                for (int loop = 0; loop < 100; loop++)
                {
                    int oldIndex = 700450 + loop * SIZE_HORIZONTAL;//100：size1-image S/N ratio detection area,1000：1 Edge Stratification (PixNum)
                    int newIndex = loop * 100;
                    System.Array.Copy(dblValue, oldIndex, dmlValue, newIndex, 100);
                }
            }
            else
            {
                for (int loop = 0; loop < 100; loop++)
                {
                    int oldIndex = 910600 + loop * SIZE2_HORIZONTAL;//100：size2-image S/N ratio detection area,1300：1 Edge Stratification(PixNum)
                    int newIndex = loop * 100;
                    System.Array.Copy(dblValue, oldIndex, dmlValue, newIndex, 100);
                }
            }

            // FlatMean is the sum over all 10000 copied values divided by 10000.
            for (int i = 0; i <= 10000 - 1; i++)
            {
                SubTotal = SubTotal + dmlValue[i];
            }
            FlatMean = SubTotal / 10000;
        }

        /// <summary>
        /// Thread body started by SearchingSensors with a device index. It clears the shared
        /// SensorInformation fields, reads the sensor information and reports the result through
        /// GetSensorInfo, which SearchingSensors checks after Join.
        /// </summary>
        private void GetSN(object DeviceIndex)
        {
            int index = (int)DeviceIndex;
			// Fields are cleared before the call so an earlier sensor's values are not reused.
			this.SensorInformation.Lot_Serial_No = 0;
            this.SensorInformation.Sensor_Type = 0;
            this.SensorInformation.Firmware_Version = 0;

			// Uses the default IntegParam set in SearchingSensors.
			if (SMS_API.FENRAREL_GetSensorInformation(DeviceHandle_List[index], ref IntegParam, out SensorInformation) == 0){
                GetSensorInfo = true;
            }
            else{
                GetSensorInfo = false;
            }
        }

        /// <summary>
        /// Suspends the selected device for the time in tboxTimeToSuspend and stores that time as
        /// the default suspend time; both results are logged.
        /// </summary>
        private void GoToSuspend()
        {
            // Decimal text; Convert throws on empty or invalid input.
            UInt32 time = Convert.ToUInt32(tboxTimeToSuspend.Text, 10);
            DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];
            UInt32 success = SMS_API.USB_SuspendDevice(DeviceHandle, time);
            WriteLog("USB_SuspendDevice returned 0x" + success.ToString("X8"));
            if (mblnFlatFieldFrame == true)
            {
                FlatFieldWriteLog("USB_SuspendDevice returned 0x" + success.ToString("X8"));
            }
            // Runs whether or not the suspend succeeded.
            UInt32 successSetTime = SMS_API.USB_SetDefaultSystemSuspendTime(DeviceHandle, time);
            WriteLog("USB_SetDefaultSystemSuspendTime returned 0x" + successSetTime.ToString("X8"));
            if (successSetTime == 0)
            {
                tbox1.AppendText("Default Suspend Time Set to Registry." + Environment.NewLine);
            }
        }
        /// <summary>
        /// Resumes the selected device and logs the result, also to the flat-field log during flat
        /// creation.
        /// </summary>
        private void StopSuspend()
        {
            DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];
            UInt32 success = SMS_API.USB_ResumeDevice(DeviceHandle);
            WriteLog("USB_ResumeDevice returned 0x" + success.ToString("X8"));
            if (mblnFlatFieldFrame == true)
            {
                FlatFieldWriteLog("USB_ResumeDevice returned 0x" + success.ToString("X8"));
            }
        }

        /// <summary>
        /// The flag makes later acquisitions resume this device before capturing and suspend it
        /// afterwards.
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
        /// Clearing the flag keeps this device awake between acquisitions.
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
        /// Builds a text block of OS, processor and system details from WMI; every instance of a
        /// class adds its own lines. The closing rule is appended in finally, so it is added even
        /// when a query throws.
        /// </summary>
        private void PcSystemInfo(out string strInfo)
        {
            strInfo = "System Information" + "\r\n" +
                      "===============================================================================" + "\r\n";

            ManagementClass osClass = null;
            ManagementClass processorClass = null;
            ManagementClass computerSystemClass = null;
            try
            {
                OperatingSystem osInfo = System.Environment.OSVersion;

                // Each OS instance adds caption, version with service pack, memory, name and
                // manufacturer.
                osClass = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection list = osClass.GetInstances();
                foreach (ManagementObject instance in list) {
                    //複数のOSを使用している場合
                    strInfo = strInfo + "OS\t\t\t\t = " + instance["Caption"] + "\r\n" +
                              "Version\t\t\t = " + instance["Version"] + instance["CSDVersion"] + "\r\n" +
                              "Memory Size\t\t = " + instance["TotalVisibleMemorySize"] + "\r\n" +
                              "System Name\t\t = " + instance["CSName"] + "\r\n" +
                              "OS Manufacturer\t\t = " + instance["Manufacturer"] + "\r\n";
                    // OSArchitecture is read only for OS major version 6 or later.
                    if (osInfo.Version.Major >= 6)
                    {
                        strInfo = strInfo + "OS Architecture\t\t = " + instance["OSArchitecture"] + "\r\n";
                    }
                }
                list.Dispose();
                osClass.Dispose();

                // Each processor instance adds one line.
                processorClass = new ManagementClass("Win32_Processor");
                list = processorClass.GetInstances();
                foreach (ManagementObject instance in list) {
                    //マルチプロセッサな場合は、プロセッサ数分取得する
                    strInfo = strInfo + "Processor\t\t\t = " + instance["Name"] + "\r\n";
                }
                list.Dispose();
                processorClass.Dispose();

                // Manufacturer and model of the computer.
                computerSystemClass = new ManagementClass("Win32_ComputerSystem");
                list = computerSystemClass.GetInstances();
                foreach (ManagementObject instance in list) {
                    strInfo = strInfo + "System Manufacturer\t = " + instance["Manufacturer"] + "\r\n" +
                                                      "System Model\t\t = " + instance["Model"] + "\r\n";
                }
                list.Dispose();
                computerSystemClass.Dispose();
            }
            finally
            {
                if (computerSystemClass != null) computerSystemClass.Dispose();
                if (processorClass != null) processorClass.Dispose();
                if (osClass != null) osClass.Dispose();
                strInfo = strInfo + "===============================================================================";
            }
        }

        /// <summary>
        /// For a capture that was not stopped, prints and logs the mean of the raw sample block
        /// and, except in HDR combo modes 2 and 7, the dose.
        /// </summary>
        private void OutputRangeAndDoseCurrent(int PixelNum){
            if (FLG_ForceTrig != true){
                // Sized for the larger geometry; only the first PixelNum entries are filled.
                double[] dblValues = new double[SIZE2_IMAGE];
                for (int i = 0; i < PixelNum; i++){
                    dblValues[i] = pixels16_2[i];
                }
                //平均値を取得
                double FlatMean = 0; // 平均値
                // Mean of the same 100 x 100 block used for flat-field statistics.
                AverageFlatMean(ref FlatMean, dblValues) ;    

                tbox1.Text = tbox1.Text + "Average output : " + FlatMean.ToString("0") + " [LSB]" + Environment.NewLine;
		        WriteLog("Average output : " + FlatMean.ToString("0") + " [LSB]");
                if (mblnFlatFieldFrame == true)
                {
                    FlatFieldWriteLog("Average output : " + FlatMean.ToString("0") + " [LSB]");
                }

                // Combo modes 2 and 7 print no dose.
                if (cboxMode.SelectedIndex != 2 && cboxMode.SelectedIndex != 7)
                {
                    Double Dose;

                    // Correction modes divide the mean directly, e.g. 13,600 / 13.6 = 1000 uGy.
                    if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                    {
                        Dose = FlatMean / (double)(dCoeff);
                    }
                    else
                    {
                        // Other modes subtract 5000 first and clamp at 0, e.g. (18,600 - 5000) /
                        // 13.6 = 1000 uGy.
                        FlatMean = FlatMean - 5000;
                        if (FlatMean < 0)
                        {
                            FlatMean = 0;
                        }
                        Dose = FlatMean / (double)(dCoeff);
                    }

                    tbox1.Text = tbox1.Text + "Total X-ray dose : " + Dose.ToString("0") + " [uGy]" + Environment.NewLine;
			        WriteLog("Total X-ray dose : " + Dose.ToString("0") + " [uGy]");
                    if (mblnFlatFieldFrame == true)
                    {
                        FlatFieldWriteLog("Total X-ray dose : " + Dose.ToString("0") + " [uGy]");
                    }
                }
            }
        }

        /// <summary>
        /// フラットフィールド(Flat Field)一式作成
        /// </summary>
        private void CreateFlatFieldFrame()
        {
            // Starts creation of a flat-field frame for the selected sensor. An existing
            // "SN<serial>.tif" can be overwritten, backed up first or kept by cancelling; then the
            // per-sensor log is restarted and the worker runs in continuous mode until
            // NumberOfAverage frames are collected.
            string strDirDevice = "";
            string strSnFile = "";
            string strSn = "";
            // The out strings are filled even when the file does not exist.
            if (CheckCorrectionFile(ref strDirDevice, ref strSnFile, ref strSn) == true)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show("The flat field frame " + "\"SN" + strSn + ".tif\" already exists in the folder " + "\"" + strDirDevice + "\"." + "\r\n" + "If you overwrite the existing frame, click \"yes\".\r\n"
                                                                         + "If you retain the existing frame and create a new one, click \"No\"." + "\r\n" + "If you cancel this procedure, click \"cancel\".",
                                                  "Flat field frame (overwrite or create a new one)", MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Information, MessageBoxResult.Cancel);
                // "No" moves the existing set to a backup folder before new files are written;
                // "Yes" lets the new files overwrite.
                if (result == MessageBoxResult.No)
                {
                    BackupFlatFieldFrame(strSn);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            try
            {
                string strInfo = "";
                // System details start the new per-sensor log.
                PcSystemInfo(out strInfo);
                DateTime time = System.DateTime.Now;
                // false replaces any previous log for this sensor with the date line.
                FlatFieldWriteLog(time.ToString("yyyy/MM/dd"), false);
                FlatFieldWriteLog(strInfo);
                WriteLog("**********************************************************************************");
                FlatFieldWriteLog("**********************************************************************************");

                if (tbox1.Text.Length > 0) { tbox1.AppendText(Environment.NewLine); }
                tbox1.ScrollToEnd();

                // Nothing starts while the worker is busy, though the log has already been
                // restarted.
                if (Worker.IsBusy != true)
                {
                    DeviceHandle = DeviceHandle_List[cboxSensor.SelectedIndex];

                    // Prefills the whole table; the first flat frame overwrites the first PixelNum
                    // entries.
                    for (int i = 0; i < SIZE2_IMAGE; i++)
                    {
                        Average[i] = 65535;
                    }

                    // Saved so a stopped run can restore them in GetImage.
                    mblnOneTime = (bool)rbtnOneTime.IsChecked;
                    mblnConCapt = (bool)rbtnContinuousNoSave.IsChecked;
                    mblnConSave = (bool)rbtnContinuousSave.IsChecked;
                    // Continuous without saving keeps the worker looping without writing files,
                    // until one-time is selected after the last frame.
                    rbtnContinuousNoSave.IsChecked = true;
                    mblnFlatFieldFrame = true;

                    // The worker uses these to collect, count and finish flat frames.
                    GettingFlat = true;
                    FLG_ForceTrig = false;
                    NumberOfFlatField = 1;
                    // Locks settings and action buttons and enables Stop.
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
        /// Moves an existing flat-field set (frame files, SN .tif and .cal, and the per-sensor log)
        /// into a time-stamped backup folder. Files that do not exist are skipped.
        /// </summary>
        private void BackupFlatFieldFrame(string strSerial)
        {
            DateTime time = System.DateTime.Now;
            string dirDevice = CreateDeviceDirectoryName();
            // Path is Backup\SN<serial>\<ddMMyy>_<hhmm>\ under the device folder, with a 12-hour
            // clock, e.g. "Backup\SN1200AB\010124_0315\".
            string dirBackup = dirDevice + @"Backup\" + "SN" + strSerial + @"\" + time.ToString("ddMMyy") + "_" + time.ToString("hhmm") + @"\";
            string[] arrFile = {strSerial + "_frame1_forCal.tif",
                                strSerial + "_frame2_forCal.tif",
                                strSerial + "_frame3_forCal.tif",
                                strSerial + "_frame4_forCal.tif",
                                strSerial + "_frame5_forCal.tif",
                                strSerial + "_frame6_forCal.tif",
                                strSerial + "_frame7_forCal.tif",
                                strSerial + "_frame8_forCal.tif",
                                strSerial + "_frame9_forCal.tif",
                                strSerial + "_frame10_forCal.tif",
                                "SN" + strSerial + ".tif",
                                "SN" + strSerial + ".cal",
                                strSerial + "_Log.txt"
                               };
            if (System.IO.Directory.Exists(dirBackup) == false)
            {
                System.IO.Directory.CreateDirectory(dirBackup);
            }
            // Each existing file is moved, not copied, so the device folder no longer holds it.
            for (int loop = 0; loop < arrFile.Length; loop++)
            {
                string strSource = dirDevice + arrFile[loop];
                Console.WriteLine(strSource);
                if (System.IO.File.Exists(strSource) == true)
                {
                    string strTarget = dirBackup + arrFile[loop];
                    Console.WriteLine(strTarget);
                    System.IO.File.Move(strSource, strTarget);
                }
            }
        }

        /// <summary>
        /// Loads "SN&lt;serial&gt;.tif" for the selected sensor into Flat and marks correction
        /// ready. In combo mode 5 or 6 with a matching serial and a mode-5/6 run it also computes
        /// FlatCorrection16 and enables flat-field save. Failures while reading show a message.
        /// </summary>
        private void ReadFlatFieldFrame()
        {
            string strDirDevice = "";
            string strSnFile = "";
            string strSn = "";
            // Without the file a message explains where to place it and nothing is loaded.
            if (CheckCorrectionFile(ref strDirDevice, ref strSnFile, ref strSn) == false)
            {
                System.Windows.MessageBox.Show("The flat field frame " + "\"SN" + strSn + ".tif\" do not exist in the folder " + "\"" + strDirDevice + "\"." + "\r\n" + "If you have " + "\"SN" + strSn + ".tif\" in another folder, copy the frame to the folder shown above." + "\r\n" + "If you do not have " + "\"SN" + strSn + ".tif\", create the frame by clicking " + "\"Get Flat Field Frame\"" + " button in this application.", 
                                              "Flat field frame (cannot find a flat field frame)", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Stride follows the current geometry, so the table must match the selected
                // sensor's size.
                int iStride = SIZE_HORIZONTAL * 2;  //SIZE1(IMG H) 1000x2
                if (!FLG_Size1)
                {
                    iStride = SIZE2_HORIZONTAL * 2; //SIZE2(IMG H) 1300x2
                }
                using (FileStream stream = new FileStream(strSnFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    TiffBitmapDecoder dec = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    // The first TIFF frame is copied into Flat as 16-bit values.
                    dec.Frames[0].CopyPixels(Flat, iStride, 0);
                }
                // Serial is the file name after "\SN" and before the last dot, e.g.
                // "...\SN1200AB.tif" gives "1200AB".
                int index_start = strSnFile.LastIndexOf(@"\");
                int index_old = strSnFile.LastIndexOf(".");
                SNofFlatField = strSnFile.Substring(index_start + 3, index_old - (index_start + 3));

                System.Windows.MessageBox.Show("The flat field frame " + "\"SN" + strSn + ".tif\" was loaded successfully.",
                                              "Flat field frame(finished loading a flat field frame)", MessageBoxButton.OK, MessageBoxImage.Information);
                lblSNforFlatField.Content = "Available for SN:" + SNofFlatField;
                // From here on every decoded frame also gets a corrected copy.
                FlatFieldCorrectionIsReady = true;

                if (cboxMode.SelectedIndex == 5 || cboxMode.SelectedIndex == 6)
                {
                    // Compared ignoring case with the serial of the last image.
                    int i = String.Compare(SNofFlatField, this.SNofOperated, true);
                    if (mblnSend == true && i == 0)
                    {
                        int pixNum = SIZE_IMAGE;
                        if (!FLG_Size1)
                        {
                            pixNum = SIZE2_IMAGE;
                        }
                        for (int loop = 0; loop < pixNum; loop++)
                        {
                            // Correction of the last image: raw * Flat / 1000 with bit 15 set.
                            FlatCorrection16[loop] = (ushort)(MSB_16BIT | (ushort)(pixels16_2[loop] * Flat[loop] / 1000d));
                        }
                        btnSaveImageFlatField.IsEnabled = true;
                    }
                    else
                    {
                        btnSaveImageFlatField.IsEnabled = false;
                    }
                }
                else
                {
                    btnSaveImageFlatField.IsEnabled = false;
                }
            }
            catch
            {
                // Any exception while reading or applying shows this message.
                System.Windows.MessageBox.Show("Failed in the acquisition of flat field frame.");
            }
        }

        /// <summary>
        /// Derives the serial from the selected combo item, builds "SN&lt;serial&gt;.tif" in the
        /// device folder, and returns true only when that file exists. The three strings are
        /// returned for messages either way.
        /// </summary>
        private bool CheckCorrectionFile(ref string strDirDevice, ref string strSnFile, ref string strSn)
        {
            // Text after the last colon, e.g. "S/N:1200AB" gives "1200AB".
            strSn = cboxSensor.Items[cboxSensor.SelectedIndex].ToString();
            int cnt = strSn.LastIndexOf(":");
            strSn = strSn.Substring(cnt + 1);
            strDirDevice = CreateDeviceDirectoryName();
            // Same file name that the flat-field creation writes.
            strSnFile = strDirDevice + "SN" + strSn + ".tif";

            // CreateDeviceDirectoryName has just created the folder, so only the file check
            // decides.
            if (System.IO.Directory.Exists(strDirDevice) == true)
            {
                if (System.IO.File.Exists(strSnFile) == true)
                {
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// FitToView
        /// </summary>
        private void FitToView()
        {
            // Same as miFit_Click; used by UpdateDisplayedImage to re-apply fit mode after a
            // redraw.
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
        /// Display100image
        /// </summary>
        private void Display100image()
        {
            // Same as mi100_Click; used by UpdateDisplayedImage to re-apply full size after a
            // redraw.
            if (image1.Source != null)
            {
                scrollViewer1.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollViewer1.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (FLG_Size1)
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
        /*
         * Called from the constrast window when the Low contrast slider changes
         */
        public void SetLowContrast(ushort usLowContrast, ushort usHighContrast)
        {
            // Called by the contrast window; both setters restretch pixels16 with the two levels
            // and redraw.
            UpdateImageContrast(pixels16, false, usLowContrast, usHighContrast);
            UpdateDisplayedImage(pixels16_auto);
        }

        /*
         * Called from the constrast window when the High contrast slider changes
         */
        public void SetHighContrast(ushort usLowContrast, ushort usHighContrast)
        {
            // Identical to SetLowContrast.
            UpdateImageContrast(pixels16, false, usLowContrast, usHighContrast);
            UpdateDisplayedImage(pixels16_auto);
        }
        /*
         * Update Image Contrast
         */
        private void UpdateImageContrast(ushort[] PixelData, bool Auto, ushort LowLevel, ushort HighLevel)
        {
            // Fills pixels16_auto by stretching PixelData between a low and a high level to 0 to
            // 65535. In auto mode the levels come from the data's own range and are stored for the
            // contrast window; otherwise the given levels get the bit-15 offset added to match
            // pixels16.
            uint PixelNum = 0;
            if (FLG_Size1)
            {
                PixelNum = SIZE_IMAGE;
            }
            else
            {
                PixelNum = SIZE2_IMAGE;
            }
            double maxVal = 0;
            double minVal = MAX_RANGE;

            // Auto mode scans the first PixelNum values for their minimum and maximum.
            if (Auto)
            {
                //最大値抽出
                for (int i = 0; i < PixelNum; i++)
                {
                    if (PixelData[i] > maxVal)
                    {
                        maxVal = PixelData[i];
                    }
                    if (PixelData[i] < minVal)
                    {
                        minVal = PixelData[i];
                    }
                }

                // Stored levels drop the bit-15 offset, e.g. a range 0x8100 to 0x9100 gives 256 to
                // 4352.
                musHighContrast = (ushort)(maxVal - MSB_16BIT);
                musLowContrast = (ushort)(minVal - MSB_16BIT);

                // When the minimum is below 32767 the data has no bit-15 offset, so the levels are
                // stored as they are.
                if (minVal < 32767)
                {
                    musHighContrast = (ushort)(maxVal);
                    musLowContrast = (ushort)(minVal);
                }
            }
            else
            {
                // Manual levels, e.g. 1000 to 5000, become 33768 to 37768.
                maxVal = HighLevel + MSB_16BIT;
                minVal = LowLevel + MSB_16BIT;
            }

            //値を乗ずる / Multiply values
            Double dblValue = MAX_RANGE / (maxVal - minVal);
            // A range below 1, including zero, uses 65535 as the factor instead of the quotient.
            if (maxVal - minVal < 1)
            {
                dblValue = MAX_RANGE;
            }
            // Example with levels 1000 to 5000: factor 65535 / 4000 ≈ 16.38, so a pixel at 0x8000
            // + 3000 maps to about 32767.
            for (int i = 0; i < PixelNum; i++)
            {
                // A pixel below the low level or above the high level is clamped to 0 or 65535.
                pixels16_auto[i] = (ushort)Math.Min(Math.Max((PixelData[i] - minVal) * dblValue, 0), MAX_RANGE);
            }
        }
        /// <summary>
        /// Updates the image display
        /// </summary>
        private void UpdateDisplayedImage(ushort[] DisplayedImage)
        {
            // Redraws the given array as a rotated 16-bit frame and re-applies the zoom mode; does
            // nothing before the first image.
            if (dataOK == true)
            {
                int stride = 0;
                int width = 0;
                int height = 0;
                if (FLG_Size1)
                {
                    width = SIZE_HORIZONTAL;
                    height = SIZE_VERTICAL;
                    stride = SIZE_HORIZONTAL * 2;
                    image1.Height = 400;
                    image1.Width = 602;
                }
                else
                {
                    width = SIZE2_HORIZONTAL;
                    height = SIZE2_VERTICAL;
                    stride = SIZE2_HORIZONTAL * 2;
                    image1.Height = 400;
                    image1.Width = 524;
                }

                // Gray16 frame with two bytes per pixel per row.
                BitmapSource frame = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null, DisplayedImage, stride);

                image1.Source = RotateImage(frame, 270);
                // DisplayRange keeps fit or 100 % across redraws.
                if (DisplayRange == 0) { FitToView(); }
                else if (DisplayRange == 1) { Display100image(); }
            }
        }
        /// <summary>
        /// ピクセルのヒストグラムを更新
        /// </summary>
        private void updatePixelHistogram(UInt16[] pixels14bit)
        {
            // Plots a histogram of pixel values on the contrast window's plotter3. Each value is
            // used directly as a bin index, so values must be below 16384, and window must already
            // be assigned.
            uint PixelNum = SIZE_IMAGE;
            // One bin per value from 0 to 16383.
            uint[] Counter = new uint[SENSOR_MAX];
            int[] x_axis = new int[SENSOR_MAX];
            if (!FLG_Size1)
            {
                PixelNum = SIZE2_IMAGE;
            }
            // x_axis takes indices 0 to 16383 during the same pass, since PixelNum is larger than
            // SENSOR_MAX.
            for (int i = 0; i < PixelNum; i++)
            {
                Counter[pixels14bit[i]]++;
                if (i < SENSOR_MAX)
                {
                    x_axis[i] = i;
                }
            }

            double max = 0; 
            double min = SENSOR_MAX;

            for (int i = 0; i < PixelNum; i++)
            {
                if (pixels14bit[i] > max)
                { 
                    max = pixels14bit[i]; 
                }
                if (pixels14bit[i] < min) 
                { 
                    min = pixels14bit[i]; 
                }
            }

            // Tallest bin sets the y scale.
            uint max_count = 0;
            for (int i = 0; i < SENSOR_MAX; i++)
            {
                if (Counter[i] > max_count)
                {
                    max_count = Counter[i];
                }
            }

            // Pairs the bin indices with their counts for the line graph.
            EnumerableDataSource<int> graphData_x = new EnumerableDataSource<int>(x_axis);
            graphData_x.SetXMapping(x => x);
            EnumerableDataSource<uint> graphData_y = new EnumerableDataSource<uint>(Counter);
            graphData_y.SetYMapping(y => y);
            CompositeDataSource graphData = new CompositeDataSource(graphData_x, graphData_y);

            //現在のグラフのクリア
            window.plotter3.Children.Remove(ImageFrequency);
            //グラフのプロット
            ImageFrequency = window.plotter3.AddLineGraph(graphData, Colors.Green, 3, "image histogram");

            // X margin is -327.68, 2 % of 16384; y starts at -10 % of the tallest bin.
            double Tail_X = -327.68;
            double Tail_Y = max_count * -0.1;
            // Width 16384 + 5 * 327.68 = 18022.4 and height 1.2 * max_count, so x runs from
            // -327.68 to 17694.72.
            double SENSOR_MAX_x = (SENSOR_MAX - Tail_X * 5);
            double max_count_y = max_count - Tail_Y * 2;
            window.plotter3.Visible = new Rect(0 + Tail_X, Tail_Y, SENSOR_MAX_x, max_count_y);
            window.plotter3.LegendVisible = false;
        }
    }
}
