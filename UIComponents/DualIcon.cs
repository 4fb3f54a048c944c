/*
 * Gives a content control three styleable dependency properties: a required primary icon kind, an
 * optional secondary icon kind and a margin for the primary icon. There is no drawing logic here,
 * so a template or style has to read these properties.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// A ContentControl Subclass handling display of two overlaid icons
    /// </summary>
    public class DualIcon : ContentControl
    {
        /// <summary>
        /// The default primary kind is written as a raw enum number, so it tracks the numbering of
        /// PackIconKind rather than a named member.
        /// </summary>
        public static readonly DependencyProperty PrimaryIconProperty
            = DependencyProperty.Register(nameof(PrimaryIcon), typeof(PackIconKind), typeof(DualIcon), new PropertyMetadata((PackIconKind)4910));

        /// <summary>
        /// Nullable and null by default, unlike PrimaryIcon, which always holds a kind.
        /// </summary>
        public static readonly DependencyProperty SecondaryIconProperty
            = DependencyProperty.Register(nameof(SecondaryIcon), typeof(PackIconKind?), typeof(DualIcon), new PropertyMetadata(default(PackIconKind?)));

        /// <summary>
        /// Defaults to a Thickness of zero on all four sides.
        /// </summary>
        public static readonly DependencyProperty PrimaryMarginProperty
            = DependencyProperty.Register(nameof(PrimaryMargin), typeof(System.Windows.Thickness), typeof(DualIcon), new PropertyMetadata(new System.Windows.Thickness()));

        public PackIconKind PrimaryIcon
        {
            get => (PackIconKind)GetValue(PrimaryIconProperty);
            set => SetValue(PrimaryIconProperty, value);
        }

        public PackIconKind? SecondaryIcon
        {
            get => (PackIconKind?)GetValue(SecondaryIconProperty);
            set => SetValue(SecondaryIconProperty, value);
        }

        public System.Windows.Thickness PrimaryMargin
        {
            get => (System.Windows.Thickness)GetValue(PrimaryMarginProperty);
            set => SetValue(PrimaryMarginProperty, value);
        }
    }
}
