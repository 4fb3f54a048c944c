/*
 * Chooses the data template for a prepared-sample ingredient: PreparedSampleTemplate when it
 * refers to a prepared sample, otherwise SampleTemplate for a plain sample, and no template when
 * it has neither.
 */
using PortalWebServer.Api.Data.Entities;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    public class PreparedSampleIngredientTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;

            if (item is not PreparedSampleIngredient sampleIngredient)
                return null;

            // The prepared sample is checked first, so an ingredient with both set gets the
            // prepared-sample template.
            if (sampleIngredient.PreparedSample is not null)
            {
                // FindResource searches upward from the container and throws when the key is
                // missing.
                return element!.FindResource("PreparedSampleTemplate") as DataTemplate;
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
