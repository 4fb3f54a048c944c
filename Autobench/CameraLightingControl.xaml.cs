using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalsaLin;
using GeneralServices;

namespace Autobench
{
    /// <summary>
    /// The light source panel of the camera window: the light source mode that image acquisition
    /// follows (ProjectExecution.LightSourceMode), and the lamp and shutter of the first connected
    /// light source.
    /// </summary>
    public partial class CameraLightingControl : UserControl
    {
        /// <summary>
        /// Each mode once (the enum also holds other names for the same values), with its description.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<LightSourceMode, string>> LightModes { get; } =
            Enum.GetValues<LightSourceMode>().Distinct().Select(m => new KeyValuePair<LightSourceMode, string>(m, m.Description())).ToList();

        public CameraLightingControl()
        {
            InitializeComponent();
            LightModeBox.ItemsSource = LightModes;
            DataContext = ProjectExecution.Instance;
            HardwareAbstraction.Instance.ConnectedLightSources.CollectionChanged += (s, e) => Dispatcher.Invoke(UpdateLightSource);
            UpdateLightSource();
        }

        private static ILightSource Light => HardwareAbstraction.Instance.ConnectedLightSources.FirstOrDefault();

        /// <summary>
        /// Shows the first light source; its lamp and shutter can be worked unless the mode is
        /// Always_Off.
        /// </summary>
        private void UpdateLightSource()
        {
            LightSourcePanel.DataContext = Light;
            LightSourcePanel.IsEnabled = Light != null && ProjectExecution.Instance.LightSourceMode != LightSourceMode.Always_Off;
        }

        /// <summary>
        /// Always_On turns the lamp on and opens the shutter, Always_Off closes the shutter and turns
        /// the lamp off; the other modes leave the light as it is (acquisition works the shutter in
        /// Shutter_On_Acq and PULSE).
        /// </summary>
        private void LightModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LightModeBox.SelectedValue is not LightSourceMode mode) return;
            var light = Light;
            if (light != null && mode == LightSourceMode.Always_On)
            {
                light.TurnLampOn();
                light.OpenShutter();
            }
            else if (light != null && mode == LightSourceMode.Always_Off)
            {
                light.CloseShutter();
                light.TurnLampOff();
            }
            AuditLogger.Info($"Light source mode: {mode.Description()}", "LIGHT");
            LightSourcePanel.IsEnabled = light != null && mode != LightSourceMode.Always_Off;
        }

        private void LampButton_Click(object sender, RoutedEventArgs e)
        {
            var light = Light;
            if (light == null) return;
            bool done = light.Lamp ? light.TurnLampOff() : light.TurnLampOn();
            if (!done) ErrorLogger.Warning($"{light.Nickname}: the lamp did not switch", null, "LIGHT");
        }

        private void ShutterButton_Click(object sender, RoutedEventArgs e)
        {
            var light = Light;
            if (light == null) return;
            if (light.Shutter) light.CloseShutter();
            else light.OpenShutter();
        }
    }
}
