/*
 * Lets the user pick a chip for the current test, narrowed by wafer or chip carrier or found by
 * scanning, and attaches it to the current run. The constructor subscribes to test, run and
 * design-file change events on shared singletons. A test change reloads AvailableChips and
 * reselects the chip already on the run, while run and file changes only re-announce derived
 * properties. The wafer and carrier setters each reload AvailableChips and clear the other filter
 * when it no longer matches. ApplyChipToRun stores the link, which then locks selection through
 * CanSelectChip.
 */
using PortalWebServer.Api.Data.Entities;
using GeneralServices;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CalsaLin;



namespace UIComponents
{
    public class ChipSelectionDisplayViewModel : NotifiableBase
    {


        public ChipSelectionDisplayViewModel()
        {

            ProjectExecution.Instance.TestChanged += CurrentTestChanged;
            ProjectExecution.Instance.RunChanged += CurrentRunChanged;
            CalsaLin.StorageAbstractionLayer.ChipDesignFilesChanged += ChipDesignFilesChanged;
        }


        /// <summary>
        /// These read CurrentTest on every access, so a current test must be set before any chip
        /// query runs.
        /// </summary>
        private static int TestId => CalsaLin.ProjectExecution.Instance.CurrentTest.TestId;
        private static int ProjectId => CalsaLin.ProjectExecution.Instance.CurrentTest.ProjectId;
        private static Run CurrentRun => CalsaLin.ProjectExecution.Instance.CurrentRun;

