/*
 * Code-behind for the auto-staging panel. It exposes three connection flags as dependency
 * properties, each defaulting to true, so markup can bind them. The start button is forwarded to
 * the shared ProjectExecution time-lapse command. On load the control hands its window to the view
 * model for dialog ownership and, on the first load only, reloads the autostage setup
 * configurations.
 */
using Syncfusion.Windows.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace Autobench
{
    /// <summary>
    /// Interaction logic for CameraAutoStaging.xaml
    /// </summary>
    public partial class CameraAutoStaging : UserControl
    {
        public static readonly DependencyProperty CameraConnectedProperty = DependencyProperty.Register("CameraConnected", typeof(bool),
            typeof(CameraAutoStaging),
            new PropertyMetadata(true));

        public static readonly DependencyProperty MicroscopeConnectedProperty = DependencyProperty.Register("MicroscopeConnected", typeof(bool),
            typeof(CameraAutoStaging),
            new PropertyMetadata(true));

        public static readonly DependencyProperty LightSourceConnectedProperty = DependencyProperty.Register("LightSourceConnected", typeof(bool),
            typeof(CameraAutoStaging),
            new PropertyMetadata(true));

        public CameraAutoStaging()
        {
            InitializeComponent();
        }

        public bool CameraConnected
        {
            get { return (bool)GetValue(CameraConnectedProperty); }
            set { SetValue(CameraConnectedProperty, value); }
        }

        public bool MicroscopeConnected
        {
            get { return (bool)GetValue(MicroscopeConnectedProperty); }
            set { SetValue(MicroscopeConnectedProperty, value); }
        }

        public bool LightSourceConnected
        {
            get { return (bool)GetValue(LightSourceConnectedProperty); }
            set { SetValue(LightSourceConnectedProperty, value); }
        }

        #region Autostage code behind

        /// <summary>
        /// Loaded can fire again whenever the control re-enters the visual tree, e.g. when its tab
        /// is reselected; this flag limits the configuration reload to the first time.
        /// </summary>
        bool isFirstTimeLoading = true;
        private void StartAutostageTimeLapseButton_Click(object sender, RoutedEventArgs e)
        {
            // The start is abandoned when the project readiness check fails, so the time-lapse
            // command never runs on a project that is not ready, nor when the command cannot
            // start (a series already running, no steps, camera or microscope).
            var start = CalsaLin.ProjectExecution.Instance.StartAutoStageTimeLapseCommand;
            // CanExecute is tested first, so when the command cannot run the readiness check is
            // never called.
            if (!start.CanExecute(null) || !UIComponents.UIHelper.CheckProjectIsReadyStartup(true)) return;

            start.Execute(null);
        }

        private void MainAutoStagingControl_Loaded(object sender, RoutedEventArgs e)
        {
            CameraAutoStagingViewModel autostageContext = this.DataContext as CameraAutoStagingViewModel;
            if (autostageContext != null)
            {
                // Stored so the delete confirmation and edit dialogs in the view model open over
                // this window.
                autostageContext.window = Window.GetWindow(this);
            }
            if (isFirstTimeLoading)
            {
                isFirstTimeLoading = false;
                CalsaLin.ProjectExecution.Instance.ReloadAutostageSetupConfigurations();
            }
        }

        #endregion
    }
}
