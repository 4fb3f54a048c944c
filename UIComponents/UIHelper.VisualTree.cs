using CalsaLin;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace UIComponents
{
    public static partial class UIHelper
    {
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>
        /// The nearest ancestor of the given type in the visual tree, or null when there is none.
        /// </summary>
        public static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = child == null ? null : VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>
        /// Every descendant of the given type in the visual tree, depth first; nothing for null.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    yield return found;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Whether the project is set up to record against: project data loaded, a bench, a run with
        /// a phase and an operator, and, for image acquisition, a phase that is not the Idle phase
        /// (phase type 2), which takes no images. With showMessage the operator is told what is
        /// missing.
        /// </summary>
        public static bool CheckProjectIsReadyStartup(bool showMessage, bool isImageAcquisition = true)
        {
            var pe = ProjectExecution.Instance;
            string missing = null;
            if (!pe.Initialized || pe.UpdatingFromDB)
                missing = "Project information is still loading. Please wait and try again.";
            else if (pe.CurrentBench == null)
                missing = "Please select a bench in the Advanced Tab.";
            else if (pe.CurrentRun == null || pe.CurrentPhase == null)
                missing = "There is no Run in progress. Go to Main Window to setup Project information.";
            else if (pe.CurrentEmployee == null)
                missing = "There is no Operator for the current Phase. Select an Operator in the Main Window.";
            else if (isImageAcquisition && pe.CurrentPhase.PhaseTypeId == 2)
                missing = "Cannot record images in an Idle Run. Need to start a new Run.";

            if (missing != null && showMessage)
                StandardDialog.GenerateInfoDialog(missing);
            return missing == null;
        }
    }
}
