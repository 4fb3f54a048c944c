/*
 * A WPF user control whose button handlers drive the run workflow through the shared
 * ProjectExecution.Instance object: they finish and start runs, start phases, change the operator,
 * add notes, edit run property values, start new logs and open hyperlinks. Finishing a run,
 * starting a run and starting a phase first refuse to go on while the auto time lapse is running.
 * Most handlers open a modal dialog through StandardDialog and change the shared state only after
 * the user confirms it. Finishing a run or starting a phase also stops any running image
 * acquisition afterwards and tells the user that recording was disabled.
 */
using GeneralServices;
using CalsaLin;
using Microsoft.Win32;
using PortalWebServer.Api.Data.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for ProjectInfoDisplay.xaml
    /// </summary>
    public partial class ProjectInfoDisplay : UserControl
    {
        public ProjectInfoDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Before showing the finish dialog, this checks that every required operator-entered test
        /// property has a value on the current run. For example, if properties A and B have no
        /// value, the message list is built as " A, B," and then trimmed to " A, B".
        /// </summary>
        public void FinishRun_Click(object sender, RoutedEventArgs e)
        {
            if (ProjectExecution.Instance.IsAutoTimeLapseRunning)
            {
                StandardDialog.GenerateInfoDialog("Please stop the Autostage Time Lapse before starting a new run.");
                return;
            }

            var projTestProperties = ProjectExecution.Instance.CurrentTest?.TestType?.TestTypeProperty;
            var runValues = ProjectExecution.Instance.CurrentRun?.RunPropertyValue;

            if (projTestProperties != null)
            {
                var missingOperatorValues = false;
                var missingOperatorValuesList = string.Empty;
                foreach (var testProp in projTestProperties)
                {
                    // Optional properties and those not entered by the operator never block
                    // finishing.
                    if (testProp.IsOptional || !testProp.IsOperatorValue)
                    {
                        continue;
                    }

                    // A property counts as missing if no run value has its PropertyId, or if the
                    // matching value is null. It also counts as missing when there is no current
                    // run, because runValues is then null.
                    if (runValues?.FirstOrDefault(rpv => rpv.PropertyId == testProp.PropertyId)?.Value == null)
                    {
                        missingOperatorValues = true;
                        missingOperatorValuesList = missingOperatorValuesList + " " + testProp.Property.Name + ",";
                    }
                }

                if (missingOperatorValues)
                {
                    // Only the trailing comma is removed, so the leading space stays inside the
                    // brackets.
                    missingOperatorValuesList = missingOperatorValuesList.TrimEnd(',');
                    StandardDialog.GenerateInfoDialog("Fill required Run Variables before finishing the Run.\nRemaining required Variables :[" + missingOperatorValuesList + "]");
                    return;
                }
            }

            // If the user cancels this dialog, nothing else runs, and any image acquisition keeps
            // going.
            if (!StandardDialog.GenerateProjectEditDialog<FinishRunDialog>("Finish Run", 700, 410))
            {
                return;
            }

            if (ProjectExecution.Instance.IsAcquisitionRunning)
            {
                ProjectExecution.Instance.StopImageAcquisition();
                StandardDialog.GenerateInfoDialog("Camera recording has been disabled.\nYou will need to restart the time lapse if you want to record images.");
            }

            // This re-reads the bound run chip value into the text block and then writes the
            // target back to its source.
            RunChipText.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
            RunChipText.GetBindingExpression(TextBlock.TextProperty)?.UpdateSource();
        }

        private void NewOperator_Click(object sender, RoutedEventArgs e)
        {
            var newOperator = StandardDialog.GenerateProjectEditDialog<NewPhaseOperatorDropDown>("Select New Operator");

            if (newOperator == true)
            {
                ProjectExecution.Instance.NewOperator();
            }
        }

        private void StartNewPhase_Click(object sender, RoutedEventArgs e)
        {
            if (ProjectExecution.Instance.IsAutoTimeLapseRunning)
            {
                StandardDialog.GenerateInfoDialog("Please stop the Autostage Time Lapse before starting a new Phase.");
                return;
            }

            var newPhase = StandardDialog.GenerateProjectEditDialog<NewPhaseDropDown>("Start New Phase");
            if (newPhase == true)
            {
                // The phase is started before acquisition is stopped, and null is passed as the
                // argument.
                ProjectExecution.Instance.StartNewPhase(null);
                if (ProjectExecution.Instance.IsAcquisitionRunning)
                {
                    ProjectExecution.Instance.StopImageAcquisition();
                    StandardDialog.GenerateInfoDialog("Camera recording has been disabled.\nYou will need to restart the time lapse if you want to record images.");
                }
            }
        }

        private void StartNewLog_Click(object sender, RoutedEventArgs e)
        {
            LoggingControl.StartNewLogs();
        }

        public void StartNewRun_Click(object sender, RoutedEventArgs e)
        {
            // This message does not return, so the handler still reaches the time lapse check.
            // With no bench and a running time lapse, the user sees both messages. The bench test
            // below keeps the new run dialog from opening.
            if (ProjectExecution.Instance.SelectedBenchId == null)
            {
                StandardDialog.GenerateInfoDialog("Please select a bench in the Advanced Tab.");
            }

            if (ProjectExecution.Instance.IsAutoTimeLapseRunning)
            {
                StandardDialog.GenerateInfoDialog("Please stop the Autostage Time Lapse before starting a new Run.");
                return;
            }

            if (ProjectExecution.Instance.SelectedBenchId != null && StandardDialog.GenerateProjectEditDialog<NewRunDropDown>("Start New Run", null, 500) == true)
            {
                // Each run started from here uses the MeterChip finish option.
                ProjectExecution.Instance.StartNewRun(FinishRunChipOption.MeterChip);
            }
        }

        private void AddPhaseNote_Click(object sender, RoutedEventArgs e)
        {
            // The note is always keyed to the current phase. A Run key is added only when a
            // current run exists.
            var noteContext = new Dictionary<string, long>() { { "Phase", ProjectExecution.Instance.CurrentPhase.PhaseId } };
            if (ProjectExecution.Instance.CurrentRun?.RunId != null)
                noteContext.Add("Run", ProjectExecution.Instance.CurrentRun.RunId);

            // The audit entry is written only when the note dialog is confirmed.
            if (StandardDialog.GenerateNoteDialog(noteContext) == true)
                GeneralServices.AuditLogger.Info("Creating Note", LogCategories.GENERAL);
        }

        // This opens a separate dialog window to edit the run values.
        private void RunValuesButton_Click(object sender, RoutedEventArgs e)
        {
            var projTestProperties = ProjectExecution.Instance.CurrentTest?.TestType?.TestTypeProperty;
            var runValues = ProjectExecution.Instance.CurrentRun?.RunPropertyValue;

            if (projTestProperties == null)
            {
                StandardDialog.GenerateInfoDialog("Test does not have any Values or there is no Test currently loaded");
                return;
            }

            // runValues may be null here when no run is loaded, and it is passed on as is.
            var values = StandardDialog.GenerateRunTypePropertyDialog("Edit the Run Properties", projTestProperties, runValues);
            // A null result means the dialog was cancelled, so no values are saved.
            if (values != null)
            {
                ProjectExecution.Instance.SetRunPropertyValues(values);
            }
        }

        private void HandleLinkClick(object sender, RoutedEventArgs e)
        {
            // The event is marked handled according to the result LaunchHyperlink returns.
            e.Handled = HALib.LaunchHyperlink(((Hyperlink)sender).NavigateUri);
        }
    }
}
