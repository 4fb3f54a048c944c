/*
 * Backs the main window with bindable state and commands for resuming recent runs, reloading
 * device configuration, refreshing the database, upgrading Python packages and raising test
 * failures. A timer started in the constructor polls the local database every second and keeps
 * ResumableRuns current. Config reload and database refresh both report through ReportProgress,
 * which drives ProgressValue, ProgressText and the busy flags. Several command guards read those
 * busy flags and ProjectExecution's recipe state, and the flags are cleared only by the delayed
 * reset that follows a 100% progress report.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.ComponentModel;
using GeneralServices;
using CalsaLin;
using PortalWebServer.Api.Data.Entities;
using UIComponents;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Run = PortalWebServer.Api.Data.Entities.Run;
using Timer = System.Threading.Timer;

namespace Autobench;

public class MainWindowViewModel : NotifiableBase
{
    #region Os Click Command Properties
    /// <summary>
    /// Set when an upgrade starts and cleared only after both upgrade steps succeed; the upgrade
    /// command's guard disables it while true.
    /// </summary>
    public bool IsPythonUpgrading { get; set; } = false;
    public RelayCommand PythonPackageUpgradeCommand { get; set; }
    public RelayCommand CompareImageFoldersCommand { get; set; }
    public RelayCommand SaveDeviceConfigCommand { get; set; }
    public RelayCommand ResumeRunCommand { get; set; }
    public RelayCommand FinishRunCommand { get; set; }
    public RelayCommand CauseErrorCommand { get; set; }
    public RelayCommand ReloadDeviceConfigCommand { get; set; }
    public RelayCommand RefreshDatabaseCommand { get; set; }
    #endregion

    /// <summary>
    /// Drives RefreshSystem; released in Dispose.
    /// </summary>
    private readonly Timer systemChecker;
    /// <summary>
    /// Holds the latest timer created by ReportProgress; the 100% variant disposes itself after
    /// resetting the status display.
    /// </summary>
    private Timer statusResetTimer;
    private bool disposed = false;

    public bool CanOperate { get; set; } = true;
    private int _progressValue;
    private string _progessText;
    private bool _isRefreshingDatabase;
    private bool _isLoadingConfig;
    /// <summary>
    /// Default poll rate; it reaches the hardware only when the CameraPollFps setter runs.
    /// </summary>
    private int _cameraPollFps = 14;
    private bool _isReportingProgress = false;
    private Run _selectedResumableRun;
    private ObservableCollection<Run> _resumableRuns;
    private ObservableCollection<RunSample> _runSamples;
    private IDeviceBase _selectedPressureSensor;
    private IDeviceBase _selectedDensityViscositySensor;
    private IDeviceBase _selectedPump;
    private IDeviceBase _selectedTempController;
    //  log display
    private LoggingSeverity _auditLogDisplaySeverity = SystemLogger.Instance.AuditDisplaySeverity;
    private LoggingSeverity _errorLogDisplaySeverity = SystemLogger.Instance.ErrorDisplaySeverity;
    private IEnumerable<IGrouping<string, FileSystemInfo>>? imageGroupings;
    private IEnumerable<IGrouping<string, FileSystemInfo>>? idleImages;
    private CausableError _selectedError = CausableError.StackOverflow;
    private Recipe? _selectedRecipe;

    public MainWindowViewModel()
    {
        //  start the system check timer
        systemChecker = new Timer(RefreshSystem, null, 5000, 1000);
    }

    /// <summary>
    /// The guards are evaluated whenever a command is queried, so they reflect live busy flags,
    /// selection and recipe state.
    /// </summary>
    protected override void CreateCommands()
    {
        base.CreateCommands();
        PythonPackageUpgradeCommand = new RelayCommand(_ => PythonPackageUpgrade(), _ => !IsPythonUpgrading, nameof(CompareImageFoldersCommand));
        CompareImageFoldersCommand = new RelayCommand(_ => FlagNegativeImageFilesForUpload(), _ => DoImagesExist(), nameof(CompareImageFoldersCommand));
        SaveDeviceConfigCommand = new RelayCommand(async _ => await SaveDeviceConfig(), b => IsDeviceConfigChanged(), nameof(SaveDeviceConfigCommand));
        ResumeRunCommand = new RelayCommand(async _ => await ResumeRun(), _ => SelectedResumableRun != null, nameof(ResumeRunCommand));
        FinishRunCommand = new RelayCommand(_ => FinishRun(), _ => true, nameof(FinishRunCommand));
        CauseErrorCommand = new RelayCommand(async _ => await CauseError(), _ => IsCauseErrorEnabled, nameof(CauseErrorCommand));
        // Config reload and database refresh are both blocked while a recipe is operating or while
        // their own operation is still flagged as busy.
        ReloadDeviceConfigCommand = new RelayCommand(async _ => await ReloadDeviceConfig(), _ => !IsLoadingConfig && !ProjectExecution.Instance.IsRecipeOperating, nameof(ReloadDeviceConfigCommand));
        RefreshDatabaseCommand = new RelayCommand(async _ => await RefreshDatabase(), _ => !IsRefreshingDatabase && !ProjectExecution.Instance.IsRecipeOperating, nameof(RefreshDatabaseCommand));
    }

    private async void PythonPackageUpgrade()
    {
        IsPythonUpgrading = true;
        // Upgrades pip first; the package update runs only if that succeeds, and either failure
        // returns early with IsPythonUpgrading still set.
        bool success = await PythonExecutor.UpdatePip();
        if (!success)
        {
            return;
        }
        success = await TinCanConnector.Instance.UpdateXtalXPackage();
        if (!success)
        {
            return;
        }
        IsPythonUpgrading = false;
    }

    protected override void Dispose(bool disposing)
    {
        // The disposed flag turns repeat calls into no-ops; timers and base resources are released
        // only on the disposing path.
        if (!disposed)
        {
            if (disposing)
            {
                base.Dispose(true);
                systemChecker.Dispose();
                statusResetTimer?.Dispose();
            }

            disposed = true;
        }
    }

    private void RefreshSystem(object obj)
    {
        try
        {
            // Keeps runs started within the last 14 days by comparing the cutoff in Unix seconds
            // with DateTimeStart, newest first.
            var runs = DatabaseContainer.Instance.LocalRuns.Where((run) => DateTimeOffset.Now.AddDays(-14).ToUnixTimeSeconds() < run.DateTimeStart).OrderByDescending((r) => r.DateTimeStart).ToList();
            // The list is replaced only when its runs change, so the run picked to resume stays
            // selected (a new list clears the picker's selection).
            if (ResumableRuns == null || !runs.Select(r => r.RunId).SequenceEqual(ResumableRuns.Select(r => r.RunId)))
                ResumableRuns = new ObservableCollection<Run>(runs);
        }
        catch (Exception e)
        {
            // A failed query is only logged; the current list stays as it was and the timer keeps
            // firing.
            ErrorLogger.Warning($"Failed to Refresh Resumable Run: {e.Message}", e, "SYSTEM");
        }
    }

    private static void FlagNegativeImageFilesForUpload()
    {
        // Only raises a flag; the storage layer acts on it at its next buffer upload, so nothing
        // is uploaded here.
        StorageAbstractionLayer.OrphanedImageFilesStacksRequested = true;
        AuditLogger.Info("Orphan Image File Upload Requested... Wait for next Buffer Upload");
    }

    private static async Task SaveDeviceConfig()
    {
        // A false result from the save is reported in a dialog; there is no retry.
        if (!await SaveConfigFile.SaveCurrentConfiguration())
            StandardDialog.GenerateInfoDialog("There was an error saving the Device Configuration, Config was not saved.\nRefer to Console for more info");
    }

    private static bool IsDeviceConfigChanged()
    {
        // Always true, so the save command is always enabled.
        return true;
    }

    private static bool DoImagesExist()
    {
        // Always true, so the compare command is always enabled.
        return true;
    }

    private async Task ResumeRun()
    {
        // With no current test the open run is finished without a prompt; otherwise
        // FinishRunForResume asks first, and declining cancels the whole resume.
        try
        {
            //  if there is a run in progress finish it first.  if the user selects this run, there is no need to prompt user
            if (ProjectExecution.Instance.CurrentTest == null) ProjectExecution.Instance.FinishRun(false);
            else if (!FinishRunForResume()) return;

            // Cancelling this phase dialog returns with the earlier run already finished and no
            // run resumed.
            if (StandardDialog.GenerateProjectEditDialog<NewPhaseDropDown>($"Select Phase Type for continuing Run {SelectedResumableRun.Name}({SelectedResumableRun.RunId})", 600, 300))
            {
                ProjectExecution.Instance.CurrentRun = SelectedResumableRun;
                // Clearing the end time and success result reopens the selected run before a new
                // phase is started on it and the database is told to resume it.
                ProjectExecution.Instance.CurrentRun.DateTimeEnd = null;
                ProjectExecution.Instance.CurrentRun.IsSuccessful = null;
                await ProjectExecution.Instance.StartNewPhase();
                bool result = await DatabaseContainer.ResumeRun(ProjectExecution.Instance.CurrentRun);
            }
        }
        catch (Exception e)
        {
            // Logs CurrentRun's id, which is still the previous run if the failure came before the
            // selected run was assigned.
            ErrorLogger.Critical($"Failed to Resume Run {ProjectExecution.Instance.CurrentRun.RunId}.", e, "DATABASE");
        }
    }

    /// <summary>
    /// Every set notifies bindings and then forwards the value to the camera hardware.
    /// </summary>
    public int CameraPollFps { 
        get => _cameraPollFps; 
        set
        {
            SetAndNotify(ref _cameraPollFps, value);
            HardwareAbstraction.Instance.SetCameraPollRate(value);
        }  
    }

    public int ProgressValue
    {
        get => _progressValue;
        set => SetAndNotify(ref _progressValue, value);
    }

    public string ProgressText
    {
        get => _progessText;
        set => SetAndNotify(ref _progessText, value);
    }

    /// <summary>
    /// Shows the progress UI; it is cleared only by the delayed reset in ReportProgress.
    /// </summary>
    public bool IsReportingProgess
    {
        get => _isReportingProgress;
        set
        {
            SetAndNotify(ref _isReportingProgress, value);
        }
    }

    public bool IsRefreshingDatabase
    {
        get => _isRefreshingDatabase;
        set => SetAndNotify(ref _isRefreshingDatabase, value);
    }
    public bool IsLoadingConfig
    {
        get => _isLoadingConfig;
        set => SetAndNotify(ref _isLoadingConfig, value);
    }
    /// <summary>
    /// The resume command is enabled only while this is non-null.
    /// </summary>
    public Run SelectedResumableRun
    {
        get => _selectedResumableRun;
        set => SetAndNotify(ref _selectedResumableRun, value);
    }

    /// <summary>
    /// Replaced as a whole by RefreshSystem from the timer thread rather than changed in place.
    /// </summary>
    public ObservableCollection<Run> ResumableRuns
    {
        get => _resumableRuns;
        set => SetAndNotify(ref _resumableRuns, value);
    }
    public ObservableCollection<RunSample> RunSamples
    {
        get => _runSamples;
        set => SetAndNotify(ref _runSamples, value);
    }
    /// <summary>
    /// Also forwards the chosen level to SystemLogger so the audit display filter follows the
    /// selector.
    /// </summary>
    public LoggingSeverity AuditLogDisplaySeverity
    {
        get => _auditLogDisplaySeverity;
        set
        {
            SetAndNotify(ref _auditLogDisplaySeverity, value);
            SystemLogger.Instance.SetAuditDisplay(value);
        }
    }
    /// <summary>
    /// Also forwards the chosen level to SystemLogger so the error display filter follows the
    /// selector.
    /// </summary>
    public LoggingSeverity ErrorLogDisplaySeverity
    {
        get => _errorLogDisplaySeverity;
        set
        {
            SetAndNotify(ref _errorLogDisplaySeverity, value);
            SystemLogger.Instance.SetErrorDisplay(value);
        }
    }
    public IDeviceBase SelectedPressureSensor
    {
        get => _selectedPressureSensor;
        set => SetAndNotify(ref _selectedPressureSensor, value);
    }
    public IDeviceBase SelectedDensityViscositySensor
    {
        get => _selectedDensityViscositySensor;
        set => SetAndNotify(ref _selectedDensityViscositySensor, value);
    }
    public IDeviceBase SelectedPump
    {
        get => _selectedPump;
        set => SetAndNotify(ref _selectedPump, value);
    }
    public IDeviceBase SelectedTempController
    {
        get => _selectedTempController;
        set => SetAndNotify(ref _selectedTempController, value);
    }

    public IEnumerable<IGrouping<string, FileSystemInfo>>? ImageGroupings
    {
        get => imageGroupings;
        set => SetAndNotify(ref imageGroupings, value);
    }

    public IEnumerable<IGrouping<string, FileSystemInfo>>? IdleImages
    {
        get => idleImages;
        set => SetAndNotify(ref idleImages, value);
    }

    public CausableError SelectedError
    {
        get => _selectedError;
        set => SetAndNotify(ref _selectedError, value);
    }

    public Recipe? SelectedRecipe
    {
        get => _selectedRecipe;
        set => SetAndNotify(ref _selectedRecipe, value);
    }

    /// <summary>
    /// True when the version string contains "qa" or "debug", ignoring case under the current
    /// culture; this gates the CauseError command.
    /// </summary>
    public static bool IsCauseErrorEnabled => 
        DatabaseContainer.AutobenchVersion.Contains("qa", StringComparison.CurrentCultureIgnoreCase) || 
        DatabaseContainer.AutobenchVersion.Contains("debug", StringComparison.CurrentCultureIgnoreCase);

    private async Task ReloadDeviceConfig()
    {
        QuickProfiler.Instance.StartProfiler("TempGraph Test", "General performance testing", "TimeLog", true, 200);

        // Logging is paused during the load; the one-shot timer resumes it after 60 seconds even
        // if the load has not returned, and the explicit resume below covers the normal path.
        LoggingControl.IsLoggingPaused = true;
        // Both flags stay true until ReportProgress sees 100%, and the reload command stays
        // disabled until then.
        IsLoadingConfig = IsReportingProgess = true;
        Timer time = new(_ =>
        {
            LoggingControl.IsLoggingPaused = false;
        }, null, 60_000, -1);
        // Progress<T> raises ProgressChanged on the context captured here, so ReportProgress runs
        // on the UI thread when the command is invoked from it.
        Progress<StandardProgress> progress = new();
        progress.ProgressChanged += ReportProgress;
        await LoadConfigFile.LoadCurrentDeviceConfiguration(progress);
        if (HardwareAbstraction.Instance.ConnectedCameras.Any())
        {
            // With a camera connected, the stack name comes from the database's last raw image
            // stack, falling back to the first camera's nickname when that is null.
            ProjectExecution.Instance.ImageStackName = await DatabaseContainer.GetLastRawImageStackName();
            if(ProjectExecution.Instance.ImageStackName == null) ProjectExecution.Instance.ImageStackName = (HardwareAbstraction.Instance.ConnectedCameras[0]).Nickname;
        }

        // Gathered after loading; a non-empty message is shown only after logging has resumed and
        // the fallback timer is disposed.
        string failures = LoadConfigFile.GetFailedDevicesMessage();
        LoggingControl.IsLoggingPaused = false;
        time.Dispose();
        if (!string.IsNullOrEmpty(failures)) {

            StandardDialog.GenerateInfoDialog(failures + "\nrefer to Console for more Info", 800, 400);
        }
    }

    private async Task RefreshDatabase()
    {
        // As with the config reload, these flags are cleared only when a 100% progress report
        // triggers the reset.
        IsRefreshingDatabase = IsReportingProgess = true;

        Progress<StandardProgress> progress = new();
        progress.ProgressChanged += ReportProgress;
        await ProjectExecution.Instance.UpdateFromDB(progress);
    }
    public static string IntentionalStackOverflow => "IntentionalStackOverflow";

    /// <summary>
    /// Raises the failure chosen in SelectedError; it is reachable through the command only when
    /// IsCauseErrorEnabled is true.
    /// </summary>
    private async Task CauseError()
    {
        switch (SelectedError)
        {
            case CausableError.StackOverflow:
                _ = IntentionalStackOverflow;
                break;
            case CausableError.MemoryError:
                //  read from memory with no value as this causes a memory error
                nint pointer = new(500);
                byte[] tester = new byte[512];
                System.Runtime.InteropServices.Marshal.Copy(pointer, tester, 0, 512);
                break;

            case CausableError.GeneralException:
                // Thrown before the final await, so the returned Task faults and the command's
                // awaiting lambda rethrows it.
                throw new Exception("Intentional Error from Autobench");

            case CausableError.NullException:
                // Clearing the selection first makes the dereference below throw
                // NullReferenceException.
                SelectedRecipe = null;
                var thing = SelectedRecipe.ConfiguredDevices.First();
                break;
            case CausableError.LoopingError:
                // Fire-and-forget loop that logs an error every 100 ms, ten per second; no handle
                // is kept to stop it.
                _ = Task.Run(async () =>
                  {
                      while(true)
                      {
                          ErrorLogger.Error("Intentional Looping Error from Autobench, at 10x per second");
                          await Task.Delay(100);
                      }
                  });
                break;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when the user declines the finish dialog; otherwise stops any running image
    /// acquisition, tells the user the time lapse must be restarted, and returns true.
    /// </summary>
    private static bool FinishRunForResume()
    {
        if (!StandardDialog.GenerateProjectEditDialog<FinishThenResumeRunDialog>($"Finish Run before Resume", 750, 310))
            return false;
        if (ProjectExecution.Instance.IsAcquisitionRunning)
        {
            ProjectExecution.Instance.StopImageAcquisition();
            StandardDialog.GenerateInfoDialog("Camera recording has been disabled.\nYou will need to restart the time lapse if you want to record images.");
        }
        return true;
    }

    private void FinishRun()
    {
        // Touches only the bound samples and the audit log; no call into ProjectExecution is made
        // here.
        RunSamples?.Clear();
        AuditLogger.Debug("Finishing Run.");
    }

    /// <summary>
    /// At 100% or more, a one-shot timer waits 3 seconds, then on the UI dispatcher zeroes the bar,
    /// clears whichever busy flags are set and disposes itself. Below 100 the field gets a timer
    /// with due time -1, which never fires.
    /// </summary>
    private void ReportProgress(object sender, StandardProgress e)
    {
        ProgressValue = e.CurrentProgress;
        ProgressText = e.CurrentTask;
        if (e.CurrentProgress >= 100)
        {
            //  if we are at 100% set a timer to remove the loading message
            statusResetTimer = new Timer(_ => Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressValue = 0;
                if (IsLoadingConfig) IsLoadingConfig = false;
                if (IsRefreshingDatabase) IsRefreshingDatabase = false;
                IsReportingProgess = false;
                ProgressText = "";
                ProgressValue = 0;
                statusResetTimer.Dispose();
            }), null, 3_000, -1);
        }
        else
            statusResetTimer = new Timer(_ => { }, null, -1, -1);
    }
}

/// <summary>
/// Failure kinds that CauseError can raise, chosen through SelectedError.
/// </summary>
public enum CausableError
{
    StackOverflow,
    MemoryError,
    GeneralException,
    NullException,
    LoopingError
}

/// <summary>
/// The Description attributes carry the display text for each scope.
/// </summary>
public enum ImageLoadLevel
{
    [Description("Current Phase")]
    CurrentPhase,
    [Description("All Runs")]
    AllRuns,
    [Description("All Projects")]
    AllProjects
}
