/*
 * Runs as a tray application that keeps one virtual serial port for each paired Bluetooth LE
 * device, with a KTBLEVSPService bridging the device and its port. On load, InitApp restores the
 * saved device and port pairs from AppData and opens their bridges. It then sets up the tray icon
 * and a trace log that switches files each day. It runs GetAndProcessList once on a worker task
 * and starts a 3-second timer that runs it again. Each pass matches paired devices to the list by
 * name, creates ports for new or lost ones, removes unpaired devices and unmatched ports, saves
 * the list when it changed, and updates the tray icon and info text. Closing the window only hides
 * it; the tray Exit item is the path here that disposes everything and shuts down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace VallaDex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Variables
        /// <summary>
        /// Shown in the window title and written to the startup log.
        /// </summary>
        private static string VERSION = "2.0.0";

        private const bool _DEBUG = false;
        private const int WM_TIMECHANGE = 0x001E;
        /// <summary>
        /// Milliseconds between list passes, and also the longest extra time RemoveComPort polls
        /// for a removed port to leave the port list.
        /// </summary>
        private const int TICK_DURATION = 3000;

        private Timer _mTick = null;
        /// <summary>
        /// Set before each GetAndProcessList pass and cleared at its end, both on the early null
        /// return and after the catch. Tick_Elapsed skips a tick while it is set.
        /// </summary>
        private bool _listProcessProgress = false;
        /// <summary>
        /// One entry per known device: its name, its port, a Paired mark for the current pass, and
        /// its bridge service, which is null when the device handle could not be opened.
        /// </summary>
        private List<KDCBLEDeviceInfo> _kdcBLEDeviceInfoList = null;
        /// <summary>
        /// Holds the saved device and port pairs. It is loaded in InitApp and rewritten by
        /// GetAndProcessList only when a pass changed the device list.
        /// </summary>
        private static AppData _appData = null;

        private string _logDirectory = string.Empty;
        /// <summary>
        /// Name of the trace listener that writes the current log file, kept so that listener can
        /// be found and removed on the next date change.
        /// </summary>
        private string _logListener = string.Empty;
        private string _currentDate = string.Empty;
        /// <summary>
        /// Date of the open log file. It starts empty, so the first SetEventLogFileName call always
        /// opens a file.
        /// </summary>
        private string _prevDate = string.Empty;
        private Timer _logTimer = null;
        public static bool CREATING_COM_PORT = false;
        /// <summary>
        /// Serializes the log writes made by KtBLEVSPService_sendMessageHandler.
        /// </summary>
        private static object _logLock = new object();

        private NotifyIcon _trayIcon = null;
        /// <summary>
        /// True while the tray shows the connected icon, so the icon file is swapped only when the
        /// state flips.
        /// </summary>
        private bool _trayIconStatus = false;
        /// <summary>
        /// Lets only one info dialog be open at a time; it is cleared when the dialog's ShowDialog
        /// call returns.
        /// </summary>
        private bool _trayIconInfoStatus = false;
        /// <summary>
        /// Rebuilt by each pass with one "name - port" line per device, and passed to the info
        /// dialog.
        /// </summary>
        private string _trayIconInfo = string.Empty;

        #endregion

        #region Init & Dispose
        public MainWindow()
        {
            // InitApp runs from Loaded rather than here because it writes to the window's text
            // fields and hides the window.
            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;

            InitializeComponent();
        }

        ~MainWindow()
        {
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitApp();      
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Cancelling the close keeps the process alive in the tray. A double click on the
                // icon shows the window again.
                e.Cancel = true;

                this.Hide();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops the log timer, closes each device's bridge and empties the list, stops the tick
        /// timer and removes the tray icon, in that order. Exceptions are swallowed, so
        /// Exit_Clicked still reaches Shutdown. The virtual ports and the saved settings are not
        /// touched.
        /// </summary>
        private void DisposeApp()
        {
            try
            {
                if (_logTimer != null)
                {
                    _logTimer.Stop();
                    _logTimer.Dispose();
                    _logTimer = null;
                }

                if (_kdcBLEDeviceInfoList != null && _kdcBLEDeviceInfoList.Count > 0)
                {
                    // i stays at 0, so each pass handles and removes the first entry until the
                    // list is empty.
                    for (int i = 0; i < _kdcBLEDeviceInfoList.Count; )
                    {
                        if (_kdcBLEDeviceInfoList[i].ktBLEVSPService != null)
                        {
                            _kdcBLEDeviceInfoList[i].ktBLEVSPService.CloseBLE();
                            _kdcBLEDeviceInfoList[i].ktBLEVSPService = null;
                        }                        
                        _kdcBLEDeviceInfoList[i].ComPort = string.Empty;
                        _kdcBLEDeviceInfoList[i].DeviceName = string.Empty;
                        _kdcBLEDeviceInfoList.RemoveAt(i);
                    }
                }

                // Unhooks and disposes the tick timer, so no further pass is scheduled.
                Stop_Tick();

                DisposeTrayIcon();

                Logger.Info("VallaDex Stopped!\n\n\n");
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region Log
        /// <summary>
        /// Forwards a message with a type code to Logger: 0 is logged as info and 1 as error, and
        /// any other code is dropped. Writes are made under _logLock, and any exception is
        /// swallowed.
        /// </summary>
        void KtBLEVSPService_sendMessageHandler(string msg, int type)
        {
            try
            {
                lock (_logLock)
                {
                    if (type == 0)
                    {
                        Logger.Info(msg);
                    }
                    else if (type == 1)
                    {
                        Logger.Error(msg);
                    }
                }
            }
            catch
            {
            }            
        }

        /// <summary>
        /// Registered in InitApp together with the WinForms exception mode; it only writes an error
        /// log line.
        /// </summary>
        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger.Error("Application_ThreadException: " + e.ToString());
        }

        /// <summary>
        /// Registered in InitApp for exceptions no handler caught on any thread; it only writes an
        /// error log line.
        /// </summary>
        private void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error("currentDomain_UnhandledException: " + e.ToString());
        }

        /// <summary>
        /// Needs _logDirectory and _logListener to be set first. It opens today's file and then
        /// arms the timer for the next midnight.
        /// </summary>
        private void InitializeLog()
        {
            SetEventLogFileName();

            StartEventLogTimer();
        }

        /// <summary>
        /// Switches the trace file only when the date changes. The old listener is closed and
        /// removed by name before the new one is added, so only one file is open at a time.
        /// </summary>
        private void SetEventLogFileName()
        {
            try
            {
                // Only the day is compared, so calls within the same day leave the open file
                // alone.
                _currentDate = DateTime.Now.ToString("yyyyMMdd");
                if (!_currentDate.Equals(_prevDate))
                {
                    // The file name is "VallaDex" plus the date in yyyyMMdd form, with ".log"
                    // appended, inside the log directory.
                    string fileName = _logDirectory + "VallaDex" + _currentDate + ".log";

                    System.IO.Directory.CreateDirectory(_logDirectory);
                    // On the first call the name is the base name set in InitApp, which no
                    // listener carries yet, so nothing is closed there.
                    if (Trace.Listeners[_logListener] != null)
                    {
                        Trace.Listeners[_logListener].Close();
                    }
                    Trace.Listeners.Remove(_logListener);
                    _logListener = "VallaDexListener" + _currentDate;
                    Trace.Listeners.Add(new TextWriterTraceListener(fileName, _logListener));

                    _prevDate = _currentDate;
                }
            }
            catch (Exception exc)
            {
                Logger.Error("SetEventLogFileName: " + exc.Message);
            }
        }

        /// <summary>
        /// Replaces any existing log timer with one whose first interval is the time left until
        /// midnight. At 18:00, for example, that is 6 h, or 21,600,000 ms.
        /// </summary>
        private void StartEventLogTimer()
        {
            try
            {
                if (_logTimer != null)
                {
                    _logTimer.Stop();
                    _logTimer.Dispose();
                    _logTimer = null;
                }
                //(Milliseconds)
                _logTimer = new Timer(GetMillisecondsUntilMidnight());
                _logTimer.Elapsed += NextDay;
                _logTimer.Start();
            }
            catch (Exception exc)
            {
                Logger.Error("StartEventLogTimer: " + exc.Message);
            }
        }


        /// <summary>
        /// Fires on a timer thread just after midnight. The timer repeats its interval, so the
        /// interval is reset to the next midnight, about 86,400,000 ms, before the file is
        /// switched.
        /// </summary>
        private void NextDay(object sender, ElapsedEventArgs e)
        {
            _logTimer.Interval = GetMillisecondsUntilMidnight();

            SetEventLogFileName();
        }

        private double GetMillisecondsUntilMidnight()
        {
            // Tomorrow at 00:00 minus now; this is always positive and at most one day.
            return (DateTime.Today.AddDays(1) - DateTime.Now).TotalMilliseconds;
        }
        #endregion
        /// <summary>
        /// Startup sequence: set up exception logging, restore saved devices, show the tray icon,
        /// hide the window, start logging, then launch the first list pass.
        /// </summary>
        private void InitApp()
        {
            try
            {
                this.Title = "VallaDex v" + VERSION;

                _txtComp.Text = "ELNOTRA"; _txtInfo.Text = "1 Example Way\nSuite 100\nSpringfield, ST 00000\nUSA";

                // Sends exceptions on WinForms UI threads to Application_ThreadException.
                System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                System.Windows.Forms.Application.ThreadException += Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;

                _kdcBLEDeviceInfoList = new List<KDCBLEDeviceInfo>();

                _appData = new AppData();
                _appData.Load();
                // Each saved pair becomes an entry marked as paired, with a bridge opened on its
                // saved port.
                if (_appData.kdcBLESettingsList != null && _appData.kdcBLESettingsList.Count > 0)
                {
                    for (int i = 0; i < _appData.kdcBLESettingsList.Count; i++)
                    {
                        _kdcBLEDeviceInfoList.Add(new KDCBLEDeviceInfo()
                        {
                            DeviceName = _appData.kdcBLESettingsList[i].DeviceName,
                            ComPort = _appData.kdcBLESettingsList[i].ComPort,
                            Paired = true,
                            ktBLEVSPService = new KTBLEVSPService(_appData.kdcBLESettingsList[i].ComPort, _appData.kdcBLESettingsList[i].DeviceName)
                        });
                        // When the device handle cannot be obtained, the bridge is closed and
                        // dropped, and the device behind the saved port is removed. The entry
                        // stays in the list with an empty port, so the next pass creates a new
                        // port for it. RemoveDevice reads the port from the settings because the
                        // entry's own port was just cleared.
                        if (_kdcBLEDeviceInfoList[i].ktBLEVSPService.GetDeviceHandle() == false)
                        {
                            _kdcBLEDeviceInfoList[i].ktBLEVSPService.CloseBLE();
                            _kdcBLEDeviceInfoList[i].ktBLEVSPService = null;
                            _kdcBLEDeviceInfoList[i].ComPort = string.Empty;
                            RemoveDevice(_appData.kdcBLESettingsList[i].ComPort);
                        }
                    }
                }

                // The tray icon is created before Hide so the hidden app can still be reached.
                ConfigTrayIcon();
                Hide();

                // Log files go into a Log folder under the current working directory.
                _logDirectory = System.IO.Directory.GetCurrentDirectory() + "\\Log\\";
                _logListener = "VallaDexListener";
                InitializeLog();

                Logger.Info("**************************************************");
                Logger.Info("VallaDex Started!");
                Logger.Info("VallaDex v" + VERSION);
                Logger.Info("**************************************************");

                // The flag is set before the pass so a tick cannot start a second one.
                // GetAndProcessList is async void and returns at its first await, so Start_Tick
                // can run before the first pass finishes; the flag still covers that case.
                Task.Run(() =>
                {
                    _listProcessProgress = true;
                    GetAndProcessList();

                    Start_Tick();
                });
            }
            catch (Exception)
            {
            }
        }
        #region Tray Icon
        /// <summary>
        /// The icon file is loaded by a relative name from the working directory. The tray starts
        /// with the disconnected icon, matching _trayIconStatus being false.
        /// </summary>
        private void ConfigTrayIcon()
        {
            try
            {
                _trayIcon = new NotifyIcon();
                _trayIcon.Icon = new System.Drawing.Icon("DeviceDisconnect.ico");
                _trayIcon.Text = "VallaDex";
                _trayIcon.Visible = true;

                _trayIcon.ContextMenu = new ContextMenu();
                _trayIcon.ContextMenu.MenuItems.Add("Info", Info_Clicked);                
                _trayIcon.ContextMenu.MenuItems.Add("Exit", Exit_Clicked);
                this._trayIcon.DoubleClick += new EventHandler(ni_DoubleClick);
            }
            catch (Exception exc)
            {
                Logger.Error("ConfigTrayIcon: " + exc.Message);
            }
        }

        /// <summary>
        /// Disposes the current icon before loading the new one from a file in the working
        /// directory; a failure is only logged.
        /// </summary>
        private void ChangeTrayIcon(string fileName)
        {
            try
            {
                if (_trayIcon.Icon != null)
                {
                    _trayIcon.Icon.Dispose();
                    _trayIcon.Icon = null;
                }
                _trayIcon.Icon = new System.Drawing.Icon(fileName);
            }
            catch (Exception exc)
            {
                Logger.Error("ChangeTrayIcon: " + exc.Message);
            }
        }

        /// <summary>
        /// Returns at once if a dialog is already open. Otherwise the dialog is created through the
        /// Dispatcher because the task runs off the UI thread, and the guard flag is cleared after
        /// ShowDialog returns.
        /// </summary>
        private void Info_Clicked(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("Info_Clicked");
                if (_trayIconInfoStatus == true)
                {
                    return;
                }
                _trayIconInfoStatus = true;
                Task.Factory.StartNew(() =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {                        
                        InfoWindow infoWindow = new InfoWindow();
                        infoWindow.ShowDialog(null, _trayIconInfo);

                        _trayIconInfoStatus = false;
                    }));
                });
            }
            catch (Exception exc)
            {
                Logger.Error("Info_Clicked: " + exc.Message);                
            }

        }

        /// <summary>
        /// Cleans up through DisposeApp and then shuts down the WPF application.
        /// </summary>
        private void Exit_Clicked(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("Exit_Clicked");

                DisposeApp();

                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception exc)
            {
                Logger.Error("Exit_Clicked: " + exc.Message);
            }
        }

        /// <summary>
        /// Restores a minimized window to normal, then shows the hidden window and brings it to the
        /// front.
        /// </summary>
        void ni_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                    
                }
                
                Show();
                Activate();

            }
            catch (Exception exc)
            {
                Logger.Error("ni_DoubleClick: " + exc.Message);
            }
        }

        /// <summary>
        /// Each part is disposed in its own try block, so one failure does not skip the rest.
        /// Unsubscribing with a new delegate works because delegates compare by target and method.
        /// </summary>
        private void DisposeTrayIcon()
        {
            if (_trayIcon != null)
            {
                try
                {
                    if (_trayIcon.ContextMenu != null)
                    {
                        _trayIcon.ContextMenu.MenuItems.Clear();
                        _trayIcon.ContextMenu.Dispose();
                        _trayIcon.ContextMenu = null;
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error("trayIcon.ContextMenu.Dispose: " + exc.Message);
                }

                try
                {
                    if (_trayIcon.Icon != null)
                    {
                        _trayIcon.Icon.Dispose();
                        _trayIcon.Icon = null;
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error("trayIcon.Icon.Dispose: " + exc.Message);
                }

                try
                {
                    _trayIcon.Visible = false;
                    _trayIcon.DoubleClick -= new EventHandler(ni_DoubleClick);
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                catch (Exception exc)
                {
                    Logger.Error("trayIcon.Dispose: " + exc.Message);
                }
            }
        }
        #endregion

        #region Tick
        /// <summary>
        /// The timer repeats every TICK_DURATION ms and raises Elapsed on a thread-pool thread.
        /// </summary>
        private void Start_Tick()
        {
            try
            {
                _mTick = new Timer();
                _mTick.Interval = TICK_DURATION;
                _mTick.Elapsed += Tick_Elapsed;
                _mTick.Start();
            }
            catch (Exception exc)
            {
                Logger.Error("Start_Tick: " + exc.Message);
            }
        }

        private void Stop_Tick()
        {
            try
            {
                if (_mTick != null)
                {
                    _mTick.Stop();
                    _mTick.Elapsed -= Tick_Elapsed;
                    _mTick.Dispose();
                    _mTick = null;
                }
            }
            catch (Exception exc)
            {
                Logger.Error("Stop_Tick: " + exc.Message);
            }
        }

        /// <summary>
        /// Skips this tick while a pass is running; otherwise it starts a pass on a task and
        /// returns.
        /// </summary>
        private void Tick_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_listProcessProgress == true)
                {
                    return;
                }
                Task.Factory.StartNew(() =>
                {
                    _listProcessProgress = true;
                    GetAndProcessList();
                });
            }
            catch (Exception exc)
            {
                Logger.Error("Tick_Elapsed: " + exc.Message);
            }
        }
        #endregion

        #region Main Process
        /// <summary>
        /// Takes a snapshot of the port list, creates a virtual port, and polls until the list
        /// grows, then works out the new port's name. comPort stays empty if no new name is found
        /// or an exception occurs.
        /// </summary>
        private void CreateComPort(out string comPort)
        {
            comPort = string.Empty;

            try
            {
                string[] beforePorts = null;
                string[] currPorts = null;
                int beforeLen = 0;
                int currLen = 0;
                int loopCntr = 0;

                beforePorts = VirtualPort.GetPorts();
                beforeLen = (beforePorts == null) ? 0 : beforePorts.Length;
                VirtualPort vp = new VirtualPort();
                vp.Create(string.Empty);

                // currLen starts at 0, so the list is read at least once. The loop polls once a
                // second and gives up after 7 tries, which is about 7 s.
                while (currLen <= beforeLen)
                {
                    currPorts = VirtualPort.GetPorts();
                    currLen = (currPorts == null) ? 0 : currPorts.Length;
                    System.Threading.Thread.Sleep(1000);
                    loopCntr += 1000;
                    if (loopCntr >= 7000)
                    {
                        break;
                    }
                }

                // When no ports existed before, the first listed port is taken as the new one.
                if (beforeLen < 1)
                {
                    if (currPorts != null && currPorts.Length > 0)
                    {
                        comPort = currPorts[0];
                        Logger.Info(comPort + " created");
                    }
                }
                else
                {
                    // Otherwise the numbers after "COM" are parsed, and both lists are sorted. The
                    // first index where they differ holds the new number. For example, [3,5]
                    // before and [3,4,5] after differ at index 1, which gives COM4. With [3,5]
                    // before and [3,5,7] after, the loop runs to 2 and gives COM7.
                    if (currLen > 0)
                    {
                        int loop = 0;
                        int[] portsInt = new int[beforeLen];
                        int[] currPortsInt = new int[currLen];
                        for (int i = 0; i < beforeLen; i++)
                        {
                            // Drops the first three characters, so "COM12" gives 12. A name that
                            // does not parse throws, and the catch leaves comPort empty.
                            portsInt[i] = Convert.ToInt32(beforePorts[i].Substring(3));
                        }
                        Array.Sort(portsInt);
                        for (int i = 0; i < currLen; i++)
                        {
                            currPortsInt[i] = Convert.ToInt32(currPorts[i].Substring(3));
                        }
                        Array.Sort(currPortsInt);

                        while (loop < beforeLen)
                        {
                            if (currPortsInt[loop] != portsInt[loop])
                            {
                                break;
                            }
                            loop = loop + 1;
                        }
                        comPort = "COM" + currPortsInt[loop].ToString();
                        Logger.Info(comPort + " created");                        
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error("CreateComPort: " + exc.Message);
            }
        }

        /// <summary>
        /// Removes the port and waits 5 s. It then checks the list every 500 ms, at times 0 through
        /// 2500, which is six checks, and returns true as soon as the port is gone. It returns
        /// false if the port is still listed or an error occurs.
        /// </summary>
        private bool RemoveComPort(string comPort)
        {
            bool bSuccess = false;
            try
            {
                string[] currPorts = null;
                int remove_sleep_time = 0;
                bool stillListed = false;

                VirtualPort vp = new VirtualPort();

                Logger.Info("removing " + comPort);
                vp.Remove(comPort);
                System.Threading.Thread.Sleep(5000);

                do
                {
                    stillListed = false;
                    currPorts = VirtualPort.GetPorts();
                    if (currPorts != null && currPorts.Length > 0)
                    {
                        for (int i = 0; i < currPorts.Length; i++)
                        {
                            if (currPorts[i] == comPort)
                            {
                                stillListed = true;
                                break;
                            }
                        }
                    }

                    if (stillListed == false)
                    {
                        bSuccess = true;
                        break;
                    }

                    System.Threading.Thread.Sleep(500);
                    remove_sleep_time += 500;
                } while (remove_sleep_time < TICK_DURATION);
            }
            catch (Exception exc)
            {
                Logger.Error("RemoveComPort: " + exc.Message);
            }

            return bSuccess;
        }
        /// <summary>
        /// One reconciliation pass between the paired Bluetooth LE devices and
        /// _kdcBLEDeviceInfoList. It may block for seconds inside CreateComPort. It always ends by
        /// clearing _listProcessProgress.
        /// </summary>
        private async void GetAndProcessList()
        {
            try
            {
                List<Windows.Devices.Bluetooth.BluetoothLEDevice> pairedBLEDevices = await KTBLEVSPService.GetPairedBLEDevices();

                // With no device list, the tray shows the disconnected state and the pass ends
                // without touching the entries.
                if (pairedBLEDevices == null)
                {
                    if (_trayIconStatus == true)
                    {
                        _trayIcon.Text = "VallaDex";
                        ChangeTrayIcon("DeviceDisconnect.ico");
                        _trayIconStatus = false;
                    }
                    _listProcessProgress = false;

                    return;
                }

                int i, j;
                bool change = false;                
                bool foundDevice = false;
                bool foundComPort = false;

                // Every entry is first marked unpaired. Each name match below marks its entry
                // again, and entries left unmarked are removed in the later loop.
                for (i = 0; i < _kdcBLEDeviceInfoList.Count; i++)
                {
                    _kdcBLEDeviceInfoList[i].Paired = false;
                }

                for (i = 0; i < pairedBLEDevices.Count; i++)
                {
                    foundDevice = false;
                    foundComPort = false;

                    for (j = 0; j < _kdcBLEDeviceInfoList.Count; j++)
                    {
                        // Matches by name only. After the break, j keeps the index of the first
                        // entry with that name.
                        if (!String.IsNullOrEmpty(pairedBLEDevices[i].Name) && pairedBLEDevices[i].Name == _kdcBLEDeviceInfoList[j].DeviceName)
                        {
                            foundDevice = true;
                            break;                          
                        }
                    }
                    if (foundDevice == true)
                    {
                        _kdcBLEDeviceInfoList[j].Paired = true;
                        // An entry with an empty port skips the lookup, so foundComPort stays
                        // false and a new port is created for it.
                        if (string.IsNullOrEmpty(_kdcBLEDeviceInfoList[j].ComPort) == false)
                        {
                            // Each listed port name is uppercased, and its tail from the first
                            // "COM" is compared with the stored port name.
                            List<string> list = Native.GetKTPortList();
                            if (list != null && list.Count > 0)
                            {
                                for (int k = 0; k < list.Count; k++)
                                {
                                    if (list[k].ToUpper().Contains("COM") && list[k].ToUpper().Substring(list[k].ToUpper().IndexOf("COM")) == _kdcBLEDeviceInfoList[j].ComPort)
                                    {
                                        foundComPort = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (foundComPort == false)
                        {
                            string comPort = string.Empty;

                            // The bridge of the vanished port is closed before it is replaced.
                            if (_kdcBLEDeviceInfoList[j].ktBLEVSPService != null)
                            {
                                _kdcBLEDeviceInfoList[j].ktBLEVSPService.CloseBLE();
                            }

                            _kdcBLEDeviceInfoList[j].ComPort = string.Empty;
                            // If port creation fails, the bridge is built with an empty port name
                            // and the handle check below decides what happens to it. change is set
                            // either way, so the settings are saved.
                            CreateComPort(out comPort);
                            _kdcBLEDeviceInfoList[j].ComPort = comPort;
                            _kdcBLEDeviceInfoList[j].ktBLEVSPService = new KTBLEVSPService(comPort, _kdcBLEDeviceInfoList[j].DeviceName);
                            if (_kdcBLEDeviceInfoList[j].ktBLEVSPService.GetDeviceHandle() == false)
                            {
                                _kdcBLEDeviceInfoList[j].ktBLEVSPService.CloseBLE();
                                _kdcBLEDeviceInfoList[j].ktBLEVSPService = null;
                                _kdcBLEDeviceInfoList[j].ComPort = string.Empty;
                                RemoveDevice(comPort);
                            }

                            change = true;
                        }
                    }
                    // A device without a name matches no entry, so it gets no port.
                    else if (!String.IsNullOrEmpty(pairedBLEDevices[i].Name))
                    {
                        string comPort = string.Empty;

                        CreateComPort(out comPort);
                        // A new device is added only when a port was actually created.
                        if (string.IsNullOrEmpty(comPort) == false)
                        {
                            _kdcBLEDeviceInfoList.Add(new KDCBLEDeviceInfo()
                            {
                                DeviceName = pairedBLEDevices[i].Name,
                                ComPort = comPort,
                                Paired = true,
                                ktBLEVSPService = new KTBLEVSPService(comPort, pairedBLEDevices[i].Name)
                            });

                            if (_kdcBLEDeviceInfoList.Last().ktBLEVSPService.GetDeviceHandle() == false)
                            {
                                _kdcBLEDeviceInfoList.Last().ktBLEVSPService.CloseBLE();
                                _kdcBLEDeviceInfoList.Last().ktBLEVSPService = null;
                                _kdcBLEDeviceInfoList.Last().ComPort = string.Empty;
                                RemoveDevice(comPort);
                            }

                            change = true;
                        }
                    }
                }
                

                // RemoveDevice returns true here, so each unpaired entry is removed. The i-- keeps
                // the index on the entry that moved into the freed slot.
                for (i = 0; i < _kdcBLEDeviceInfoList.Count; i++)
                {
                    if (_kdcBLEDeviceInfoList[i].Paired == false)
                    {
                        if (_kdcBLEDeviceInfoList[i].ktBLEVSPService != null)
                        {
                            _kdcBLEDeviceInfoList[i].ktBLEVSPService.CloseBLE();
                            _kdcBLEDeviceInfoList[i].ktBLEVSPService = null;
                        }

                        if(RemoveDevice(_kdcBLEDeviceInfoList[i].ComPort) == true)
                        {
                            _kdcBLEDeviceInfoList.RemoveAt(i);
                            change = true;
                            i--;
                        }
                    }
                }

                bool existsDevice = false;
                // Cleanup of stray ports: when more ports are listed than there are entries, each
                // listed port that matches no entry's port has its device removed.
                List<string> comPortList = Native.GetKTPortList();

                if (comPortList != null)
                {
                    if (comPortList.Count > _kdcBLEDeviceInfoList.Count)
                    {
                        for (i = 0; i < comPortList.Count; i++)
                        {
                            for (j = 0; j < _kdcBLEDeviceInfoList.Count; j++)
                            {
                                existsDevice = false;
                                if (comPortList[i].ToUpper().Contains("COM") && comPortList[i].ToUpper().Substring(comPortList[i].ToUpper().IndexOf("COM")) == _kdcBLEDeviceInfoList[j].ComPort)
                                {
                                    existsDevice = true;
                                    break;
                                }
                            }
                            if (existsDevice == false)
                            {
                                if (comPortList[i].ToUpper().Contains("COM"))
                                {
                                    RemoveDevice(comPortList[i].ToUpper().Substring(comPortList[i].ToUpper().IndexOf("COM")));
                                }
                            }
                        }
                    }
                }

                // The settings are rebuilt from the current list only after a change. They are
                // cleared in place or created, refilled, and then stored.
                if (change == true)
                {
                    if (_appData.kdcBLESettingsList != null)
                    {
                        if (_appData.kdcBLESettingsList.Count > 0)
                        {
                            _appData.kdcBLESettingsList.RemoveRange(0, _appData.kdcBLESettingsList.Count);
                        }                        
                    }
                    else
                    {
                        _appData.kdcBLESettingsList = new List<KDCBLESettings>();
                    }                    

                    for (i = 0; i < _kdcBLEDeviceInfoList.Count; i++)
                    {
                        _appData.kdcBLESettingsList.Add(new KDCBLESettings() {                            
                            DeviceName = _kdcBLEDeviceInfoList[i].DeviceName,
                            ComPort = _kdcBLEDeviceInfoList[i].ComPort
                        });
                    }                 
                    
                    _appData.Store();
                }

                // One device named A on COM4 adds "\nA - COM4" to the info text. The tray icon is
                // swapped only when the connected state differs from _trayIconStatus.
                bool isConnecting = false;
                _trayIconInfo = string.Empty;
                for (i = 0; i < _kdcBLEDeviceInfoList.Count; i++)
                {
                    _trayIconInfo = _trayIconInfo + "\n" + _kdcBLEDeviceInfoList[i].DeviceName + " - " + _kdcBLEDeviceInfoList[i].ComPort;
                    if (_kdcBLEDeviceInfoList[i].ktBLEVSPService != null && _kdcBLEDeviceInfoList[i].ktBLEVSPService.BLEConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
                    {
                        isConnecting = true;
                    }
                }
                if (isConnecting == true && _trayIconStatus == false)
                {
                    ChangeTrayIcon("DeviceConnect.ico");
                    _trayIconStatus = true;
                }
                else if (isConnecting == false && _trayIconStatus == true)
                {
                    ChangeTrayIcon("DeviceDisconnect.ico");
                    _trayIconStatus = false;
                }
            }
            catch (Exception exc)
            {
                Logger.Error("GetAndProcessList: " + exc.Message);
            }

            // Reached after a normal end or a caught exception, so the next tick can start a new
            // pass.
            _listProcessProgress = false;
        }

        /// <summary>
        /// Installs the driver from an .inf file in the working directory for a fixed hardware ID.
        /// It returns the installer's result and passes back its result code.
        /// </summary>
        private static bool InstallDevice(out uint resultCode)
        {
            string curPath = System.IO.Directory.GetCurrentDirectory();
            string infPath = curPath + "\\TortaTroVsp.inf";
            string hardwareID = "UMDF\\TortaTroVsp";

            resultCode = 0;
            return DeviceManagementAdd.InstallDriver(infPath, hardwareID, out resultCode);
        }

        /// <summary>
        /// Queries WMI Win32_PnPEntity for a device whose caption holds a fixed device text and a
        /// "(COM" part. The text from the last "(COM" is stripped of parentheses, so "... (COM7)"
        /// gives "COM7", and compared with comPort. The first match's DeviceID is passed to the
        /// remover, and devId stays empty when nothing matches. It returns true whatever the result
        /// code is; exceptions from the query propagate to the caller.
        /// </summary>
        private static bool RemoveDevice(string comPort)
        {
            uint resultCode = 0;
            string devId = string.Empty;

            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject service in searcher.Get())
            {
                if (service != null)
                {
                    object captionObj = service.GetPropertyValue("Caption");
                    if (captionObj != null)
                    {
                        string caption = captionObj.ToString();
                        if (!string.IsNullOrEmpty(caption))
                        {
                            if (caption.Contains("ElnoTra (BLE) Data Collector") && caption.Contains("(COM"))
                            {
                                if (caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty) == comPort)
                                {
                                    devId = service.GetPropertyValue("DeviceID").ToString();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            resultCode = DeviceManagementRemove.RemoveDevice(devId);
            // A code of 0 is logged as success. Any other code is logged in hex, so 5 gives
            // "failed: 0x00000005".
            Logger.Info("removing \"" + comPort + "\" " + ((resultCode == 0) ? "success" : "failed: 0x" + resultCode.ToString("X8")));

            return true;
        }
        #endregion
    }
}
