/*
 * Holds the event handlers for a temperature controller group setup resource dictionary. The
 * group, or a controller row, comes from the DataContext of the control that raised the event.
 * After each load, add or remove, the list of controllers still available is rebuilt through
 * HardwareAbstraction. Add and remove then raise a property change for ControlGroup, so bindings
 * to the group's controllers read it again.
 */
using GeneralServices;
using CalsaLin;
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Code-Behind Class for TemperatureControllerSetupTemplate.xaml
    /// </summary>
    public partial class TemperatureControllerSetupTemplate : ResourceDictionary
    {
        public TemperatureControllerSetupTemplate() => InitializeComponent();

        private void AddAlertButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            if (button.DataContext is not IDeviceBase device)
                return;

            // Removing before adding keeps exactly one subscription of this handler; the casts
            // require the device to be a DeviceBase.
            if (StandardDialog.GenerateEditAlertDialog(device))
            {
                ((DeviceBase)device).AlertRaised -= DisplayAlert.DeviceSensor_AlertRaised;
                ((DeviceBase)device).AlertRaised += DisplayAlert.DeviceSensor_AlertRaised;
            }
        }

        private void TempGroupMainGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement mainGrid)
                return;

            if (mainGrid.DataContext is not TemperatureControlGroup group)
                return;

            UpdateAvailableTempControllers(group);
        }

        private static void UpdateAvailableTempControllers(TemperatureControlGroup group)
        {
            HardwareAbstraction.UpdateAvailableTempControllers(group);
        }

        private void AddControllerButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            if (button.DataContext is not TemperatureControlGroup group)
                return;

            // Without a selection in the picker there is nothing to add, so the click is ignored.
            if (group.SelectedTempController == null)
                return;

            group.AddControllerWithUpdate(group.SelectedTempController);
            // Refreshed after the add, so the controller just added is judged against the group's
            // new contents.
            UpdateAvailableTempControllers(group);
            group.OnPropertyChanged(nameof(group.ControlGroup));
        }

        private void RemoveTempButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement button)
                return;

            // A remove button sits in a row whose context is the controller, not the group.
            if (button.DataContext is not ITemperatureController tempController)
                return;

            // Dancing the dependency dance...
            var listView = button.GetSelfAndAncestors().FirstOrDefault(a => a is ListView);
            if (listView == null)
                return;

            if (listView is not FrameworkElement mainGrid)
                return;

            if (mainGrid.DataContext is not TemperatureControlGroup group)
                return;

            // Finally...
            group.RemoveController(tempController);
            // As with adding, the available list and the ControlGroup notification follow the
            // removal, so both reflect the smaller group.
            UpdateAvailableTempControllers(group);
            group.OnPropertyChanged(nameof(group.ControlGroup));
        }
    }
}
