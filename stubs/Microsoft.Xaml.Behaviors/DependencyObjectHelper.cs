// Stands in for DependencyObjectHelper of Microsoft.Xaml.Behaviors (package Microsoft.Xaml.Behaviors.Wpf,
// not served here): walks from an element up its visual parents, taking the logical parent where an
// element has no visual one.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Microsoft.Xaml.Behaviors;

public static class DependencyObjectHelper
{
    public static IEnumerable<DependencyObject> GetSelfAndAncestors(this DependencyObject dependencyObject)
    {
        while (dependencyObject != null)
        {
            yield return dependencyObject;
            var visualParent = dependencyObject is Visual or Visual3D ? VisualTreeHelper.GetParent(dependencyObject) : null;
            dependencyObject = visualParent ?? LogicalTreeHelper.GetParent(dependencyObject);
        }
    }
}
