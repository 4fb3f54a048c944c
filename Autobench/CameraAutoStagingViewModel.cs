/*
 * Backs the autostage setup list with delete, save, edit and add commands that act on the shared
 * ProjectExecution instance. Two private flags track unsaved work: one for a changed selected
 * setup and one for a deletion not yet written. The computed properties read that shared state and
 * the flags but raise no change notice of their own, so each command and the ProjectExecution
 * event handlers call UpdateBindings afterwards. Changes stay in memory until the save command
 * writes the whole configuration through SaveConfigFile.
 */
using GeneralServices;
using CalsaLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Autobench
{
    public class CameraAutoStagingViewModel : NotifiableBase
    {
        #region Properties
        /// <summary>
        /// Set by the CameraAutoStaging control on load and passed as owner to the confirmation and
        /// edit dialogs; it stays null until then.
        /// </summary>
        public Window window { get; set; } = null;
        /// <summary>
        /// Set by an edit, an add or step generation; cleared by a successful save or by a
        /// deletion.
        /// </summary>
        bool isSelectedAutostageSetupChanged = false;
        /// <summary>
        /// Stays true from a deletion until a successful save, keeping Save available even when no
        /// setup remains selected.
        /// </summary>
        bool isAutostageSetupDeleted = false;
        #endregion

        #region Backend

        public CameraAutoStagingViewModel()
        {
            CreateCommands();
            CalsaLin.ProjectExecution.Instance.SelectedAutostageSetupChanged += (s, e) => UpdateBindings();
            CalsaLin.ProjectExecution.Instance.AutoStagingStepsGenerated += Instance_AutoStagingStepsGenerated;
        }

        private void Instance_AutoStagingStepsGenerated(object sender, AutoStagesGeneratedEventArgs e)
        {
            // Newly generated steps count as an unsaved change to the selected setup, which
            // enables Save.
            isSelectedAutostageSetupChanged = true;
            UpdateBindings();
        }

        protected override void CreateCommands()
        {
            base.CreateCommands();
            DeleteAutostageStepCommand = new RelayCommand(async ex => await DeleteAutostageStep(ex), _ => true, "DeleteAutostageStepCommand");
            DeleteAutostageSetupCommand = new RelayCommand(_ => DeleteAutostageSetup(), _ => CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup != null, "DeleteAutostageSetupCommand");
            SaveAutostageSetupCommand = new RelayCommand(async _ => await SaveAutostageSetup(), b => CanSaveAutostageSetup, "SaveAutostageSetupCommand");
            EditAutostageSetupCommand = new RelayCommand(b => EditAutostageSetup(), b => true, "EditAutostageSetupCommand");
            AddAutostageSetupCommand = new RelayCommand(b => AddAutostageSetup(), b => true, "AddAutostageSetupCommand");
        }
        public void UpdateBindings()
        {
            OnPropertyChanged(nameof(IsAnyAutostageSetups));
            OnPropertyChanged(nameof(CanEditAutostageSetup));
            OnPropertyChanged(nameof(CanSaveAutostageSetup));
        }

        #endregion
        #region Commands

        //Delete Step
        [Loggable(Message = "ProjectExecution : Delete Autostage step", Severity = LoggingSeverity.Advisory)] public RelayCommand DeleteAutostageStepCommand { get; set; }
        private async Task DeleteAutostageStep(object step)
        {
            // Any parameter that is not an AutoStagingStep, including null, is ignored.
            if (!(step is AutoStagingStep stageStep)) return;
            await CalsaLin.ProjectExecution.Instance.DeleteAutostagingStep(stageStep);
        }

        //Delete Setup
        [Loggable(Message = "ProjectExecution : Delete Autostage Setup", Severity = LoggingSeverity.Advisory)] public RelayCommand DeleteAutostageSetupCommand { get; set; }
        private void DeleteAutostageSetup()
        {
            if (CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup == null) return;

            if (!UIComponents.StandardDialog.GenerateConfirmationDialog("Are you sure you want to Delete this Autostage setup configuration?\nYou will still need to save it to make the change to the config file.", true, window)) return;
            // Removal happens only in memory. This flag keeps Save enabled so the removal can be
            // written out, and the changed flag is cleared because the edited setup is no longer
            // selected.
            isAutostageSetupDeleted = true;
            AuditLogger.Info("Deleting " + CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup.Name + " Autostage setup from list.");

            CalsaLin.ProjectExecution.Instance.AvailableAutostageSetups.Remove(CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup);
            CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup = null;
            isSelectedAutostageSetupChanged = false;
            UpdateBindings();
        }

        //Save Setup
        [Loggable(Message = "ProjectExecution : Save Autostage Setup", Severity = LoggingSeverity.Advisory)] public RelayCommand SaveAutostageSetupCommand { get; set; }
        private async Task SaveAutostageSetup()
        {
            // With nothing selected, saving goes ahead only when a deletion is pending. The flags
            // are reset only when SaveCurrentConfiguration reports success, so after a failed save
            // the Save command stays available.
            if (CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup == null && !isAutostageSetupDeleted) return;
            if (await CalsaLin.SaveConfigFile.SaveCurrentConfiguration())
            {
                isSelectedAutostageSetupChanged = false;
                isAutostageSetupDeleted = false;
            }
            UpdateBindings();
        }

        //Edit Setup
        [Loggable(Message = "ProjectExecution : Edit Autostage Setup", Severity = LoggingSeverity.Advisory)] public RelayCommand EditAutostageSetupCommand { get; set; }
        private void EditAutostageSetup()
        {
            if (CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup == null) return;
            AutostageSetup autoStageSetup = UIComponents.StandardDialog.GenerateEditAutostageSetupDialog(CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup, window);
            // A null result means the dialog was dismissed; only a non-null result marks the
            // selection as changed.
            if (autoStageSetup == null) return;
            AuditLogger.Info("Editing " + CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup.Name + " Autostage setup.");
            isSelectedAutostageSetupChanged = true;
            UpdateBindings();
        }

        //Add New Setup
        [Loggable(Message = "ProjectExecution : Add new Autostage Setup", Severity = LoggingSeverity.Advisory)] public RelayCommand AddAutostageSetupCommand { get; set; }
        private void AddAutostageSetup()
        {
            CalsaLin.ProjectExecution.Instance.CreateNewAutostageSetup();
            // CreateNewAutostageSetup must leave the new setup selected, because if
            // SelectedAutostageSetup were null here, reading Name would throw
            // NullReferenceException.
            AuditLogger.Info("Adding new Autostage setup : " + CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup.Name + ".");
            isSelectedAutostageSetupChanged = true;
            UpdateBindings();
        }
        public bool IsAnyAutostageSetups { get => CalsaLin.ProjectExecution.Instance.AvailableAutostageSetups.Any(); }
        public bool CanEditAutostageSetup { get => IsAnyAutostageSetups && CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup != null; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as deleted OR all the other conditions.
        /// For example, after deleting the last setup IsAnyAutostageSetups is false, but
        /// isAutostageSetupDeleted is true, so Save stays enabled. With a setup selected but
        /// unchanged and no deletion pending, the result is false.
        /// </summary>
        public bool CanSaveAutostageSetup { get => isAutostageSetupDeleted || IsAnyAutostageSetups && CanEditAutostageSetup && CalsaLin.ProjectExecution.Instance.SelectedAutostageSetup != null && isSelectedAutostageSetupChanged; }

        #endregion
    }
}
