/*
 * Picks a display template for a recipe step property value in a fixed order: a sequence property
 * first, then a value with a named variable, then a static value that is not a number, and finally
 * a static numeric value.
 */
using CalsaLin;
using PortalWebServer.Api.Data.Entities;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

public class RecipeStepVariableTemplateSelector : DataTemplateSelector
{
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        var element = container as FrameworkElement;

        if(item is not RecipeStepPropertyValue propertyValue)
            return null;

        if(StepParameters.SequencePropertyIds.Contains(propertyValue.PropertyId))
        {
            return element.FindResource("RecipeStepStaticNumericListTemplate") as DataTemplate;
        }

        // A non-empty Variable is checked before Value, so a value tied to a variable gets the
        // variable template even when Value parses as a number.
        if (!string.IsNullOrEmpty(propertyValue.Variable))
        {
            return element.FindResource("RecipeStepVariableTemplate") as DataTemplate;
        }

        // Value is tried as a double, so "12.5" falls through to the numeric template while "abc",
        // an empty string or null get the string template.
        if (!double.TryParse(propertyValue.Value, out _))
        {
            return element.FindResource("RecipeStepStaticStringTemplate") as DataTemplate;
        }

        return element.FindResource("RecipeStepStaticNumericTemplate") as DataTemplate;
    }
}
