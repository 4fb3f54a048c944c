/*
 * User control that stores the test to display in a CurrentTest dependency property; its default
 * metadata has no change callback, so the property only holds whatever is bound to it.
 */
using PortalWebServer.Api.Data.Entities;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for TestSampleDisplay.xaml
    /// </summary>
    public partial class TestSampleDisplay : UserControl
    {
        public static readonly DependencyProperty CurrentTestProperty = DependencyProperty.Register("CurrentTest", typeof(Test), typeof(TestSampleDisplay), new PropertyMetadata());

        public TestSampleDisplay()
        {
            this.InitializeComponent();
        }

        public Test CurrentTest
        {
            get { return (Test)GetValue(CurrentTestProperty); }
            set { SetValue(CurrentTestProperty, value); }
        }
    }
}
