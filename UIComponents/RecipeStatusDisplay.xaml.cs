/*
 * A user control whose code-behind only loads its markup and exposes SelectedRecipeDisplay, an
 * integer dependency property that bindings can set.
 */
using PortalWebServer.Api.Data.Entities;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

public partial class RecipeStatusDisplay : UserControl
{
    #region RecipeStatusDisplay.SelectedRecipeDisplay Dependency Property
    public int SelectedRecipeDisplay
    {
        get => (int)GetValue(SelectedRecipeDisplayProperty);
        set => SetValue(SelectedRecipeDisplayProperty, value);
    }

    /// <summary>
    /// Registered with a default of 0, so the control reads 0 until something sets or binds it.
    /// </summary>
    public static readonly DependencyProperty SelectedRecipeDisplayProperty =
        DependencyProperty.Register("SelectedRecipeDisplay", typeof(int), typeof(RecipeStatusDisplay), new PropertyMetadata(0));

    #endregion

    public RecipeStatusDisplay()
    {
        InitializeComponent();
    }
}
