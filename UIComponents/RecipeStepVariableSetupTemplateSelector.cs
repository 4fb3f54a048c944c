/*
 * Chooses the setup template for a recipe step property value: sequence properties get the
 * sequence template, every other property value gets the numeric one, and any other item gets no
 * template.
 */
using CalsaLin;
using PortalWebServer.Api.Data.Entities;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

public class RecipeStepVariableSetupTemplateSelector : DataTemplateSelector
{
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        var element = container as FrameworkElement;

        if(item is not RecipeStepPropertyValue variable)
            return null;

        // Only the PropertyId decides, through StepParameters.SequencePropertyIds.
        if(StepParameters.SequencePropertyIds.Contains(variable.PropertyId))
        {
            return element.FindResource("RecipeSequenceVariableTemplate") as DataTemplate;
        }

        return element.FindResource("RecipeNumericVariableTemplate") as DataTemplate;
    }
}
