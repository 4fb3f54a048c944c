/*
 * Holds a region of interest entered as four numeric bounds and hands each accepted value to the
 * view model in DataContext. When one of the four boxes loses focus, its handler checks the typed
 * value against the opposite bound. An accepted value goes into the matching dependency property,
 * whose changed callback copies it into the view model, and then RoiSettingsChanged is raised. A
 * rejected value is reverted in the view model and the box is refreshed from its binding. The Set
 * ROI click clears binning first and then raises ApplyRoi, so handlers see those steps in that
 * order.
 */
using GeneralServices;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Autobench
{
    /// <summary>
    /// Interaction logic for CameraROIControl.xaml
    /// </summary>
    public partial class CameraRoiControl : UserControl
    {
        #region variables

        /// <summary>
        /// Raised only by the four LostFocus handlers after an edit is accepted. Assigning the
        /// bound properties from code does not raise it.
        /// </summary>
        public event EventHandler RoiSettingsChanged;
        public event EventHandler ResetRoi;
        public event EventHandler ApplyRoi;
        public event EventHandler ResetBinning;

        /// <summary>
        /// Defaults to true, so the control counts the camera as connected until a binding or
        /// caller says otherwise.
        /// </summary>
        public static readonly DependencyProperty CameraConnectedProperty = DependencyProperty.Register("CameraConnected", typeof(bool), typeof(CameraRoiControl), new PropertyMetadata(true));

        /// <summary>
        /// Each bound has a changed callback that copies the new value into the view model. WPF
        /// calls it only when the value actually changes, so assigning the same number again pushes
        /// nothing.
        /// </summary>
        public static readonly DependencyProperty CameraRoiXStartProperty = DependencyProperty.Register("CameraRoiXStart", typeof(double), typeof(CameraRoiControl), new PropertyMetadata(default(double), (CameraRoiXStart_Changed)));
        public static readonly DependencyProperty CameraRoiYStartProperty = DependencyProperty.Register("CameraRoiYStart", typeof(double), typeof(CameraRoiControl), new PropertyMetadata(default(double), (CameraRoiYStart_Changed)));
        public static readonly DependencyProperty CameraRoiXEndProperty = DependencyProperty.Register("CameraRoiXEnd", typeof(double), typeof(CameraRoiControl), new PropertyMetadata(default(double), (CameraRoiXEnd_Changed)));
        public static readonly DependencyProperty CameraRoiYEndProperty = DependencyProperty.Register("CameraRoiYEnd", typeof(double), typeof(CameraRoiControl), new PropertyMetadata(default(double), (CameraRoiYEnd_Changed)));

        /// <summary>
        /// Has no changed callback, so unlike the bounds it is never copied into the view model.
        /// </summary>
        public static readonly DependencyProperty RoiCanvasEnabledProperty = DependencyProperty.Register("RoiCanvasEnabled", typeof(bool), typeof(CameraRoiControl), new PropertyMetadata(default(bool)));

        public bool CameraConnected
        {
            get { return (bool)GetValue(CameraConnectedProperty); }

            set { SetValue(CameraConnectedProperty, value); }
        }

        public double CameraRoiXStart
        {
            get { return (double)GetValue(CameraRoiXStartProperty); }

            set { SetValue(CameraRoiXStartProperty, value); }
        }

        public double CameraRoiYStart
        {
            get { return (double)GetValue(CameraRoiYStartProperty); }

            set { SetValue(CameraRoiYStartProperty, value); }
        }

        public double CameraRoiXEnd
        {
            get { return (double)GetValue(CameraRoiXEndProperty); }

            set { SetValue(CameraRoiXEndProperty, value); }
        }

        public double CameraRoiYEnd
        {
            get { return (double)GetValue(CameraRoiYEndProperty); }

            set { SetValue(CameraRoiYEndProperty, value); }
        }

        public bool RoiCanvasEnabled
        {
            get { return (bool)GetValue(RoiCanvasEnabledProperty); }

            set { SetValue(RoiCanvasEnabledProperty, value); }
        }

        #endregion variables

        #region Constructor/Destructor

        public CameraRoiControl()
        {
            InitializeComponent();
        }

        #endregion Constructor/Destructor

        #region UI Controls

        private void ResetROI_Click(object sender, RoutedEventArgs e)
        {
            ResetRoi?.Invoke(sender, e);
        }

        /// <summary>
        /// Binning is reset before ApplyRoi is raised, so ApplyRoi handlers run with bin index 0.
        /// Without a view model in DataContext, ResetBinning is skipped but ApplyRoi is still
        /// raised.
        /// </summary>
        private void SetROI_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CameraRoiControlViewModel cam)
            {
                cam.SelectedBinIndex = 0;
                ResetBinning?.Invoke(sender, e);
            }

            ApplyRoi?.Invoke(sender, e);
        }

        /// <summary>
        /// Accepts a new start only if it lies strictly below the current end. For example, with
        /// XEnd 100 and XStart 10, typing 50 sets XStart to 50, which the callback copies to the
        /// view model, and then RoiSettingsChanged fires. Typing 150 or 100 leaves XStart at 10 and
        /// puts 10 back into the box.
        /// </summary>
        private void RoiXStartBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb)) return;
            // Text that does not parse returns without any revert, so the box keeps showing it
            // while the property keeps its old value.
            if (!double.TryParse(tb.Text, out double newValue)) return;

            // Re-entering the current value falls into the else branch, and the inner check then
            // skips both the revert and the refresh.
            if (newValue < CameraRoiXEnd && CameraRoiXStart != newValue)
            {
                CameraRoiXStart = newValue;

                RoiSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // otherwise, reset the value to the original value
                if (CameraRoiXStart != newValue)
                {
                    // The view model is set back to the control's unchanged value, and
                    // UpdateTarget then rereads the bound source into Text, which replaces the
                    // rejected text.
                    if (DataContext is CameraRoiControlViewModel cam) cam.RoiXStart = CameraRoiXStart;
                    var binding = tb.GetBindingExpression(TextBox.TextProperty);
                    binding.UpdateTarget();
                }
            }
        }

        /// <summary>
        /// Same rule as the X start: the new Y start must be strictly below the current Y end, or
        /// it is reverted.
        /// </summary>
        private void RoiYStartBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb)) return;
            if (!double.TryParse(tb.Text, out double newValue)) return;

            if (newValue < CameraRoiYEnd && CameraRoiYStart != newValue)
            {
                CameraRoiYStart = newValue;

                RoiSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // otherwise, reset the value to the original value
                if (CameraRoiYStart != newValue)
                {
                    if (DataContext is CameraRoiControlViewModel cam) cam.RoiYStart = CameraRoiYStart;
                    var binding = tb.GetBindingExpression(TextBox.TextProperty);
                    binding.UpdateTarget();
                }
            }
        }

        private void RoiXEndBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb)) return;
            if (!double.TryParse(tb.Text, out double newValue)) return;

            // An end is accepted only when it is strictly greater than the start. With XStart 20,
            // typing 20 is rejected and typing 21 is accepted.
            if (newValue > CameraRoiXStart && CameraRoiXEnd != newValue)
            {
                CameraRoiXEnd = newValue;

                RoiSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // otherwise, reset the value to the original value
                if (CameraRoiXEnd != newValue)
                {
                    if (DataContext is CameraRoiControlViewModel cam) cam.RoiXEnd = CameraRoiXEnd;
                    var binding = tb.GetBindingExpression(TextBox.TextProperty);
                    binding.UpdateTarget();
                }
            }
        }

        /// <summary>
        /// Same rule as the X end, applied to the vertical bounds.
        /// </summary>
        private void RoiYEndBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb)) return;
            if (!double.TryParse(tb.Text, out double newValue)) return;

            if (newValue > CameraRoiYStart && CameraRoiYEnd != newValue)
            {
                CameraRoiYEnd = newValue;

                RoiSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // otherwise, reset the value to the original value
                if (CameraRoiYEnd != newValue)
                {
                    if (DataContext is CameraRoiControlViewModel cam) cam.RoiYEnd = CameraRoiYEnd;
                    var binding = tb.GetBindingExpression(TextBox.TextProperty);
                    binding.UpdateTarget();
                }
            }
        }

        #endregion UI Controls

        #region property callbacks

        /// <summary>
        /// Runs on every effective change of the property, whether from a binding, from code, or
        /// from the LostFocus handlers. If DataContext is not the view model, the value stays on
        /// the control only.
        /// </summary>
        private static void CameraRoiXStart_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is CameraRoiControl userControl)) return;
            if (!(userControl.DataContext is CameraRoiControlViewModel vm)) return;

            vm.RoiXStart = (double)e.NewValue;
        }

        private static void CameraRoiYStart_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is CameraRoiControl userControl)) return;
            if (!(userControl.DataContext is CameraRoiControlViewModel vm)) return;

            vm.RoiYStart = (double)e.NewValue;
        }

        private static void CameraRoiXEnd_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is CameraRoiControl userControl)) return;
            if (!(userControl.DataContext is CameraRoiControlViewModel vm)) return;

            vm.RoiXEnd = (double)e.NewValue;
        }

        private static void CameraRoiYEnd_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is CameraRoiControl userControl)) return;
            if (!(userControl.DataContext is CameraRoiControlViewModel vm)) return;

            vm.RoiYEnd = (double)e.NewValue;
        }

        #endregion property callbacks
    }

    /// <summary>
    /// Holds the state the control's bindings and handlers write to: the selected bin index, the
    /// four bounds, and the ROI enabled flag. All fields start at zero or false.
    /// </summary>
    public class CameraRoiControlViewModel : NotifiableBase
    {
        #region Private variables

        private int _selectedBinIndex = 0;
        private double _roiXStart;
        private double _roiYStart;
        private double _roiXEnd = 0;
        private double _roiYEnd = 0;

        private bool _isRoiEnabled = false;

        #endregion Private variables

        #region public variables

        public int SelectedBinIndex
        {
            get => _selectedBinIndex;
            set => SetAndNotify(ref _selectedBinIndex, value);
        }

        public double RoiXStart
        {
            get => _roiXStart;
            // ResetEnabled is computed from the bounds and has no setter, so each bound setter
            // raises its change itself. Without that, bindings to ResetEnabled would not update.
            set { SetAndNotify(ref _roiXStart, value); OnPropertyChanged(nameof(ResetEnabled)); }
        }

        public double RoiYStart
        {
            get => _roiYStart;
            set { SetAndNotify(ref _roiYStart, value); OnPropertyChanged(nameof(ResetEnabled)); }
        }

        public double RoiXEnd
        {
            get => _roiXEnd;
            set { SetAndNotify(ref _roiXEnd, value); OnPropertyChanged(nameof(ResetEnabled)); }
        }

        public double RoiYEnd
        {
            get => _roiYEnd;
            set { SetAndNotify(ref _roiYEnd, value); OnPropertyChanged(nameof(ResetEnabled)); }
        }

        /// <summary>
        /// True once any bound is above zero, because Double.Epsilon is the smallest positive
        /// double. With all bounds at 0 it is false; setting RoiXEnd to 1 makes it true. Negative
        /// bounds count as unset.
        /// </summary>
        public bool ResetEnabled => (RoiXStart > Double.Epsilon || RoiYStart > Double.Epsilon || RoiXEnd > Double.Epsilon || RoiYEnd > Double.Epsilon);

        public bool IsRoiEnabled
        {
            get => _isRoiEnabled;
            set => SetAndNotify(ref _isRoiEnabled, value);
        }

        #endregion public variables

        #region Constructor

        public CameraRoiControlViewModel()
        {
        }

        #endregion Constructor
    }
}
