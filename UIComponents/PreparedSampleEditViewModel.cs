/*
 * View model for editing the prepared samples of the current run. It mirrors ProjectExecution's
 * current run, holds the run-sample collection, and offers a command that replaces a run sample's
 * prepared sample with one chosen through a scan dialog. HasRunSamples is re-announced whenever
 * the collection is swapped or its contents change. The scan command is enabled only for samples
 * whose IsExistingAvailable flag is set.
 */
using GeneralServices;
using CalsaLin;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace UIComponents
{
    public class PreparedSampleEditViewModel : NotifiableBase
    {
        public RelayCommand? ScanSampleCommand { get; set; }

        private ObservableCollection<PortalWebServer.Api.Data.Entities.RunSample>? _runSamples;
        private PortalWebServer.Api.Data.Entities.Run? _currentRun;
        private bool _isValidSample;

        public PreparedSampleEditViewModel() : base()
        {
            // Any property change on the shared ProjectExecution instance, not only CurrentRun,
            // reassigns CurrentRun.
            ProjectExecution.Instance.PropertyChanged += new PropertyChangedEventHandler(Instance_PropertyChanged);
            CurrentRun = ProjectExecution.Instance.CurrentRun;
        }

        protected override void CreateCommands()
        {
            base.CreateCommands();
            // The command parameter is the RunSample acted on; both delegates do nothing for any
            // other object.
            ScanSampleCommand = new RelayCommand(sample => ScanPreparedSample(sample), sample => IsExistingPreparedSampleAvailable(sample), nameof(ScanSampleCommand));
        }

        private void Instance_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            CurrentRun = ProjectExecution.Instance.CurrentRun;
        }

        private void RunSamples_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasRunSamples));
        }

        private void ScanPreparedSample(object? sender)
        {
            if (sender is not PortalWebServer.Api.Data.Entities.RunSample currentRunSample)
                return;

            ((PortalWebServer.Api.Data.Entities.RunSample)sender).RunId = CurrentRun.RunId;
            // The dialog is seeded with the sample's TargetSampleId, and only a PreparedSample
            // result is applied; any other result, including null, leaves the sample untouched.
            if (StandardDialog.GenerateScanDialog(currentRunSample.PreparedSample.TargetSampleId, typeof(PortalWebServer.Api.Data.Entities.PreparedSample), null) is PortalWebServer.Api.Data.Entities.PreparedSample scannedPreparedSample)
            {
                var idx = RunSamples.IndexOf(currentRunSample);
                currentRunSample.PreparedSample = scannedPreparedSample;
                currentRunSample.PreparedSampleId = scannedPreparedSample.PreparedSampleId;
                // Inserting the same object at its index and then removing the shifted old slot
                // makes the collection raise change notifications, so the row rebinds. With idx 2,
                // the insert pushes the original entry to 3, which RemoveAt(3) then drops.
                RunSamples.Insert(idx, currentRunSample);
                RunSamples.RemoveAt(idx + 1);
            }
        }

        private static bool IsExistingPreparedSampleAvailable(object? sender)
        {
            if (sender is not PortalWebServer.Api.Data.Entities.RunSample currentRunSample)
                return false;
            return currentRunSample.IsExistingAvailable;
        }

        public bool HasRunSamples
        {
            get
            {
                return RunSamples?.Any() == true;
            }
        }

        public ObservableCollection<PortalWebServer.Api.Data.Entities.RunSample>? RunSamples
        {
            get => _runSamples;
            set
            {
                SetAndNotify(ref _runSamples, value);
                OnPropertyChanged(nameof(HasRunSamples));
                if (_runSamples is null)
                    return;
                // Removing the handler before adding it keeps a single handler when the same
                // collection is assigned twice.
                _runSamples.CollectionChanged -= RunSamples_CollectionChanged;
                _runSamples.CollectionChanged += RunSamples_CollectionChanged;
            }
        }

        public PortalWebServer.Api.Data.Entities.Run CurrentRun
        {
            get => _currentRun;
            set
            {
                SetAndNotify(ref _currentRun, value);
            }
        }

        public bool IsValidSample
        {
            get => _isValidSample;
            set
            {
                SetAndNotify(ref _isValidSample, value);
            }
        }
    }
}
