/*
 * Lets the camera history view model refresh only while this page is visible, by copying each
 * visibility change onto the model's CanRefresh flag.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Controls.Input;
using UIComponents;

namespace Autobench
{
    /// <summary>
    /// Interaction logic for CameraHistoryPage.xaml
    /// </summary>
    public partial class CameraHistoryPage : Page
    {
        public CameraHistoryPage()
        {
            this.InitializeComponent();
        }

        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Does nothing when the DataContext is null or is not a CameraHistoryViewModel.
            if (this.DataContext is CameraHistoryViewModel viewModel && e.NewValue is bool visible)
            {
                viewModel.CanRefresh = visible;
            }
        }
    }
}
