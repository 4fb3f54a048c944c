/*
 * Shows a recipe as phases, steps and property values, and keeps their IsSelected flags in line
 * with whichever step, variable or device is set through its dependency properties. Each change
 * callback walks every phase and step of CurrentRecipe, clears flags and marks the matching items
 * and their parents. Because each walk rewrites the phase and step flags, the property set last
 * decides the highlighting. The control also listens for base unit changes and re-raises change
 * notifications on every property value, so unit-dependent bindings refresh.
 */
using CalsaLin;
using PortalWebServer.Api.Data.Entities;
using System;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

public partial class RecipeTreeViewer: UserControl
{
    public RecipeTreeViewer()
    {
        InitializeComponent();
        // Base unit changes reach each instance through this static event.
        Units.BaseUnitsChanged += Units_BaseUnitsChanged;
    }

    private void Units_BaseUnitsChanged(object sender, EventArgs e)
    {
        // Invoke runs the walk synchronously on the control's dispatcher thread, where the
        // bindings live.
        Dispatcher.Invoke(() =>
        {
            if (CurrentRecipe is null)
                return;

            foreach (var phase in CurrentRecipe?.RecipePhase)
            {
                foreach (var step in phase.RecipeStep)
                {
                    foreach(var variable in step.RecipeStepPropertyValue)
                    {
                        // Only these four names are re-announced; each must match a property on
                        // RecipeStepPropertyValue for its binding to re-read.
                        variable.OnPropertyChanged("ConvertedValue");
                        variable.OnPropertyChanged("DisplayUnitSymbol");
                        variable.OnPropertyChanged("NumericValue");
                        variable.OnPropertyChanged("DisplayNumericValueString");
                    }
                }
            }
        });
    }

    #region RecipeTreeViewer.CurrentRecipe Dependency Property
    public Recipe CurrentRecipe
    {
        get => (Recipe)GetValue(CurrentRecipeProperty);
        set => SetValue(CurrentRecipeProperty, value);
    }

    public static readonly DependencyProperty CurrentRecipeProperty =
        DependencyProperty.Register("CurrentRecipe", typeof(Recipe), typeof(RecipeTreeViewer), new PropertyMetadata(Recipe_PropertyChanged));

