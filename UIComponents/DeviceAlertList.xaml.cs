/*
 * Shows a collection of system alerts passed in through the AlertList dependency property, which
 * the XAML layout loaded by the constructor binds to.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using GeneralServices;

namespace UIComponents
{
    public partial class DeviceAlertList : UserControl
    {
        /// <summary>
        /// Empty metadata: AlertList starts null, and only replacing the whole collection raises a
        /// property change here.
        /// </summary>
        public static readonly DependencyProperty AlertListProperty =
            DependencyProperty.Register(nameof(AlertList), typeof(ObservableCollection<ISystemAlert>),
                typeof(DeviceAlertList),
                new PropertyMetadata());

        public ObservableCollection<ISystemAlert> AlertList
        {
            get => (ObservableCollection<ISystemAlert>)GetValue(AlertListProperty);
            set
            {
                SetValue(AlertListProperty, value);
            }
        }

        public DeviceAlertList()
        {
            InitializeComponent();
        }
    }
}
