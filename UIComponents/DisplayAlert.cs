/*
 * Dialog content that shows one alert from a device and acknowledges it on submit. The constructor
 * sets DataContext to the control itself, so the XAML binds straight to DisplayDevice and Alert.
 * The static DeviceSensor_AlertRaised handler is the entry point: it filters alerts, records each
 * display and opens this dialog on the UI thread.
 */
using GeneralServices;
using CalsaLin;

namespace UIComponents
{
    public partial class DisplayAlert : IDialogControl

    {

        #region dependency properties

        public static readonly System.Windows.DependencyProperty DisplayDeviceProperty =
            System.Windows.DependencyProperty.Register(nameof(DisplayDevice), typeof(IDeviceBase),
                typeof(UIComponents.DisplayAlert),
                new System.Windows.PropertyMetadata());

        public IDeviceBase DisplayDevice
        {
            get
            {
                return (IDeviceBase)GetValue(DisplayDeviceProperty);
            }
            set
            {
                SetValue(DisplayDeviceProperty, value);
            }
        }

        public static readonly System.Windows.DependencyProperty AlertProperty =
            System.Windows.DependencyProperty.Register(nameof(Alert), typeof(ISystemAlert),
                typeof(UIComponents.DisplayAlert),
                new System.Windows.PropertyMetadata());

        public ISystemAlert Alert
        {
            get
            {
                return (ISystemAlert)GetValue(AlertProperty);
            }
            set
            {
                SetValue(AlertProperty, value);
            }
        }

        #endregion


        #region IDialogBase

        /// <summary>
        /// Submit is always allowed; assigned values are discarded.
        /// </summary>
        public bool CanSubmit
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        public void Submit()
        {
            Alert.IsAcknowledged = true;
        }

        /// <summary>
        /// Cancelling leaves the alert unacknowledged.
        /// </summary>
        public void Cancel()
        {
        }

        #endregion

        public DisplayAlert()
        {
            InitializeComponent();
            DataContext = this;
        }

        public static void DeviceSensor_AlertRaised(object sender, RaisedAlertEventArgs e)
        {
            // Alerts that CanDisplayAlert rejects open nothing; for the rest, AddDisplayedAlert is
            // recorded before the dialog opens.
            if (!e.Alert.CanDisplayAlert())
                return;

            // Dispatcher.Invoke runs the dialog call synchronously on the UI thread, so the
            // raising thread waits for it. A sender that is not an IDeviceBase reaches the dialog
            // as null.
            e.Alert.AddDisplayedAlert();

            // Create the pop-up
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                StandardDialog.GenerateAlertDisplayDialog(sender as IDeviceBase, e.Alert, null));
        }

        
    }
}
