/*
 * The main window's code-behind binds the shared project-execution, hardware and database
 * singletons to the UI and runs startup, USB notification logging, shutdown and a set of button
 * handlers. The constructor records the version, starts database list loading and, when licensed,
 * project setup on background tasks, builds the XAML, hands the UI dispatcher to those singletons
 * and binds panels to them. OnSourceInitialized then hooks the window's message loop so WndProc
 * can log device arrivals and removals. Closing asks for confirmation, stops and disconnects
 * hardware, calls App.UnPauseWindowsUpdates and shuts logging down before ending the process. The
 * camera window is created on load, and its Closing handler hides and unloads it and brings back
 * the button that reopens it.
 */
using CalsaLin;
using Microsoft.Win32;
using PortalWebServer.Api.Data.Entities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using UIComponents;
using static HAL_FunctionLibrary.ConsoleControl;

namespace Autobench
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        #region Properties

        /// <summary>
        /// Starts as "Debug" and is replaced in the constructor with the assembly version joined to
        /// the console-title version; Version exposes it to VersionLabel and DatabaseContainer.
        /// </summary>
        private static string version = "Debug";

        public static bool IsRelease
        {
            get
            {
                return true;
            }
        }
        public static string Version
        {
            get
            {
                return version;
            }
        }
        /// <summary>
        /// Each returns the shared Instance of its type, so XAML bindings and code-behind work on
        /// the same objects.
        /// </summary>
        public static ProjectExecution PEL { get { return ProjectExecution.Instance; } }
        public static HardwareAbstraction HAL { get { return HardwareAbstraction.Instance; } }
        public static DatabaseContainer DB { get { return DatabaseContainer.Instance; } }

        /// <summary>
        /// The log severities the Global Settings boxes offer, each once, with their labels.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<GeneralServices.LoggingSeverity, string>> Severities { get; } =
            Enum.GetValues<GeneralServices.LoggingSeverity>().Distinct()
                .Select(s => new KeyValuePair<GeneralServices.LoggingSeverity, string>(s, GeneralServices.EnumHelper.Description(s))).ToList();

        /// <summary>
        /// Inverse of IsLicensed, for bindings that react to the unlicensed case.
        /// </summary>
        public bool NotLicensed
        {
            get
            {
                return !IsLicensed;
            }
        }
        #endregion
        #region Constructors and Initializers

        /// <summary>
        /// Raised from a thread-pool task once project setup finishes, so handlers run off the UI
        /// thread and must dispatch any UI work themselves.
        /// </summary>
        public event EventHandler DataLoaded;
        public bool IsLicensed { get; private set; } = true;

        private bool isDisposed = false;

        private CameraWindow cameraWindow;
        /// <summary>
        /// Created in OnSourceInitialized from the window handle and disposed in Dispose(bool).
        /// </summary>
        CalsaLin.UsbEventRegistration usbConnectWatcher;
        private const int WM_DEVICECHANGE = 0x0219; // Device change information
        private const int DBT_DEVICEARRIVAL = 0x8000; // Detected a new device
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004; // Removed a device

        private const int DBT_DEVTYP_VOLUME = 0x00000002;
        public MainWindow()
        {
            string assemblyVersion = this.GetType().Assembly.GetName().Version.ToString();
            string consoleTitleVersion = GeneralServices.SystemHelper.GetVersionFromConsoleTitle();

            GeneralServices.AuditLogger.Info($"Version From Assembly: {assemblyVersion}", "GENERAL");
            GeneralServices.AuditLogger.Info($"Version From Console Title: {consoleTitleVersion}", "GENERAL");

            LoggingControl.Version = assemblyVersion.Trim() + consoleTitleVersion;
            version = LoggingControl.Version;

            // The version field must be assigned before this line, because the Version property
            // reads that field.
            DatabaseContainer.AutobenchVersion = Version;

            GeneralServices.AuditLogger.Info($"Autobench Version: {DatabaseContainer.AutobenchVersion}", "GENERAL");
            PEL.IsLicensed = IsLicensed;

            string message = CustomConsole.ConsoleThingsSet ? "Console things should be set!" : "Console things not set?";
            GeneralServices.AuditLogger.Notice(message, "GENERAL");
            GeneralServices.AuditLogger.Info($"Mode=Release", "GENERAL");

            // Not awaited, so the select lists load in parallel with window construction, and any
            // exception from this task is not observed here.
            Task.Run(async () => { await DB.CallInitQueriesAndInitializeSelectLists(); });

            // Only InitializeComponent is timed, because ElapsedMilliseconds is read straight
            // after it.
            Stopwatch mainWindowStartupTimer = new Stopwatch();

            mainWindowStartupTimer.Start();

            GeneralServices.AuditLogger.Info("Initialize Main Window", "GENERAL");

            InitializeComponent();

            int timeTaken = (int)mainWindowStartupTimer.ElapsedMilliseconds;
            GeneralServices.AuditLogger.Info($"Main Window Initialize Complete in {timeTaken}ms", "GENERAL");

            // Without settings set up, the process exits with code 0 before any dispatcher or data
            // context is set.
            if (!SettingsJsonReader.IsSetUp)
            {
                StandardDialog.GenerateInfoDialog("Autobench key is not set up. Please contact EvleLio at support@evlelio.example for a license key.");
                Environment.Exit(0);
            }

            // Gives the singletons and logging the UI dispatcher so they can marshal their updates
            // onto this window's thread.
            GeneralServices.AuditLogger.Info("Set UI Dispatcher...", "GENERAL");
            CalsaLin.DatabaseContainer.SetUidispatcher(this.Dispatcher);
            CalsaLin.HardwareAbstraction._uidispatcher = this.Dispatcher;
            LoggingControl.SetUidispatcher(this.Dispatcher);
            LoggingControl.startTestMeasurementId = StorageAbstractionLayer.GetNegTestMeasurementId();

            GeneralServices.AuditLogger.Info("Set Data Contexts...", "GENERAL");
            SetDataContexts();

            // Setup, DataLoaded and CheckRunAge run in that order on one thread-pool task, so
            // CheckRunAge sees the run that setup loaded, and it reaches the UI only through
            // Dispatcher.Invoke.
            if (IsLicensed)
            {
                Task.Run(async () =>
                {
                    await PEL.InitializeProjectSetup();
                    DataLoaded?.Invoke(this, null);
                    CheckRunAge();
                });
            }

            if (!IsLicensed)
            {
                CustomConsole.HideConsole();
            }

            // HAL can raise E-stop events from any thread; RaiseEstopWarning moves the dialog onto
            // the UI thread.
            HAL.EStopEvent += RaiseEstopWarning;

            GeneralServices.AuditLogger.Info("Main Window Constructruction Finished...", "GENERAL");

            Units.BaseUnitsChanged += Units_BaseUnitsChanged;
            DensityViscositySensorFactory.Instance.RefreshSerialNumbers();
        }

        /// <summary>
        /// Re-raises the value and unit-symbol notifications on every property value of the current
        /// test, so bound displays recompute in the new base units; nothing happens when no test is
        /// loaded.
        /// </summary>
        private void Units_BaseUnitsChanged(object sender, EventArgs e)
        {
            if (ProjectExecution.Instance.CurrentTest == null)
                return;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                foreach (TestPropertyValue tpv in ProjectExecution.Instance.CurrentTest.TestPropertyValue)
                {
                    tpv.OnPropertyChanged(nameof(TestPropertyValue.CurrentNumericValue));
                    tpv.OnPropertyChanged(nameof(TestPropertyValue.CurrentUnitSymbol));
                }
            }));
        }

        /// <summary>
        /// Invoke is synchronous, so the thread that raised the E-stop event waits until the dialog
        /// call returns.
        /// </summary>
        private void RaiseEstopWarning(object sender, EStopArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                string message = $"E-Stop Triggered ({e.DeviceId} - {e.DeviceTypeId}) - {e.Message}";
                StandardDialog.GenerateInfoDialog(message, 800, 600);
            }));
        }

        /// <summary>
        /// The HwndSource and its handle exist only once the source is initialized, so USB
        /// registration and the message hook are set up here rather than in the constructor. Any
        /// failure is logged as critical and swallowed, and the window runs on without device
        /// notifications.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            try
            {
                base.OnSourceInitialized(e);

                HwndSource source = (HwndSource)HwndSource.FromVisual(this);
                usbConnectWatcher = new CalsaLin.UsbEventRegistration(source.Handle);
                usbConnectWatcher.Register();

                source.AddHook(WndProc);

                UsbInfo.GenerateUsbInfo();
            }
            catch (Exception ex)
            {
                GeneralServices.ErrorLogger.Critical("Error in USB registration", ex, "SYSTEM");
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero and leaves handled false, so WPF still processes every message
        /// normally. Work is done only for WM_DEVICECHANGE with an arrival or remove-complete code;
        /// all other messages fall straight through.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                switch (msg)
                {
                    case WM_DEVICECHANGE:
                        int W = wParam.ToInt32();
                        switch (W)
                        {
                            case DBT_DEVICEARRIVAL:
                                string deviceName_A;
                                DEV_BROADCAST_DEVICE_INTERFACE devBroadcastDeviceInterface_A;
                                char[] devPath_A;
                                IntPtr ptrAppArrivalDriveLetter;

                                // Reads the notification header from lParam; the log entry written
                                // for an arrival does not include a device name.
                                devBroadcastDeviceInterface_A = (DEV_BROADCAST_DEVICE_INTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICE_INTERFACE));
                                ptrAppArrivalDriveLetter = lParam + 28;
                                devPath_A = new char[devBroadcastDeviceInterface_A.Name / 2];
                                deviceName_A = new string(devPath_A).Split('{').FirstOrDefault();
                                string usbDeviceName_A = new string(deviceName_A?.Where(c => char.IsLetterOrDigit(c)).ToArray());
                                GeneralServices.AuditLogger.Notice("New device arrived", "GENERAL");
                                break;

                            case DBT_DEVICEREMOVECOMPLETE:
                                try
                                {
                                    DEV_BROADCAST_DEVICE_INTERFACE devBroadcastDeviceInterface_DRC;
                                    devBroadcastDeviceInterface_DRC = (DEV_BROADCAST_DEVICE_INTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICE_INTERFACE));

                                    char[] devPath_DRC;
                                    // Copies Size / 2 characters from the start of lParam; the
                                    // array is Size + 1 long, so the unfilled tail stays as null
                                    // characters.
                                    devPath_DRC = new char[devBroadcastDeviceInterface_DRC.Size + 1];
                                    Marshal.Copy(lParam, devPath_DRC, 0, devBroadcastDeviceInterface_DRC.Size / 2);
                                    string thisString = new string(devPath_DRC);
                                    // Keeps the text before the first '}' and then the part after
                                    // its last 'U': for "abcUdef}x" that gives "def". The
                                    // null-conditional operators let a missing part come out as
                                    // null rather than throwing.
                                    string removedDeviceName = thisString?.Split('}')?.FirstOrDefault()?.Split('U')?.LastOrDefault();
                                    GeneralServices.AuditLogger.Notice($"Device Removed, Windows OS Data:({removedDeviceName})", "GENERAL");
                                }
                                catch (Exception ex)
                                {
                                    GeneralServices.ErrorLogger.Critical("Error in WndProc detecting disconnected USB device name", ex, "SYSTEM");
                                }
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                GeneralServices.ErrorLogger.Critical("Error in WndProc detecting USB", ex, "SYSTEM");
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Returns early when there is no current run or its start time is not positive. A run
        /// started 13 hours ago gives 13 &gt; 12, so the icon is shown and the user is offered to
        /// finish; one exactly 12 hours old is not flagged.
        /// </summary>
        private void CheckRunAge()
        {
            Run currentRun = PEL.CurrentRun;
            if (currentRun is not { DateTimeStart: > 0 })
                return;
            DateTime StartDate = HALib.UnixTimeToLocalDateTime(PEL.CurrentRun.DateTimeStart);
            
            if((DateTime.Now - StartDate).TotalHours > 12)
                this.Dispatcher.Invoke(new Action(() =>
                {
                    longRunIcon.Visibility = Visibility.Visible;
                    if(StandardDialog.GenerateConfirmationDialog("Your current Run is over 12 hours old.\nWould you like to Finish the Run?"))
                        ProjectInfoDisplayControl.FinishRun_Click(null,null);
                }));
        }

        /// <summary>
        /// Run once during construction, after InitializeComponent has created the named elements.
        /// </summary>
        private void SetDataContexts()
        {
            VersionLabel.DataContext = Version; //Just sets it always once

            #region Window Panel DataContexts
            BenchGroup.DataContext = PEL;
            alertDock.DataContext = PEL;
            EquipmentIconPanel.DataContext = HAL;
            UnitsGroup.DataContext = HAL;
            LoggingGroup.DataContext = HAL;

            #region Popup Panel DataContexts

            SetupInformationBlock.DataContext = PEL;

            #endregion Popup Panel DataContexts

            #endregion Window Panel DataContexts
        }
        /// <summary>
        /// Declining the confirmation cancels the close and leaves all hardware running.
        /// </summary>
        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!StandardDialog.GenerateConfirmationDialog("Are you sure you want to close Autobench?", false))
            {
                e.Cancel = true;
                return;
            }
            HAL.StopAllPumps();
            HAL.DisconnectAllCameras();
            HAL.DisconnectLightSources();
            HAL.DisconnectAllDensityViscositySensors();

            App.UnPauseWindowsUpdates();

            CalsaLin.LoggingAbstractionLayer.Instance.Shutdown();

            // Environment.Exit ends the process here, so Dispose is not reached through this path.
            Environment.Exit(0);
        }
        #endregion
        #region Dispose Pattern
        /// <summary>
        /// Repeated calls are ignored through isDisposed; the USB registration is the only resource
        /// released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    usbConnectWatcher?.Dispose();
                }
                isDisposed = true;
            }
        }
