/*
 * Holds the event handlers for a pump setup resource dictionary. Each handler reads its pump or
 * device from the sender's DataContext and returns without action if the sender or the context has
 * another type. The syringe editor keeps its working state in pump.SelectedSyringe and in the
 * shared SyringeFactory.Instance fields NewInnerDiameter and NewPistonStroke.
 * EditSyringeButton_Click seeds that state, a type change resets it to the type's sizes, and
 * ApplySyringeButton_Click builds the pump's new syringe from it.
 */
using GeneralServices;
using CalsaLin;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Code-Behind Class for PumpSetupTemplate.xaml
    /// </summary>
    public partial class PumpSetupTemplate : ResourceDictionary
    {
        public PumpSetupTemplate() => InitializeComponent();

        private void AddAlertButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            if (button.DataContext is not IDeviceBase device)
                return;

            // Removing before adding keeps exactly one subscription of this handler however often
            // alerts are edited; the casts require the device to be a DeviceBase.
            if (StandardDialog.GenerateEditAlertDialog(device))
            {
                ((DeviceBase)device).AlertRaised -= DisplayAlert.DeviceSensor_AlertRaised;
                ((DeviceBase)device).AlertRaised += DisplayAlert.DeviceSensor_AlertRaised;
            }
        }

        private void PumpEditDisplay_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement display)
                return;

            if (display.DataContext is not PumpBase pump)
                return;
        }

        private void SyringeTypeCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not FrameworkElement combobox)
                return;

            if (combobox.DataContext is not PumpBase pump)
                return;

            if (!pump.SelectedSyringe.HasValue)
                return;

            // A syringe of the newly selected type is built only to read that type's stock
            // dimensions.
            var example = (Syringe)SyringeFactory.Instance.GenerateSyringeByType((SyringeConfig.EnumTypes)pump.SelectedSyringe.Value.Key);

            // These shared factory fields feed the editor, so a type change replaces any
            // hand-edited diameter and stroke with the type's values.
            SyringeFactory.Instance.NewInnerDiameter = example.InnerDiameter;
            SyringeFactory.Instance.NewPistonStroke = example.PistonStroke;
        }

        private void EditSyringeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            if (button.DataContext is not PumpBase pump)
                return;

            // When the menu item is clicked to show, set the current values to match the current syringe config if there is one set
            if (pump.CurrentSyringe != null)
            {
                // Picks the factory entry whose value matches the current syringe's model type, so
                // the type selector starts on the syringe in use.
                pump.SelectedSyringe = SyringeFactory.Instance.DeviceTypes.FirstOrDefault(dt => dt.Value == pump.CurrentSyringe.SyringeModelType);
                // Set after the selection, so if that selection change reaches
                // SyringeTypeCombobox_SelectionChanged and writes the type's stock sizes, the
                // current syringe's own values still win.
                SyringeFactory.Instance.NewInnerDiameter = pump.CurrentSyringe.InnerDiameter;
                SyringeFactory.Instance.NewPistonStroke = pump.CurrentSyringe.PistonStroke;
            }
        }

        /// <summary>
        /// The pump takes a syringe of the chosen type with the edited inner diameter and piston
        /// stroke, and the edit panel closes.
        /// </summary>
        private void ApplySyringeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            if (button.DataContext is not PumpBase pump || !pump.SelectedSyringe.HasValue)
                return;

            // The edited diameter and stroke override the type's stock sizes; nothing happens when
            // no type is selected.
            pump.CurrentSyringe = (Syringe)SyringeFactory.Instance.GenerateSyringeByType((SyringeConfig.EnumTypes)pump.SelectedSyringe.Value.Key,
                SyringeFactory.Instance.NewInnerDiameter, SyringeFactory.Instance.NewPistonStroke);
            pump.ToggleEditSyringeCommand.Execute(null);
        }

        private void TuneLoopButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            if (button.DataContext is not PumpBase pump)
                return;

            // Each click creates a new tuner with its own view model over the pump's PID object
            // and nickname.
            PIDTuner pidDisplay = new()
            {
                DataContext = new PIDTunerViewModel(pump.PID, pump.Nickname)
            };
            pidDisplay.Show();
        }

        /// <summary>
        /// Reference move
        /// </summary>
        private void RefMoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            if (button.DataContext is not PumpBase pump)
                return;

            var refMove = StandardDialog.GenerateConfirmationDialog("Are you sure you want to do a reference move?\nIf the proper precautions are not taken, damage could occur.");

            // The reference move command runs only when the user confirms the dialog.
            if (refMove)
            {
                pump.ReferenceMoveCommand.Execute(null);
            }
        }
    }
}
