/*
 * Runs the application's startup and shutdown. The constructor fixes the thread culture, refuses a
 * second copy through a machine-wide named mutex, initialises SQLite and hooks unhandled-exception
 * logging. OnStartup then shows a splash screen, prepares logs and licensing, and builds the main
 * window without showing it. The window appears only when its DataLoaded event fires, and that
 * handler also closes the splash and checks the config file. Windows update pause values are
 * written to the registry at startup, and are reset to the current time when the user lets the
 * session end, after pumps stop and cameras disconnect.
 */
namespace Autobench {
    using GeneralServices;
    using CalsaLin;
    using Syncfusion.Licensing;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Threading;
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : global::System.Windows.Application {

        /// <summary>
        /// Kept in a static field for the whole process so the mutex handle stays open and owned;
        /// while it lives, any later launch sees createdNew as false.
        /// </summary>
        private static Mutex s_instanceMutex;
        /// <summary>
        /// The Global\ prefix puts the name in the machine-wide kernel namespace, so a copy started
        /// in another user session also counts as a second instance.
        /// </summary>
        private const string MUTEX_NAME = @"Global\Autobench_SingleInstance_Mutex";

        private SplashScreen startScreen;

        public App()
        {
            // Invariant culture makes number and date text on this thread culture-independent,
            // e.g. 1.5 always formats with a dot; OnStartup later sets the same default for
            // threads created afterwards.
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            // Single instance enforcement — check BEFORE any initialization
            if (!AcquireInstanceMutex())
            {
                Console.WriteLine();
                Console.WriteLine("╔════════════════════════════════════════════════════════╗");
                Console.WriteLine("║  Autobench is already running!                         ║");
                Console.WriteLine("║  Only one instance is allowed at a time.               ║");
                Console.WriteLine("║  This window will close in 5 seconds...                ║");
                Console.WriteLine("╚════════════════════════════════════════════════════════╝");
                Console.WriteLine();

                // Try to focus the existing Autobench window
                TryFocusExistingWindow();

                // The pause keeps the console message readable; Environment.Exit then ends the
                // process with code 0, so no further constructor or startup code runs.
                System.Threading.Thread.Sleep(5000);
                Environment.Exit(0);
            }

            // The SQLite native provider is initialised here, before OnStartup and the main window
            // can touch a database.
            SQLitePCL.Batteries.Init();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
       }

        /// <summary>
        /// Attempts to find and bring the existing Autobench window to the foreground.
        /// </summary>
        private static void TryFocusExistingWindow()
        {
            try
            {
                // Processes are matched by name only; the current process is skipped by Id,
                // processes with no main window handle are passed over, and only the first match
                // is focused.
                var processes = Process.GetProcessesByName("Autobench");
                foreach (var process in processes)
                {
                    if (process.Id != Process.GetCurrentProcess().Id && process.MainWindowHandle != IntPtr.Zero)
                    {
                        NativeMethods.SetForegroundWindow(process.MainWindowHandle);
                        return;
                    }
                }
            }
            catch { /* If we can't find/focus, that's okay */ }
        }
        /// <summary>
        /// Acquires a system-wide named mutex to ensure only one Autobench instance runs.
        /// Returns true if this is the first instance, false if another is already running.
        /// </summary>
        private static bool AcquireInstanceMutex()
        {
            try
            {
                // Passing true requests initial ownership; when the name already exists createdNew
                // is false and ownership is not granted, which is how a running instance is
                // detected.
                s_instanceMutex = new Mutex(true, MUTEX_NAME, out bool createdNew);
                if (!createdNew)
                {
                    return false; // Another instance already owns this mutex
                }

                return true;
            }
            catch
            {
                // If mutex creation fails for any other reason, allow startup
                // rather than blocking the user entirely
                return true;
            }
        }

        /// <summary>
        /// ExceptionObject may not be an Exception, in which case null is passed to both loggers.
        /// The database flush is started on a thread-pool task and not awaited, so this handler
        /// returns at once.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;

            ErrorLogger.Emergency("Autobench generated an exception that was not handled", exception);
            GeneralServices.MetaLogFileHelper.WriteCrashLogToFile(exception); 
            Task.Run( () => LoggingAbstractionLayer.Instance.FlushPreBufferToDatabase());
        }
        
        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // ReasonSessionEnding is Logoff or Shutdown and is shown to the user; the hardware is
            // stopped only when the user agrees to let the session end.
            string reasonMessage = $"{e.ReasonSessionEnding}. Allow windows to close autobench and end session?";
            MessageBoxResult result =
                MessageBox.Show(reasonMessage,
                      "Session Ending", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.No)
            {
                // Cancel the session ending
                e.Cancel = true;
            }
            else
            {
                HardwareAbstraction.Instance.StopAllPumps();
                HardwareAbstraction.Instance.DisconnectAllCameras();
                UnPauseWindowsUpdates();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registers the code-page encodings, such as Windows-1252, that .NET Core does not
            // provide by default, so later Encoding.GetEncoding calls for them succeed.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            
            base.OnStartup(e);
            CustomConsole.SetConsoleThings();
            // Shown with autoClose false so it stays up until AutobenchWindow_DataLoaded closes
            // it.
            startScreen = new SplashScreen("Autobench_splashscreen.bmp");
            startScreen.Show(false);

            MetaLogFileHelper.VerifyLogFolder();

            MetaLogFileHelper.UpdateJsonAutobenchEvents();
            SyncfusionLicense(); //Syncfusion code for visual aesthetics

            // Warning level lets binding errors reach BindingErrorTraceListener, which logs where
            // they came from.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
            PresentationTraceSources.DataBindingSource.Listeners.Add(new BindingErrorTraceListener());

            // The main window is created but not shown here; it is shown by the DataLoaded handler
            // once MainWindow reports its data is ready.
            this.MainWindow = new MainWindow() { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            ((MainWindow)MainWindow).DataLoaded += AutobenchWindow_DataLoaded;
            // CancelThatShutdown sets Cancel on each session-ending request it receives, so with
            // it attached a logoff or shutdown is refused.
            this.SessionEnding += CancelThatShutdown;
            PauseWindowsUpdates();

        }
        private void AutobenchWindow_DataLoaded(object sender, EventArgs e)
        {
            // Dispatcher.Invoke marshals Show onto the UI thread in case DataLoaded is raised from
            // another thread; the splash then fades out over one second.
            this.Dispatcher.Invoke(() => MainWindow.Show());
            startScreen.Close(new TimeSpan(0, 0, 1));
            LoadConfigFile.VerifyFile();
        }

        private void CancelThatShutdown(object sender, SessionEndingCancelEventArgs e)
        {
            Console.WriteLine("SHUTDOWN INTERCEPTED!");
            e.Cancel = true;
        }

        /// <summary>
        /// Pause windows updates from restarting the program
        /// </summary>
        public static void PauseWindowsUpdates()
        {
            try
            {
                // Expiry and end times get DateTimeOffset.MaxValue, formatted as
                // 9999-12-31T23:59:59Z, and start times get MinValue, 0001-01-01T00:00:00Z, giving
                // a pause window with no practical end. Writing under HKEY_LOCAL_MACHINE needs
                // administrator rights; a failure is caught and logged, and startup continues.
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime", DateTimeOffset.MaxValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseFeatureUpdatesStartTime", DateTimeOffset.MinValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseFeatureUpdatesEndTime", DateTimeOffset.MaxValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseQualityUpdatesStartTime", DateTimeOffset.MinValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseQualityUpdatesEndTime", DateTimeOffset.MaxValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesStartTime", DateTimeOffset.MinValue.ToString("yyyy-MM-ddTHH:mm:ssZ"));

            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Unable to pause Windows updates. There is a chance Autobench could shutdown if they are scheduled", e);
            }
        }

        public static void UnPauseWindowsUpdates()
        {
            try
            {
                // Every value is set to the current time, so the pause window ends now and updates
                // can resume.
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseFeatureUpdatesStartTime", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseFeatureUpdatesEndTime", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseQualityUpdatesStartTime", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseQualityUpdatesEndTime", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesStartTime", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));

            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Unable to un-pause Windows updates. Would need to manually restart computer to get updates", e);
            }
        }
        
        /// <summary>
        /// Called from OnStartup before MainWindow is built, so the license is registered before
        /// any of the library's controls are created.
        /// </summary>
        private static void SyncfusionLicense()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
        }
    }
}
