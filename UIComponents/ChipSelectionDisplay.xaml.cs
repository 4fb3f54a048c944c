/*
 * Hosts the chip selection view and exposes the test it shows as a bindable CurrentTest property;
 * the constructor only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using PortalWebServer.Api.Data.Entities;

namespace UIComponents
{
    public partial class ChipSelectionDisplay : UserControl
    {
        /// <summary>
        /// Registered with empty metadata, so CurrentTest defaults to null and no change callback
        /// runs.
        /// </summary>
        public static readonly DependencyProperty CurrentTestProperty =
            DependencyProperty.Register(nameof(CurrentTest), typeof(Test),
                typeof(ChipSelectionDisplay),
                new PropertyMetadata());

        public Test CurrentTest
        {
            get
            {
                return (Test)GetValue(CurrentTestProperty);
            }
            set
            {
                SetValue(CurrentTestProperty, value);
            }
        }

        public ChipSelectionDisplay()
        {
            InitializeComponent();
        }
    }
}
