using CalsaLin;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// A Button Subclass handling web hyperlinks
    /// </summary>
    public class HyperlinkButton : Button, IDisposable
    {
        public static readonly DependencyProperty HyperlinkUriProperty
            = DependencyProperty.Register(nameof(HyperlinkUri), typeof(Uri), typeof(HyperlinkButton), new PropertyMetadata(null));

        static HyperlinkButton()
        {
            // Points theme style lookup at HyperlinkButton so its own default style applies
            // instead of Button's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HyperlinkButton), new FrameworkPropertyMetadata(typeof(HyperlinkButton)));
        }

        /// <summary>
        /// Event Handling for clicks
        /// </summary>
        protected override void OnClick()
        {
            // The base call raises Click and runs any Command before the link is launched.
            base.OnClick();
            HALib.LaunchHyperlink(HyperlinkUri);
        }

        public Uri HyperlinkUri
        {
            get => (Uri)GetValue(HyperlinkUriProperty);
            set => SetValue(HyperlinkUriProperty, value);
        }

        #region Dispose

        /// <summary>
        /// IDisposable implementation: removes all event handlers and suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            // WPF does not call Dispose on controls, so whoever owns the button must call it.
            GeneralServices.EventHelper.RemoveAllEventHandlers(this);

            // Suppress the finalizer since all objects are explicitly disposed.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
