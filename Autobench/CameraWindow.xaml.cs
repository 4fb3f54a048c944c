/*
 * Hosts the camera workspace: the window gives each child panel (settings, region control,
 * microscope, auto staging and the display box) its own view model, and it keeps the region of
 * interest in step between the display box and the region controls. Region edits flow in both
 * directions. Dragging handles on the display box pushes coordinates into the region controls, and
 * typed values are pushed back into the display box. Reset, apply and binning reset requests from
 * the region controls are forwarded to the display and settings view models. Closing only hides
 * the window, so the same instance and its view models can be shown again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Autobench
{
    public partial class CameraWindow : Window
    {
        /// <summary>
        /// Bindable connection flag with a default of false.
        /// </summary>
        public static readonly DependencyProperty CameraConnectedProperty =
        DependencyProperty.Register(nameof(CameraConnected), typeof(bool), typeof(CameraWindow), new PropertyMetadata(false));

        public static readonly DependencyProperty LightSourceConnectedProperty =
        DependencyProperty.Register(nameof(LightSourceConnected), typeof(bool), typeof(CameraWindow), new PropertyMetadata(false));
        public CameraWindow()
        {
            InitializeComponent();
            // Each panel gets its own view model instance, so the panels share no view model state
            // through this window.
            DataContext = new CameraWindowViewModel();
            MainCameraSettings.DataContext = new CameraSettingsViewModel();
            MainCameraRoiControl.DataContext = new CameraRoiControlViewModel();
            MainMicroscopeControl.DataContext = new CameraMicroscopeControlViewModel();
            MainAutoStagingControl.DataContext = new CameraAutoStagingViewModel();
            MainCameraDisplay.DataContext = new CameraDisplayBoxViewModel();
            // Flags this display as the regular camera view.
            MainCameraDisplay.IsRegularCameraView = true;
            // Positioning waits for SourceInitialized because PresentationSource only exists once
            // the window handle has been created.
            SourceInitialized += (s, e) => OpenOnSecondScreen();
            GeneralServices.AuditLogger.Debug("Camera Window Created", "GENERAL");//Log Creationo of Camera Dialog	
        }

        // Opens the window on the second monitor
        private void OpenOnSecondScreen()
        {
            // With a single monitor, the window keeps its default position.
            if (System.Windows.Forms.Screen.AllScreens.Length > 1)
            {
                var secondScreen = System.Windows.Forms.Screen.AllScreens[1];
                var bounds = secondScreen.WorkingArea;

                // Get DPI scale for the window's current monitor
                var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                // The working area is in device pixels but Left and Top are in device-independent
                // units. At 150% scaling, M11 is 1.5, so a screen left edge of 1920 becomes Left =
                // 1280. If there is no source, a scale of 1.0 is used.
                double scale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;

                this.Left = bounds.Left / scale;
                this.Top = bounds.Top / scale;
            }
        }

        public void ReloadCameraWindow()
        {
            // Passes false only while the tab at index 4 is selected, and true on every other tab.
            MainCameraDisplay.ReloadCameraDisplay(CameraTabControl.SelectedIndex != 4);
        }

        // Hide MainCameraDisplay
        public void UnloadCameraWindow()
        {
            // The display is collapsed rather than removed, so ReloadCameraDisplay can bring it
            // back.
            MainCameraDisplay.Visibility = Visibility.Collapsed;
        }
        #region Event Handlers

        public bool CameraConnected
        {
            get => (bool)GetValue(CameraConnectedProperty);
            set => SetValue(CameraConnectedProperty, value);
        }

        public bool LightSourceConnected
        {
            get => (bool)GetValue(LightSourceConnectedProperty);
            set => SetValue(LightSourceConnectedProperty, value);
        }

        private void MainCameraDisplay_RoiDimensionsChanged(object sender, EventArgs e)
        {
            // This logic handles changes coming from visual dragging handles
            CameraDisplayBox? cameraDisplayBox = sender as CameraDisplayBox;
            // Ignores senders that are not a CameraDisplayBox.
            if (cameraDisplayBox == null) return;

            // Update the Text Boxes in MainCameraRoiControl
            MainCameraRoiControl.CameraRoiXStart = cameraDisplayBox.CameraRoiXStart;
            MainCameraRoiControl.CameraRoiXEnd = cameraDisplayBox.CameraRoiXEnd;
            MainCameraRoiControl.CameraRoiYStart = cameraDisplayBox.CameraRoiYStart;
            MainCameraRoiControl.CameraRoiYEnd = cameraDisplayBox.CameraRoiYEnd;
        }

        private void MainCameraRoi_RoiSettingsChanged(object sender, EventArgs e)
        {
            // This logic is handling changes coming from the Text Boxes in MainCameraRoiControl
            CameraRoiControl? mainCameraRoiControl = sender as CameraRoiControl;
            // Ignores senders that are not a CameraRoiControl.
            if (mainCameraRoiControl == null) return;

            // Update Dimensions in CameraDisplayBox
            MainCameraDisplay.UpdateRoiBounds(mainCameraRoiControl.CameraRoiXStart, mainCameraRoiControl.CameraRoiYStart, mainCameraRoiControl.CameraRoiXEnd, mainCameraRoiControl.CameraRoiYEnd);
        }

        private void MainCameraRoi_ResetRoi(object sender, EventArgs e)
        {
            MainCameraDisplay.ResetRoi();
        }

        /// <summary>
        /// A region is applied unbinned, so the settings go back to the first binning option.
        /// </summary>
        private void MainCameraRoi_ResetBinning(object sender, EventArgs e)
        {
            // Does nothing if the settings panel has no CameraSettingsViewModel.
            if (MainCameraSettings.DataContext is CameraSettingsViewModel settings)
            {
                settings.SelectedBinIndex = 0;
                // First throws if BinningOptions is empty.
                settings.SelectedBinSetting = CameraSettingsViewModel.BinningOptions.First().Value;
            }
        }

        private void MainCameraRoi_ApplyRoi(object sender, EventArgs e)
        {
            MainCameraDisplay.ApplyRoi();
        }

        // This stops the TextBoxes from remaining focused after clicking on any other UIElement
        private void MainCameraWindow_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Moving focus to the grid commits and deselects any text box being edited.
            mainCameraGrid.Focus();
        }
        #endregion

        private void MainCameraDisplay_HardDisconnectDetected(object sender, EventArgs e)
        {
            if (DataContext is CameraWindowViewModel viewModel)
            {
                // A hard disconnect reported by the display runs the same command as a
                // user-requested disconnect.
                viewModel.DisconnectCameraCommand.Execute(null);
            }
        }

        private void MainCameraWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the window alive so it can be shown again later.
            e.Cancel = true;
            this.Hide();
        }
    }
}
