/*
 * Chooses the WPF DataTemplate that shows each recipe step on the dashboard. WPF calls
 * SelectTemplate for each bound item. The method checks that the item is a RecipeStep and matches
 * its integer RecipeStepTypeId against RecipeStepType values. It then looks up a template by
 * resource key through the container's FindResource, so every key must be defined in resources the
 * container can reach. Step types with no case get one shared static template instead of a lookup.
 */
using System.Windows;
using System.Windows.Controls;
using PortalWebServer.Api.Data.Entities;

namespace UIComponents
{
    /// <summary>
    /// RecipeDashboardDisplayTemplateSelector class.
    /// </summary>
    public class RecipeDashboardDisplayTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Initializing last template.
        /// </summary>
        static DataTemplate LastTemplate = new();

        /// <summary>
        /// Selects the template.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="container">The container.</param>
        /// <returns></returns>
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            // FindResource is defined on FrameworkElement, so the container is cast to it. The
            // search starts at this element and walks up through ancestor and application
            // resources.
            var element = container as FrameworkElement;

            // Items that are not a RecipeStep get null, meaning this selector picks no template
            // for them.
            if (item is not RecipeStep RecipeStepViewElement)
                return null;

            // RecipeStepTypeId is an integer, so each RecipeStepType member is cast to Int32 to
            // act as a constant case label. The enum's numeric values must therefore match the ids
            // stored on the steps.
            switch (RecipeStepViewElement.RecipeStepTypeId)
            {
                // Each case casts the found resource with as. A key that is missing makes
                // FindResource throw, while a resource that exists but is not a DataTemplate gives
                // null.
                case (Int32)RecipeStepType.WaitForPressure:
                    return element.FindResource("WaitForPressureTemplate") as DataTemplate;
                case (Int32)RecipeStepType.WaitForTemperatureSensor:
                    return element.FindResource("WaitForTemperatureSensorTemplate") as DataTemplate;
                case (Int32)RecipeStepType.PressureRamp:
                    return element.FindResource("PressureRampTemplate") as DataTemplate;
                // Keys do not always follow the step name. OpenVentValve uses OpenValveTemplate,
                // while OpenValve below uses StepOpenValveTemplate, so check keys against the
                // resource dictionary rather than inferring them.
                case (Int32)RecipeStepType.OpenVentValve:
                    return element.FindResource("OpenValveTemplate") as DataTemplate;
                // PumpFlowAdjust is shown with the resource keyed PumpPressureAdjustTemplate.
                case (Int32)RecipeStepType.PumpFlowAdjust:
                    return element.FindResource("PumpPressureAdjustTemplate") as DataTemplate;
                case (Int32)RecipeStepType.RepeatCurrentPhase:
                    return element.FindResource("RepeatPhaseTemplate") as DataTemplate;
                // This key has no Template suffix, unlike the other keys here.
                case (Int32)RecipeStepType.PopupAndWaitForOk:
                    return element.FindResource("PopupAndWaitForOk") as DataTemplate;
                case (Int32)RecipeStepType.CloseVentValve:
                    return element.FindResource("CloseValveTemplate") as DataTemplate;
                case (Int32)RecipeStepType.VerifyMinimumPumpFlowRate:
                    return element.FindResource("VerifyMinimumPumpFlowRateTemplate") as DataTemplate;
                case (Int32)RecipeStepType.SetPumpParameters:
                    return element.FindResource("SetPumpParametersTemplate") as DataTemplate;
                case (Int32)RecipeStepType.StopPump:
                    return element.FindResource("StopPumpTemplate") as DataTemplate;
                case (Int32)RecipeStepType.VerifyMaximumPumpFlowRate:
                    return element.FindResource("VerifyPumpMaximumFlowrateTemplate") as DataTemplate;
                case (Int32)RecipeStepType.Wait:
                    return element.FindResource("WaitTemplate") as DataTemplate;
                case (Int32)RecipeStepType.OpenValve:
                    return element.FindResource("StepOpenValveTemplate") as DataTemplate;
                case (Int32)RecipeStepType.CloseValve:
                    return element.FindResource("StepCloseValveTemplate") as DataTemplate;
                case (Int32)RecipeStepType.TemperatureAdjust:
                    return element.FindResource("TemperatureAdjustTemplate") as DataTemplate;
                case (Int32)RecipeStepType.SetTemperatureControllerParameter:
                    return element.FindResource("SetTemperatureControllerParametersTemplate") as DataTemplate;
                // StabilizeTemperature is shown with the template keyed
                // StopTemperatureControllerTemplate.
                case (Int32)RecipeStepType.StabilizeTemperature:
                    return element.FindResource("StopTemperatureControllerTemplate") as DataTemplate;
                case (Int32)RecipeStepType.VerifyMinimumTemperature:
                    return element.FindResource("VerifyMinimumTemperatureTemplate") as DataTemplate;
                case (Int32)RecipeStepType.VerifyMaximumTemperature:
                    return element.FindResource("VerifyMaximumTemperatureTemplate") as DataTemplate;
                case (Int32)RecipeStepType.StartTimeLapse:
                    return element.FindResource("StartTimeLapseTemplate") as DataTemplate;
                case (Int32)RecipeStepType.StopTimeLapse:
                    return element.FindResource("StopTimeLapseTemplate") as DataTemplate;
                case (Int32)RecipeStepType.TakeSnapshot:
                    return element.FindResource("TakeSnapshotTemplate") as DataTemplate;
                case (Int32)RecipeStepType.StartTriggeredTimeLapse:
                    return element.FindResource("StartTriggeredTimeLapseTemplate") as DataTemplate;
                case (Int32)RecipeStepType.TriggerImageAcquisition:
                    return element.FindResource("TriggerImageAcquisitionTemplate") as DataTemplate;
                case (Int32)RecipeStepType.StopTriggeredTimeLapse:
                    return element.FindResource("StopTriggeredTimeLapseTemplate") as DataTemplate;

                case (Int32)RecipeStepType.StartStagedTimelapse:
                    return element.FindResource("StartStagedTimelapseTemplate") as DataTemplate;
                case (Int32)RecipeStepType.StopStagedTimelapse:
                    return element.FindResource("StopStagedTimelapseTemplate") as DataTemplate;
                case (Int32)RecipeStepType.TemperatureRamp:
                    return element.FindResource("TemperatureRampTemplate") as DataTemplate;
                case (Int32)RecipeStepType.SetCameraParameters:
                    return element.FindResource("SetCameraParametersTemplate") as DataTemplate;
                case (Int32)RecipeStepType.WaitForPumpPressure:
                    return element.FindResource("WaitForPumpPressureTemplate") as DataTemplate;
                case (Int32)RecipeStepType.WaitForFlowRate:
                    return element.FindResource("WaitForFlowRateTemplate") as DataTemplate;
                // Both step types share one return, so they are displayed with the same
                // WaitForTemperatureTemplate.
                case (Int32)RecipeStepType.WaitForTemperature:
                case (Int32)RecipeStepType.StopRecirculatingTemperature:
                    return element.FindResource("WaitForTemperatureTemplate") as DataTemplate;
                case (Int32)RecipeStepType.IfSyringeIsEmptyGoToNextPhase:
                    return element.FindResource("IfSyringeIsEmptyGoToNextPhaseTemplate") as DataTemplate;

                case (Int32)RecipeStepType.OpenShutter:
                    return element.FindResource("OpenShutterTemplate") as DataTemplate;

                case (Int32)RecipeStepType.CloseShutter:
                    return element.FindResource("CloseShutterTemplate") as DataTemplate;

                // int and Int32 are the same type, so these labels compare exactly like the Int32
                // ones above.
                case (int)RecipeStepType.RequiredVariableInput:
                    return element.FindResource("RequiredVariableInputTemplate") as DataTemplate;

                case (int)RecipeStepType.GoToPhase:
                    return element.FindResource("GoToPhaseTemplate") as DataTemplate;
                case (int)RecipeStepType.WaitForImageTimeLapse:
                    return element.FindResource("WaitForImageTimeLapseTemplate") as DataTemplate;

                // Any id without a case, such as a RecipeStepType member not listed here, returns
                // the shared LastTemplate rather than throwing.
                default:
                    return LastTemplate;


            }
        }
    }


}
