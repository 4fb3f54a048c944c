/*
 * Hosts the camera image display (an EditableImage) and connects it to the
 * CameraDisplayBoxViewModel found in its DataContext. When a view model arrives, the control
 * listens for its disconnect and property-change events, and a change to IsLiveDisplay swaps the
 * displayed-image binding between the shared live image and the view model's DisplayImage. ROI
 * edits made on the image are copied into the CameraRoi dependency properties and re-raised.
 * ResetRoi and ApplyRoi go the other way: each runs a view model command first and then updates
 * the image. The time lapse button checks the project phase and acquisition state before toggling
 * recording.
 */
using GeneralServices;
using HardwareAbstractionLayer;
using CalsaLin;
using System;
using System.ComponentModel;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using UIComponents;


namespace Autobench
{
    /// <summary>
    /// A User control that functions as a wider box with the camera display on it, as well as our custom Image Viewer.
    /// </summary>
    public partial class CameraDisplayBox : UserControl
    {
        #region custom events
        /// <summary>
        /// Raised with this control as sender, and only after the four CameraRoi properties have
        /// been refreshed from the image, so handlers can read them directly.
        /// </summary>
        public event EventHandler RoiDimensionsChanged;
        /// <summary>
        /// Re-raised from the view model's event; the view model's sender is kept but its event
        /// args are replaced with EventArgs.Empty.
        /// </summary>
        public event EventHandler HardDisconnectDetected;
        #endregion

        /// <summary>
        /// Used to determine whether this CameraDisplayBox is the main display for the main camera, or it is some auxiliary display that is added. 
        /// </summary>
        public static readonly DependencyProperty IsRegularCameraViewProperty =
        DependencyProperty.Register(
            "IsRegularCameraView",
            typeof(bool),
            typeof(CameraDisplayBox),
            new PropertyMetadata(new PropertyChangedCallback(ViewType_PropertyChanged))
        );

        /// <summary>
        /// Set only by the index constructor; the parameterless constructor leaves it at 0.
        /// </summary>
        private readonly int cameraBoxIndex; // Index of the camera this CameraDisplayBox is displaying

        /// <summary>
        /// Declared with no default, so it starts as false, and the change callback fires only when
        /// the value actually changes. Setting false on a fresh control therefore leaves visibility
        /// and IsLiveDisplay untouched.
        /// </summary>
        public bool IsRegularCameraView
        {
            get => (bool)GetValue(IsRegularCameraViewProperty);
            set => SetValue(IsRegularCameraViewProperty, value);
        }


        #region camera ROI Properties
        /// <summary>
        /// The four ROI coordinates default to 0.0 and are written from the image's Actual ROI
        /// values whenever the image reports a change.
        /// </summary>
        public static readonly DependencyProperty CameraRoiXStartProperty =
        DependencyProperty.Register(
            "CameraRoiXStart",
            typeof(double),
            typeof(CameraDisplayBox), new PropertyMetadata(0.0));

        public static readonly DependencyProperty CameraRoiYStartProperty =
        DependencyProperty.Register(
            "CameraRoiYStart",
            typeof(double),
            typeof(CameraDisplayBox), new PropertyMetadata(0.0));

        public static readonly DependencyProperty CameraRoiXEndProperty =
        DependencyProperty.Register(
            "CameraRoiXEnd",
            typeof(double),
            typeof(CameraDisplayBox), new PropertyMetadata(0.0));

        public static readonly DependencyProperty CameraRoiYEndProperty =
        DependencyProperty.Register(
            "CameraRoiYEnd",
            typeof(double),
            typeof(CameraDisplayBox), new PropertyMetadata(0.0));

        public static readonly DependencyProperty RoiCanvasEnabledProperty =
            DependencyProperty.Register(
                "RoiCanvasEnabled",
                typeof(bool),
                typeof(CameraDisplayBox),
                new PropertyMetadata(false));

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

