/*
 * Chooses the data template for a target-sample ingredient, preferring TargetSampleTemplate when a
 * target sample is set, then SampleTemplate for a plain sample, and null otherwise.
 */
using PortalWebServer.Api.Data.Entities;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    public class TargetSampleIngredientTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;

            if (item is not TargetSampleIngredient sampleIngredient)
                return null;

            // TargetSample is checked first, so an ingredient with both set shows the
            // target-sample template.
            if (sampleIngredient.TargetSample is not null)
            {
                return element!.FindResource("TargetSampleTemplate") as DataTemplate;
            }
            else if (sampleIngredient.Sample is not null)
            {
                return element!.FindResource("SampleTemplate") as DataTemplate;
            }
            else
            {
                return null;
            }
        }
    }
}