    private static void Recipe_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not RecipeTreeViewer treeViewer)
            return;

        if (treeViewer.CurrentRecipe is null)
            return;
    }
    #endregion

    #region RecipeTreeViewer.CurrentRecipeStep Dependency Property
    public RecipeStep CurrentRecipeStep
    {
        get => (RecipeStep)GetValue(CurrentRecipeStepProperty);
        set => SetValue(CurrentRecipeStepProperty, value);
    }

    public static readonly DependencyProperty CurrentRecipeStepProperty =
        DependencyProperty.Register("CurrentRecipeStep", typeof(RecipeStep), typeof(RecipeTreeViewer), new PropertyMetadata(RecipeStep_PropertyChanged));

    private static void RecipeStep_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not RecipeTreeViewer treeViewer)
            return;

        // Both the step and the recipe must be set; setting the step to null leaves the earlier
        // highlighting in place.
        if (treeViewer.CurrentRecipeStep is null || treeViewer.CurrentRecipe is null)
            return;

        foreach (var phase in treeViewer.CurrentRecipe?.RecipePhase)
        {
            // A phase is cleared first and set again only when one of its steps matches, so after
            // the walk only phases holding the step are selected.
            phase.IsSelected = false;
            foreach (var step in phase.RecipeStep)
            {
                // Variable highlights left by an earlier variable selection are cleared in every
                // step.
                foreach (var variable in step.RecipeStepPropertyValue)
                    variable.IsSelected = false;

                // Steps are matched by RecipeStepId rather than by reference, so a different
                // object with the same id still marks the step in this recipe.
                if (step.RecipeStepId != treeViewer.CurrentRecipeStep.RecipeStepId)
                {
                    step.IsSelected = false;
                }
                else
                {
                    step.IsSelected = true;
                    phase.IsSelected = true;
                }
            }
        }
    }
    #endregion

    #region RecipeTreeViewer.SelectedRecipeVariable Dependency Property
    public RecipeStepPropertyValue SelectedRecipeVariable
    {
        get => (RecipeStepPropertyValue)GetValue(SelectedRecipeVariableProperty);
        set => SetValue(SelectedRecipeVariableProperty, value);
    }

    public static readonly DependencyProperty SelectedRecipeVariableProperty =
        DependencyProperty.Register("SelectedRecipeVariable", typeof(RecipeStepPropertyValue), typeof(RecipeTreeViewer), new PropertyMetadata(SelectedRecipeStepVariable_PropertyChanged));

    private static void SelectedRecipeStepVariable_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not RecipeTreeViewer treeViewer)
            return;

        // A null new value returns before any flag is touched, so clearing the selection keeps the
        // old highlights.
        if (treeViewer.CurrentRecipe is null || e.NewValue is null)
            return;

        // IsOpened is set before the walk and is not cleared anywhere in this control.
        treeViewer.CurrentRecipe.IsOpened = true;
        foreach (var phase in treeViewer.CurrentRecipe?.RecipePhase)
        {
            phase.IsSelected = false;
            foreach (var step in phase.RecipeStep)
            {
                step.IsSelected = false;
                foreach(var variable in step.RecipeStepPropertyValue)
                {
                    // Values without a variable name are skipped, so their IsSelected flag keeps
                    // whatever it held before.
                    if (string.IsNullOrEmpty(variable.Variable)) 
                        continue;

                    // A match needs the same unit type and the same name ignoring case, so "Temp"
                    // and "temp" match when their UnitTypeId is equal, including when both have no
                    // unit and so both give null.
                    var unitTypeId = variable.Property.Unit?.UnitTypeId;
                    var selectedVariableUnitTypeId = treeViewer.SelectedRecipeVariable.Property.Unit?.UnitTypeId;
                    if (unitTypeId == selectedVariableUnitTypeId && variable.Variable.ToLower() == treeViewer.SelectedRecipeVariable.Variable.ToLower())
                    {
                        variable.IsSelected = true;
                        step.IsSelected = true;
                        phase.IsSelected = true;
                        // continue skips the reset below; once one variable marks a step and its
                        // phase, later non-matching variables in them do not unmark them.
                        continue;
                    }

                    variable.IsSelected = false;
                }
            }
        }
    }
    #endregion

    #region RecipeTreeViewer.SelectedRecipeDevice Dependency Property
    public RecipeDeviceType SelectedRecipeDevice
    {
        get => (RecipeDeviceType)GetValue(SelectedRecipeDeviceProperty);
        set => SetValue(SelectedRecipeDeviceProperty, value);
    }

    public static readonly DependencyProperty SelectedRecipeDeviceProperty =
        DependencyProperty.Register("SelectedRecipeDevice", typeof(RecipeDeviceType), typeof(RecipeTreeViewer), new PropertyMetadata(SelectedRecipeDevice_PropertyChanged));

    private static void SelectedRecipeDevice_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not RecipeTreeViewer treeViewer)
            return;

        // A null device or missing recipe returns early, leaving all flags as they were.
        if (e.NewValue is null || treeViewer.CurrentRecipe is null)
            return;

        foreach (var phase in treeViewer.CurrentRecipe?.RecipePhase)
        {
            phase.IsSelected = false;
            foreach (var step in phase.RecipeStep)
            {
                // Steps without a device type are never selected, while every step whose
                // RecipeDeviceTypeId matches is, so several steps and phases can be selected at
                // once.
                if (step.RecipeDeviceType is null)
                    step.IsSelected = false;
                else if (step.RecipeDeviceType.RecipeDeviceTypeId == treeViewer.SelectedRecipeDevice.RecipeDeviceTypeId)
                {
                    step.IsSelected = true;
                    phase.IsSelected = true;
                }
                else
                    step.IsSelected = false;

                // Variable highlights are cleared in all steps, matched or not.
                foreach (var variable in step.RecipeStepPropertyValue)
                {
                    variable.IsSelected = false;
                }
            }
        }
    }

    #endregion
}
