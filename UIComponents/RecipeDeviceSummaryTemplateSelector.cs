/*
 * Chooses a compact WPF DataTemplate for each device in a recipe summary by matching the item's
 * integer DeviceTypeId against DeviceTypes values. Items that are not IDeviceBase get null. Listed
 * device kinds map to specific resource keys found through the container's FindResource, and every
 * other type falls back to MinimalDeviceDataTemplate.
 */
using CalsaLin;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    public class RecipeDeviceSummaryTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;

            if (item is not IDeviceBase DeviceBaseViewElement)
                return null;

            switch (DeviceBaseViewElement.DeviceTypeId)
            {
                // Strain controllers and manifolds with strain fall through to one return and
                // share the pressure template.
                case (Int32)DeviceTypes.STRAINCONTROLLER:
                case (Int32)DeviceTypes.MANIFOLDWITHSTRAIN:
                    return element.FindResource("MinimalPressureDataTemplate") as DataTemplate;
                case (Int32)DeviceTypes.FLUIGENT:
                    return element.FindResource("MinimalPumpDataTemplate") as DataTemplate;
                case (Int32)DeviceTypes.VALVE:
                    return element.FindResource("MinimalValveDataTemplate") as DataTemplate;
                case (Int32)DeviceTypes.TEMPERATURECONTROLLERTC720:
                    return element.FindResource("MinimalTempControlDataTemplate") as DataTemplate;
                case (Int32)DeviceTypes.CAMERA:
                    return element.FindResource("MinimalCameraDataTemplate") as DataTemplate;
                case (Int32)DeviceTypes.LIGHTSOURCE:
                    return element.FindResource("MinimalLightDataTemplate") as DataTemplate;
                case (Int32)DeviceTypes.DENSITYVISCOSITYSENSOR:
                    return element.FindResource("MinimalDensityViscosityDataTemplate") as DataTemplate;
                case (Int32)DeviceTypes.MICROSCOPE:
                    return element.FindResource("MinimalMicroscopeDataTemplate") as DataTemplate;
                // Unlike the dashboard selector's static fallback, this fallback is also a
                // resource lookup. MinimalDeviceDataTemplate must therefore be reachable from the
                // container, or FindResource throws for any unlisted device type.
                default:
                    return element.FindResource("MinimalDeviceDataTemplate") as DataTemplate;

            }
        }
    }


}
