/*
 * User control that exposes the run samples as a dependency property, forwards each new collection
 * to its view model, and empties that collection when the finish-run dialog reports a completed
 * run. Because RunComplete is static, the subscription keeps this control referenced until Dispose
 * removes it.
 */
using GeneralServices;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for PreparedSampleEdit.xaml
    /// </summary>
    public partial class PreparedSampleEdit : UserControl, IDisposable
    {
        /// <summary>
        /// The change callback pushes each newly bound collection into the view model.
        /// </summary>
        public static readonly DependencyProperty CurrentRunSamplesProperty = DependencyProperty.Register("CurrentRunSamples", typeof(ObservableCollection<PortalWebServer.Api.Data.Entities.RunSample>), typeof(PreparedSampleEdit), new PropertyMetadata(new PropertyChangedCallback(RunSamples_PropertyChanged)));

        public PreparedSampleEdit()
        {
            this.InitializeComponent();
            Dispose();
            FinishRunDialog.RunComplete += new EventHandler(ClearSamples);
        }

        public ObservableCollection<PortalWebServer.Api.Data.Entities.RunSample> CurrentRunSamples
        {
            get { return (ObservableCollection<PortalWebServer.Api.Data.Entities.RunSample>)GetValue(CurrentRunSamplesProperty); }
            set { SetValue(CurrentRunSamplesProperty, value); }
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private static void RunSamples_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not PreparedSampleEdit uc)
                return;
            // The DataContext must already be a PreparedSampleEditViewModel when the property
            // changes; any other object makes this cast throw.
            var vm = (PreparedSampleEditViewModel)uc.DataContext;
            vm.RunSamples = e.NewValue as ObservableCollection<PortalWebServer.Api.Data.Entities.RunSample>;
        }

        private void ClearSamples(object? sender, EventArgs e)
        {
            // This is the same collection object the view model holds, so clearing it raises its
            // CollectionChanged and refreshes HasRunSamples.
            CurrentRunSamples?.Clear();
        }

        public void Dispose()
        {
            // Removing a freshly created delegate works because delegates compare equal by target
            // and method.
            FinishRunDialog.RunComplete -= new EventHandler(ClearSamples);
            GC.SuppressFinalize(this);
        }
    }
}