        public static readonly DependencyProperty StageControlEnabledProperty =
            DependencyProperty.Register(
                "StageControlEnabled",
                typeof(bool),
                typeof(CameraDisplayBox),
                new PropertyMetadata(false));

        public bool StageControlEnabled
        {
            get { return (bool)GetValue(StageControlEnabledProperty); }
            set { SetValue(StageControlEnabledProperty, value); }
        }


        #endregion camera ROI Properties

        public static readonly DependencyProperty IsXAxisInvertedProperty =
            DependencyProperty.Register(
                "IsXAxisInverted",
                typeof(bool),
                typeof(CameraDisplayBox),
                new PropertyMetadata(false));
        public bool IsXAxisInverted
        {
            get { return (bool)GetValue(IsXAxisInvertedProperty); }
            set { SetValue(IsXAxisInvertedProperty, value); }
        }

        public static readonly DependencyProperty IsYAxisInvertedProperty =
            DependencyProperty.Register(
                "IsYAxisInverted",
                typeof(bool),
                typeof(CameraDisplayBox),
                new PropertyMetadata(false));
        public bool IsYAxisInverted
        {
            get { return (bool)GetValue(IsYAxisInvertedProperty); }
            set { SetValue(IsYAxisInvertedProperty, value); }
        }

        public static readonly DependencyProperty IsXYSwappedProperty =
            DependencyProperty.Register(
                "IsXYSwapped",
                typeof(bool),
                typeof(CameraDisplayBox),
                new PropertyMetadata(false));
        public bool IsXYSwapped
        {
            get { return (bool)GetValue(IsXYSwappedProperty); }
            set { SetValue(IsXYSwappedProperty, value); }
        }

        public CameraDisplayBox()
        {
            // Subscribing before InitializeComponent means a DataContext assigned while the XAML
            // loads still reaches the handler.
            this.DataContextChanged += CameraDisplayBox_DataContextChanged;
            InitializeComponent();
        }

        public CameraDisplayBox(int index)
        {
            this.DataContextChanged += CameraDisplayBox_DataContextChanged;
            InitializeComponent();
            cameraBoxIndex = index;
        }
        ~CameraDisplayBox()
        {
            this.DataContextChanged -= CameraDisplayBox_DataContextChanged;
        }