#endregion
        #region File Events

        /// <summary>
        /// A SaveFileDialog serves as a folder picker through the placeholder name "select" and an
        /// artificial extension. Accepting in D:\Logs gives "D:\Logs\select.this.directory", and
        /// the first Replace leaves "D:\Logs". Typing "Run1" instead gives
        /// "D:\Logs\Run1.this.directory", and the second Replace leaves "D:\Logs\Run1", which is
        /// created if it does not exist.
        /// </summary>
        private void LogBrowseBtnClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                InitialDirectory = System.IO.Path.GetFullPath(CalsaLin.LoggingControl.LogLocation),
                Title = "Select a Directory",
                Filter = "Directory|*.this.directory",
                FileName = "select"
            };
            
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                string selectedPath = dlg.FileName;
                selectedPath = selectedPath.Replace("\\select.this.directory", "");
                selectedPath = selectedPath.Replace(".this.directory", "");
                //here it is selected
                if(!Directory.Exists(selectedPath))
                {
                    Directory.CreateDirectory(selectedPath);
                }
                CalsaLin.LoggingControl.LogLocation = selectedPath;
                tb_LogFolder.Text = selectedPath;
            }
        }
        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            CalsaLin.HALib.LaunchExplorerAddress(LoggingControl.CurrentLogFolder);
        }
        private void OpenUSBTreeView_Click(object sender, RoutedEventArgs e)
        {
            GeneralServices.USBTreeViewLauncher.LaunchUSBTreeView();
        }
        /// <summary>
        /// A failed launch is only logged; the user sees no dialog.
        /// </summary>
        private void OpenQmixElementsLog_Click(object sender, RoutedEventArgs e)
        {
            //Handled was not being set by the hyperlink launch even when it works.  I intend to set this up since I can always trust this but not hyperlink
            e.Handled = HALib.LaunchExplorerAddress(@"C:\Users\Public\Documents\QmixElements\Log\QmixElements.log");
            if (!e.Handled)
            {
                GeneralServices.AuditLogger.Info($"Opening QmixElements.log Failed", "GENERAL");
            }
        }
        /// <summary>
        /// This method overrides the hyperlink onclick event and lets us specify what it does onclick.
        /// Normally the hyperlink only works when this is off
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleLinkClick(object sender, RoutedEventArgs e)
        {
            // The cast throws InvalidCastException when this handler is attached to anything other
            // than a Hyperlink.
            e.Handled = HALib.LaunchHyperlink(((System.Windows.Documents.Hyperlink)sender).NavigateUri);
        }

        #endregion
        #region Camera Setting Events
        /// <summary>
        /// Creates the window only if none is held, then shows and reloads it and hides the button
        /// until the camera window closes.
        /// </summary>
        private void CameraWindowButton_Click(object sender, RoutedEventArgs e)
        {
            if(cameraWindow == null)
            {
                cameraWindow = new CameraWindow();
                cameraWindow.Closing += CameraWindow_Closing;
            }

            cameraWindow.Show();
            cameraWindow?.ReloadCameraWindow();
            CameraWindowButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Hides and unloads the camera window, shows the reopen button again, and forces a garbage
        /// collection once the camera resources are unloaded.
        /// </summary>
        private void CameraWindow_Closing(object sender, CancelEventArgs e)
        {
            cameraWindow?.Hide();
            cameraWindow?.UnloadCameraWindow();
            CameraWindowButton.Visibility = Visibility.Visible;

            GC.Collect();
        }
        #endregion
        #region Utility Events      

        /// <summary>
        /// Sets the view model and creates a new camera window, replacing any held reference; it is
        /// shown at once only when licensed, and otherwise waits for CameraWindowButton.
        /// </summary>
        private void MainAutobenchWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = new MainWindowViewModel();
            cameraWindow = new CameraWindow();
            cameraWindow.Closing += CameraWindow_Closing;
            if (IsLicensed)
            {
                cameraWindow.Show();
                CameraWindowButton.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// A click anywhere moves keyboard focus to the grid, taking it away from whichever control
        /// held it.
        /// </summary>
        private void MainAutobenchWindow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            mainWindowGrid.Focus();
        }

        /// <summary>
        /// Only sets a flag; as the log message says, verification happens at the next buffer
        /// upload.
        /// </summary>
        private void VerifyLogs_Click(object sender, RoutedEventArgs e)
        {
            StorageAbstractionLayer.LogVerificationRequested = true;
            GeneralServices.AuditLogger.Info("Log Verification Requested... Wait for next Buffer Upload", "GENERAL");
        }
        
        /// <summary>
        /// Same finish prompt that CheckRunAge shows, but here the second argument is true.
        /// </summary>
        private void LongRunIcon_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (StandardDialog.GenerateConfirmationDialog("Your current Run is over 12 hours old.\nWould you like to Finish the Run?", true))
                ProjectInfoDisplayControl.FinishRun_Click(null, null);
        }

        private void AutoConfigButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSetupDisplayControl.ClearDeviceConnector();
        }

        private void ChipSelectionDisplay_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Writes under HKEY_LOCAL_MACHINE, which throws if the process lacks write access to that
        /// key. Each start time is set to DateTimeOffset.MinValue and each end or expiry time to
        /// DateTimeOffset.MaxValue, which formats as "9999-12-31T23:59:59Z". OnWindowClosing calls
        /// App.UnPauseWindowsUpdates on exit.
        /// </summary>
        private void ShutoffUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime", DateTimeOffset.MaxValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseFeatureUpdatesStartTime", DateTimeOffset.MinValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseFeatureUpdatesEndTime", DateTimeOffset.MaxValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseQualityUpdatesStartTime", DateTimeOffset.MinValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseQualityUpdatesEndTime", DateTimeOffset.MaxValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesStartTime", DateTimeOffset.MinValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }
        #endregion
    }
}