        /// <summary>
        /// Only notifies; the bindings then re-read CanSelectChip from the new run and re-query
        /// DesignThumbnail.
        /// </summary>
        private void CurrentRunChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CanSelectChip));
            OnPropertyChanged(nameof(DesignThumbnail));
        }

        private void ChipDesignFilesChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(DesignThumbnail));
        }

        private void CurrentTestChanged(object sender, EventArgs e)
        {
            var availableChips = CalsaLin.StorageAbstractionLayer.GetAvailableChips(TestId, ProjectId);
            AvailableChips = new ObservableCollection<Chip>(availableChips);

            // A run that already has chips keeps its latest one selected: with run chips for ids 5
            // then 9, runChipId is 9 and SelectedChip becomes the available chip with id 9, or
            // null if the reloaded list lacks it. With no run or no run chips, the previous
            // SelectedChip is left as it was.
            if ((CurrentRun?.RunChip?.Count ?? 0) != 0)
            {
                int runChipId = CurrentRun.RunChip.Last().ChipId;

                SelectedChip = AvailableChips.FirstOrDefault(x => x.ChipId == runChipId);
            }
            OnPropertyChanged(nameof(CanSelectChip));
        }


        /// <summary>
        /// Detaches the test and run handlers added in the constructor.
        /// </summary>
        ~ChipSelectionDisplayViewModel()
        {
            CalsaLin.ProjectExecution.Instance.TestChanged -= CurrentTestChanged;
            CalsaLin.ProjectExecution.Instance.RunChanged -= CurrentRunChanged;
        }

        /// <summary>
        /// True when there is no current run or its RunChip collection is null or empty.
        /// ApplyChipToRun raises this property's change after adding a link.
        /// </summary>
        public bool CanSelectChip => (CalsaLin.ProjectExecution.Instance.CurrentRun?.RunChip?.Count ?? 0) == 0;

        protected override void CreateCommands()
        {
            base.CreateCommands();
            // Enabled only with a chip selected, a current run and no chip on that run, as in
            // CanSelectChip.
            ApplyChipToRunCommand = new RelayCommand(async (chip) => await ApplyChipToRun(),
            (chip) => SelectedChip != null && CalsaLin.ProjectExecution.Instance.CurrentRun != null && CanSelectChip, commandName: "ApplyChipToRunCommand");
            ScanChipCommand = new RelayCommand(ScanChip, commandName: "ScanChipCommand");
        }


        private Chip _selectedChip = null;

        private int? _selectedWafer;

        public int? SelectedWafer
        {
            get => _selectedWafer;
            set
            {
                AuditLogger.Info($"Selected Wafer Changed: {value}");
                SetAndNotify(ref _selectedWafer, value);

                // A null value skips the reload, so clearing the wafer leaves AvailableChips as
                // last filtered. If the selected carrier holds none of the wafer's chips, the
                // carrier is cleared, and that null assignment does not reload in turn.
                if (value != null)
                {
                    AvailableChips =
                        new ObservableCollection<Chip>(StorageAbstractionLayer.GetAvailableChipsForWafer(TestId, ProjectId, value.Value));

                    var availableCarriers = AvailableChips.Select(x => x.ChipCarrier).ToList();

                    if (!availableCarriers.Contains(SelectedChipCarrier))
                    {
                        SelectedChipCarrier = null;
                    }
                }
            }
        }

        private ChipCarrier _selectedChipCarrier;

        public ChipCarrier SelectedChipCarrier
        {
            get => _selectedChipCarrier;
            set
            {

                SetAndNotify(ref _selectedChipCarrier, value);

                if (value != null)
                {
                    AvailableChips =
                        new ObservableCollection<Chip>(StorageAbstractionLayer
                            .GetAvailableChipsForChipCarrier(TestId, ProjectId, value.ChipCarrierId));

                    var availableWafers = AvailableChips.Select(x => x.WaferId).ToList();

                    // A null wafer is compared as 0: if no chip on the carrier has WaferId 0,
                    // SelectedWafer is set to null again, which only logs and notifies.
                    if (!availableWafers.Contains(SelectedWafer ?? 0))
                    {
                        SelectedWafer = null;
                    }
                }
            }
        }

        private int _selectedChipCarrierPosition;

        public int SelectedChipCarrierPosition
        {
            get => _selectedChipCarrierPosition;
            set
            {
                SetAndNotify(ref _selectedChipCarrierPosition, value);
                // Without a carrier the position is stored but SelectedChip is unchanged. The
                // lambda parameter named AvailableChips is each chip, not the property; the result
                // is null when no chip sits at that position on the carrier.
                if (SelectedChipCarrier != null)
                {
                    SelectedChip = AvailableChips?.Where(AvailableChips =>
                            AvailableChips.ChipCarrier == SelectedChipCarrier &&
                            AvailableChips.ChipCarrierPosition == value)
                        .FirstOrDefault();
                }

            }
        }

        public Chip SelectedChip
        {
            get => _selectedChip;
            set
            {
                // DesignThumbnail is re-announced only when SetAndNotify reports a change.
                if (!SetAndNotify(ref _selectedChip, value))
                    return;
                OnPropertyChanged(nameof(DesignThumbnail));
            }
        }

        public string DesignThumbnail
        {
            get
            {
                if (SelectedChip == null)
                    return null;

                var chipDesign = CalsaLin.StorageAbstractionLayer.GetChipDesignFiles(SelectedChip.ChipDesignId);

                // Look for an image
                var thumbNailFiles = chipDesign.Where(f => f.FileStorage.Name.Contains("thumbnail", StringComparison.CurrentCultureIgnoreCase)).ToList();

                // One match returns its Uri. With several matches, the first whose name ends in
                // .jpg wins, otherwise the first match: for board_thumbnail.png and
                // board_thumbnail.jpg the .jpg Uri is returned. No match falls through to the
                // error log.
                switch (thumbNailFiles.Count)
                {
                    case 1:
                        return thumbNailFiles[0].FileStorage.Uri;
                    case > 1:
                        var images = thumbNailFiles.Where(f => f.FileStorage.Name.ToLower().EndsWith(".jpg")).ToList();
                        return images.Count >= 1 ? images[0].FileStorage.Uri : thumbNailFiles[0].FileStorage.Uri;
                }

                ErrorLogger.Error($"No Thumbnail found for Chip Design ID {SelectedChip.ChipDesignId}");
                return null;

            }
        }

        private ObservableCollection<Chip> _availableChips = new ObservableCollection<Chip>();

        public ObservableCollection<Chip> AvailableChips
        {
            get => _availableChips;
            set
            {
                // Reads value.Count before storing, so the setter needs a non-null collection.
                AuditLogger.Debug($"Available Chips Changed, total now: {value.Count}");
                SetAndNotify(ref _availableChips, value);
            }
        }

        public RelayCommand ScanChipCommand { get; set; }

        private void ScanChip(object sender)
        {
            //logic of getting the chip from the database, kinda based on what we got from the popup
            var chip = StandardDialog.GenerateScanDialog(0, typeof(Chip), null) as Chip;

            if (chip == null)
            {
                AuditLogger.Debug("Got no chip!");
                return;
            }

            AuditLogger.Debug($"I got chip: {chip?.ChipId}");

            // A scanned chip missing from the test's list is added to AvailableChips so the
            // selection has an entry to show, and it is then selected either way.
            var selected = AvailableChips.Where(x => x.ChipId == chip.ChipId).FirstOrDefault();

            if (selected == null)
            {
                AuditLogger.Debug($"Chip {chip.ChipId} is NOT AVAILABLE for this test, don't worry, we'll just add it...");

                AvailableChips.Add(chip);

                selected = chip;

            }

            

            SelectedChip = selected;

        }


        [Loggable(Message = "ChipSelectionDisplayViewModel : Apply new Chip",
            Severity = LoggingSeverity.Critical)]
        public RelayCommand ApplyChipToRunCommand { get; set; }

        private async Task ApplyChipToRun()
        {
            if (CalsaLin.ProjectExecution.Instance.CurrentRun == null)
            {
                ErrorLogger.Warning("Cannot apply chip to null Run");
                return;

            }

            // The status id and the cleared ChipStatusType object travel with the chip inside the
            // RunChip and in the later UpdateChip call.
            SelectedChip.ChipStatusTypeId = 2;
            SelectedChip.ChipStatusType = null;

            RunChip runChip = new RunChip()
            {
                ChipId = SelectedChip.ChipId,
                RunId = CalsaLin.ProjectExecution.Instance.CurrentRun.RunId,
                Chip = SelectedChip,
                Run = CalsaLin.ProjectExecution.Instance.CurrentRun,

            };

            bool success = await CalsaLin.ProjectExecution.InsertRunChip(runChip);

            // Only a successful insert persists the chip and adds the link to the in-memory run,
            // which makes CanSelectChip false. On failure the run is untouched, but CanSelectChip
            // is still re-announced.
            if (success)
            {
                await CalsaLin.ProjectExecution.UpdateChip(SelectedChip);

                CalsaLin.ProjectExecution.Instance.CurrentRun.RunChip.Add(runChip);

                CalsaLin.ProjectExecution.Instance.UpdateBinding();

            }


            OnPropertyChanged(nameof(CanSelectChip));
        }


    }
}