        /// <summary>
        /// Handlers are attached to each view model that becomes the DataContext. A DataContext of
        /// any other type is ignored.
        /// </summary>
        private void CameraDisplayBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is CameraDisplayBoxViewModel newViewModel)
            {
                newViewModel.HardDisconnectDetected += Vm_HardDisconnectDetected;
                newViewModel.PropertyChanged += Vm_PropertyChanged;
            }
        }

        public void Vm_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Only IsLiveDisplay matters here. The rest of the work runs through
            // Dispatcher.Invoke, which blocks the raising thread until the binding has been
            // swapped on the UI thread.
            if (e.PropertyName != "IsLiveDisplay")
                return;

            //Switches the displayed image binding between live display and recording display.
            Dispatcher.Invoke(new Action(() =>
            {             
                if (this.DataContext is CameraDisplayBoxViewModel vm)
                {
                    if (vm.IsLiveDisplay)
                    {
                        // In live mode the image depends on both
                        // ProjectExecution.Instance.LiveImage and MainCameraControl's Visibility,
                        // so the converter is re-evaluated whenever either of them changes.
                        MultiBinding mulImageBinding = new() { Converter = new MultiImageDisplayBoolConverter(), Mode = BindingMode.OneWay, NotifyOnSourceUpdated = true, NotifyOnTargetUpdated = true, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
                        Binding bind = new();
                        mulImageBinding.Bindings.Add(new Binding { Source = ProjectExecution.Instance, Path = new PropertyPath("LiveImage") });
                        mulImageBinding.Bindings.Add(new Binding { ElementName = "MainCameraControl", Path = new PropertyPath("Visibility") });
                        // SetBinding replaces whichever binding the other branch installed earlier
                        // on DisplayedImageProperty.
                        EditableImageDisplay.SetBinding(EditableImage.DisplayedImageProperty, mulImageBinding);
                        
                    }
                    else
                    {
                        // In recording mode the image comes from the view model's DisplayImage,
                        // reached through the DataContext of MainCameraControl.
                        Binding bind = new()
                        {
                            ElementName = "MainCameraControl",
                            Path = new PropertyPath("DataContext.DisplayImage"),
                            Mode = BindingMode.OneWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                            NotifyOnSourceUpdated = true,
                            NotifyOnTargetUpdated = true
                        };
                        var expression = EditableImageDisplay.SetBinding(EditableImage.DisplayedImageProperty, bind);
                    }
                }
            }));
        }

        /// <summary>
        /// Used by the tabbed camera viewer, where tabs may switch between normal display and corresponding image (post-acquisition)
        /// </summary>
        /// <param name="isNormalTab"></param>
        public void ReloadCameraDisplay(bool isNormalTab)
        {
            // Does nothing without a view model. It only ever makes the control visible: a false
            // argument never hides it.
            if (!(this.DataContext is CameraDisplayBoxViewModel))
                return;
            else
            {
                if (isNormalTab && this.Visibility != Visibility.Visible)
                {
                    this.Visibility = Visibility.Visible;
                }
            }
        }

        public void Vm_HardDisconnectDetected(object sender, EventArgs e)
        {
            HardDisconnectDetected?.Invoke(sender, EventArgs.Empty);
        }

        public void UpdateRoiBounds(double startX, double startY, double endX, double endY)
        {
            EditableImageDisplay.UpdateCameraRoiBounds(startX, startY, endX, endY);
        }

        public void ResetRoi()
        {
            // With the wrong DataContext type, a critical error is logged with a message box and
            // neither the view model nor the image is changed.
            if (DataContext is not CameraDisplayBoxViewModel vm)
            {
                ErrorLogger.Critical("Cannot reset ROI of camera as the CameraDisplayBox ViewModel is an unexpected type.", null, "UI", showMsgBox: true);
                return;
            }

            // The view model is reset first and the image's ROI box second.
            vm.ResetRoiCommand.Execute(null);
            EditableImageDisplay.ResetRoiBox();
        }

        public void ApplyRoi()
        {
            if (DataContext is not CameraDisplayBoxViewModel vm)
            {
                ErrorLogger.Critical("Cannot set ROI of camera as the CameraDisplayBox ViewModel is an unexpected type.", null, "UI", showMsgBox: true);
                return;
            }

            // The tuple is ordered XStart, YStart, XEnd, YEnd and is read from the image before
            // the image's own ApplyRoi runs.
            vm.ApplyRoiCommand.Execute(new Tuple<double, double, double, double>(EditableImageDisplay.ActualRoiXStart, EditableImageDisplay.ActualRoiYStart, EditableImageDisplay.ActualRoiXEnd, EditableImageDisplay.ActualRoiYEnd));
            EditableImageDisplay.ApplyRoi();
        }

        #region toolbar event handlers

        private void MainCameraControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.DataContext is not CameraDisplayBoxViewModel vm)
                return;
            // Sizes are taken from ImageDisplayPanel rather than from the event args. Both are set
            // before UpdateFrameSizing, so that call sees the width and height together.
            vm.CurrentDisplayWidth = ImageDisplayPanel.ActualWidth;
            vm.CurrentDisplayHeight = ImageDisplayPanel.ActualHeight;
            vm.UpdateFrameSizing();
        }

        #endregion

        #region image display event handlers

        private void ImageDisplay_RoiDimensionsChanged(object sender, EventArgs e)
        {
            if (sender is not EditableImage editableImage)
                return;

            // Copies the image's Actual ROI values so that bindings on this control and
            // RoiDimensionsChanged listeners see the same numbers.
            CameraRoiXStart = editableImage.ActualRoiXStart;
            CameraRoiXEnd = editableImage.ActualRoiXEnd;
            CameraRoiYStart = editableImage.ActualRoiYStart;
            CameraRoiYEnd = editableImage.ActualRoiYEnd;

            RoiDimensionsChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Static callback shared by every instance, so the instance is recovered from obj.
        /// </summary>
        private static void ViewType_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not CameraDisplayBox control)
                return;

            // If no view model is present yet, the change is dropped, and a later DataContext
            // assignment does not re-apply it.
            if(control.DataContext is CameraDisplayBoxViewModel viewModel)
            {
                // Setting IsLiveDisplay reaches Vm_PropertyChanged only if the view model raises
                // PropertyChanged for it. A true value shows the control and a false value
                // collapses it.
                viewModel.IsLiveDisplay = control.IsRegularCameraView;
                if (control.IsRegularCameraView)
                    control.Visibility = Visibility.Visible;
                else
                    control.Visibility = Visibility.Collapsed;
            }
        }

        //Toggles time lapse recording, offering to start a new run first when needed.
        private void TimeLapseButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not CameraDisplayBoxViewModel vm)
                return;

            //if IdlePhase and NOT Acquisition Running - start a new run.
            if (ProjectExecution.Instance.CurrentPhase.PhaseTypeId == 2 && !ProjectExecution.Instance.IsAcquisitionRunning)
            {
                // The dialog is owned by the window containing this control and returns true when
                // the user agrees to start a new run.
                bool result = StandardDialog.GenerateConfirmationDialog("You are about to record images against an Idle Phase.\nThis is cannot be done.\nWould you like to start a new Run?", restoreWindows: true, owner: Window.GetWindow(this));
                if (result)
                {
                    try
                    {
                        // The continuation runs on a pool thread once StartNewRun's task ends,
                        // whatever its outcome. UI work inside it is therefore marshalled with
                        // Dispatcher.Invoke, and the surrounding catch only sees exceptions raised
                        // while starting the call.
                        ProjectExecution.Instance.StartNewRun(FinishRunChipOption.Cancelled).ContinueWith(task =>
                        {
                            // A phase still of type 2 after the task ends means no run was
                            // created, so the main window's own new-run handler is called instead.
                            if (ProjectExecution.Instance.CurrentPhase.PhaseTypeId == 2) //new run was not made, this is most likely due to idle phase not being set
                            {
                                this.Dispatcher.Invoke(() => ((MainWindow)System.Windows.Application.Current.MainWindow).ProjectInfoDisplayControl.StartNewRun_Click(null, null));
                            }
                            else
                            {
                                // The DataContext is re-read inside the dispatched action, so the
                                // toggle goes to whatever view model is current at that moment,
                                // and only if the readiness check passes.
                                this.Dispatcher.Invoke(() => //invoke as otherwise AccessViolationException
                                {
                                    if (!UIHelper.CheckProjectIsReadyStartup(true))
                                        return; //abort
                                    ((CameraDisplayBoxViewModel)this.DataContext).ToggleTimeLapseCommand.Execute(null);
                                });
                            }
                        });
                    }
                    catch //thrown if the new run could not be started
                    {
                        // Shown instead of recording. Time lapse is not toggled on this path.
                        StandardDialog.GenerateInfoDialog("There was an error trying to Start New Run.\nCamera Recording will not be started.\nGo to Main Window to setup Project information.");
                    }                  
                }
                else
                {
                    // Declining the new run still toggles recording against the current phase.
                    vm.ToggleTimeLapseCommand.Execute(null);//record without starting a new run
                }
            }
            else if(ProjectExecution.Instance.IsAcquisitionRunning || UIHelper.CheckProjectIsReadyStartup(true))
            {
                // Reached when the phase is not idle or acquisition is running. Because of
                // short-circuit evaluation, the readiness check is skipped whenever acquisition is
                // already running.
                vm.ToggleTimeLapseCommand.Execute(null);
            }
        }
    }
}
