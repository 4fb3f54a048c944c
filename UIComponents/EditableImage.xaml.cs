/*
 * Shows an image inside a zoomable border, with pixel-shader stretch and optional denoise effects,
 * and lets the user draw or drag one rectangular region of interest on a canvas laid over it. The
 * mouse handlers size and move selectionBox and copy its canvas position and size into the
 * ImageRoi* properties. AdjustImageRatios then multiplies those values by the image-to-display
 * ratios into the ActualRoi* properties, which are in image units. UpdateCameraRoiBounds works the
 * other way: it divides bounds given in image units down to canvas units and places the box. Zoom
 * and pan events from ImageZoomBorder re-transform the box so it stays over the same part of the
 * image. RoiDimensionsChanged is raised after resets, after every UpdateCameraRoiBounds call and
 * on every left-button move over the canvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;



/* User Interface Info Structure
 * (1) Display a displayed image within a canvas that contains all required data for display
 * (2) Ability to manually select an ROI that is then returned to wherever that image originated from
 * 
 */
namespace UIComponents
{
    public partial class EditableImage : UserControl
    {
        /// <summary>
        /// Every image change refreshes the denoise pixel size. Only the change from no image to an
        /// image (old value null) also spans the ROI ends over the whole image.
        /// </summary>
        public static readonly DependencyProperty DisplayedImageProperty = DependencyProperty.Register(
            nameof(DisplayedImage), typeof(ImageSource), typeof(EditableImage), new PropertyMetadata(DisplayImage_PropertyChanged)
        );

        /// <summary>
        /// The stretch bounds are in counts and are bound into whichever stretch effect is active.
        /// </summary>
        public static readonly DependencyProperty AutostretchMinimumProperty = DependencyProperty.Register(
            nameof(AutostretchMinimum), typeof(int), typeof(EditableImage), new PropertyMetadata(0)
        );
        /// <summary>
        /// The default sits at the top of the 16-bit range.
        /// </summary>
        public static readonly DependencyProperty AutostretchMaximumProperty = DependencyProperty.Register(
            nameof(AutostretchMaximum), typeof(int), typeof(EditableImage), new PropertyMetadata(65535)
        );
        /// <summary>
        /// True selects AutoStretch and false selects ScaledAutoStretch; a change swaps the effect
        /// through UpdateEffects.
        /// </summary>
        public static readonly DependencyProperty IsAutostretchBitScalingProperty = DependencyProperty.Register(
            nameof(IsAutostretchBitScaling), typeof(bool), typeof(EditableImage), new PropertyMetadata(true, Effects_PropertyChanged)
        );
        /// <summary>
        /// This value is bound only into ScaledAutoStretch and defaults to 14.
        /// </summary>
        public static readonly DependencyProperty ImageBitDepthProperty = DependencyProperty.Register(
            nameof(ImageBitDepth), typeof(short), typeof(EditableImage), new PropertyMetadata((short)14)
        );
        /// <summary>
        /// No default is given, so it starts at 0.0 until set; it is bound into both stretch
        /// effects.
        /// </summary>
        public static readonly DependencyProperty ImageBitDepthScaleProperty = DependencyProperty.Register(
            nameof(ImageBitDepthScale), typeof(double), typeof(EditableImage), new PropertyMetadata()
        );
        /// <summary>
        /// Set true when a press starts a new box and false by ResetRoiBox.
        /// </summary>
        public static readonly DependencyProperty ShowRoiBoxProperty = DependencyProperty.Register(
            nameof(ShowRoiBox), typeof(bool), typeof(EditableImage), new PropertyMetadata(false)
        );
        public static readonly DependencyProperty HasAppliedRoiProperty = DependencyProperty.Register(
            nameof(HasAppliedRoi), typeof(bool), typeof(EditableImage), new PropertyMetadata(false)
        );
        /// <summary>
        /// The ActualRoi* values hold the box corners in image units: canvas values times the
        /// matching ImageToDisplayRatio. AdjustImageRatios writes them and ResetRoiBox zeroes them.
        /// </summary>
        public static readonly DependencyProperty ActualRoiXStartProperty = DependencyProperty.Register(
            nameof(ActualRoiXStart), typeof(double), typeof(EditableImage), new PropertyMetadata(0.0)
        );
        public static readonly DependencyProperty ActualRoiYStartProperty = DependencyProperty.Register(
            nameof(ActualRoiYStart), typeof(double), typeof(EditableImage), new PropertyMetadata(0.0)
        );
        public static readonly DependencyProperty ActualRoiXEndProperty = DependencyProperty.Register(
            nameof(ActualRoiXEnd), typeof(double), typeof(EditableImage), new PropertyMetadata(0.0)
        );
        public static readonly DependencyProperty ActualRoiYEndProperty = DependencyProperty.Register(
            nameof(ActualRoiYEnd), typeof(double), typeof(EditableImage), new PropertyMetadata(0.0)
        );
        /// <summary>
        /// The ImageRoi* values hold the box in canvas units, the same space as selectionBox's
        /// Canvas.Left/Top and mouse positions on RoiDrawCanvas.
        /// </summary>
        public static readonly DependencyProperty ImageRoiXStartProperty = DependencyProperty.Register(
            nameof(ImageRoiXStart), typeof(double), typeof(EditableImage), new PropertyMetadata()
        );
        public static readonly DependencyProperty ImageRoiYStartProperty = DependencyProperty.Register(
            nameof(ImageRoiYStart), typeof(double), typeof(EditableImage), new PropertyMetadata()
        );
        public static readonly DependencyProperty ImageRoiXEndProperty = DependencyProperty.Register(
           nameof(ImageRoiXEnd), typeof(double), typeof(EditableImage), new PropertyMetadata(0.0)
        );
        public static readonly DependencyProperty ImageRoiYEndProperty = DependencyProperty.Register(
           nameof(ImageRoiYEnd), typeof(double), typeof(EditableImage), new PropertyMetadata(0.0)
        );
        /// <summary>
        /// The width and height are written by UpdateCameraRoiBounds and by mouse moves;
        /// ResetRoiBox leaves them as they were.
        /// </summary>
        public static readonly DependencyProperty ImageRoiWidthProperty = DependencyProperty.Register(
           nameof(ImageRoiWidth), typeof(double), typeof(EditableImage), new PropertyMetadata()
        );
        public static readonly DependencyProperty ImageRoiHeightProperty = DependencyProperty.Register(
           nameof(ImageRoiHeight), typeof(double), typeof(EditableImage), new PropertyMetadata()
        );
        // Canvas Changing properties
        public static readonly DependencyProperty RoiCanvasEnabledProperty = DependencyProperty.Register(
          nameof(RoiCanvasEnabled), typeof(bool), typeof(EditableImage), new PropertyMetadata(false, ResetImageTransform)
        );
        /// <summary>
        /// True while the pointer is left of the canvas (X &lt; 0). It is refreshed on every mouse
        /// move and can be set only inside the control.
        /// </summary>
        public static readonly DependencyProperty IsXOutsideBoxProperty = DependencyProperty.Register(
          nameof(IsXOutsideBox), typeof(bool), typeof(EditableImage), new PropertyMetadata(false)
        );
        public static readonly DependencyProperty IsYOutsideBoxProperty = DependencyProperty.Register(
          nameof(IsYOutsideBox), typeof(bool), typeof(EditableImage), new PropertyMetadata(false)
        );
        /// <summary>
        /// Toggling this attaches or detaches the DeNoise effect on ImageDisplay through
        /// UpdateEffects.
        /// </summary>
        public static readonly DependencyProperty IsDenoiseEnabledProperty = DependencyProperty.Register(
            nameof(IsDenoiseEnabled), typeof(bool), typeof(EditableImage), new PropertyMetadata(false, Effects_PropertyChanged)
        );

        // Event Handlers
        public event System.EventHandler RoiDimensionsChanged;

        // Internal non-Dependency Property Properties
        private bool isDrawing = false;                       // While drawing the ROI box
        /// <summary>
        /// Once a box exists, a press inside it drags the box instead of starting a new one.
        /// </summary>
        private bool isDrawn = false;                         // After drawing the ROI box -> the ROI box remains after release
        /// <summary>
        /// The canvas position of the last press. It anchors a box being drawn and is the start
        /// point for drag offsets.
        /// </summary>
        private Point mouseDownPos;
        /// <summary>
        /// The box's top-left at the start of a drag. Each move places the box at this point plus
        /// the total pointer travel, so offsets never build up.
        /// </summary>
        private Point ogBoxOrigin;
        internal bool hasRebinded = false;
        /// <summary>
        /// True only while ResetRoiBox zeroes the ROI values.
        /// </summary>
        internal bool IsResetting = false;
        /// <summary>
        /// Image size divided by the border's laid-out size, per axis; it stays 1 until first
        /// computed.
        /// </summary>
        internal double ImageToDisplayRatioX = 1;
        internal double ImageToDisplayRatioY = 1;
        // Internal behavior properties
        private bool mouseDown = false;
        /// <summary>
        /// True when the press landed inside an existing box.
        /// </summary>
        private bool draggingBox = false;

        public EditableImage()
        {
            InitializeComponent();
            // Property callbacks do not run for default values, so this call is what attaches the
            // initial effect, AutoStretch, since bit scaling defaults to true.
            UpdateEffects();
        }
        /// <summary>
        /// Hides the box, clears its start and end values in both unit spaces, then notifies
        /// listeners.
        /// </summary>
        public void ResetRoiBox()
        {
            isDrawn = false;
            ShowRoiBox = false;

            IsResetting = true;
            ImageRoiXEnd = ActualRoiXEnd = 0;
            ImageRoiYEnd = ActualRoiYEnd = 0;
            ImageRoiXStart = ActualRoiXStart = 0;
            ImageRoiYStart = ActualRoiYStart = 0;
            // Zero size matters because IsPointInsideControl reads the box's size, so a stale size
            // would still catch clicks.
            selectionBox.Height = selectionBox.Width = 0;
            selectionBox.Visibility = Visibility.Hidden;
            IsResetting = false;

            // Raised after IsResetting has dropped back to false.
            RoiDimensionsChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Only hides the box; isDrawn and the ROI values are kept.
        /// </summary>
        public void ApplyRoi()
        {
            selectionBox.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Takes bounds in image units. For example, a 2048-wide image in a 512-wide border gives a
        /// ratio of 4, so startX 400 and endX 1200 become ImageRoiXStart 100, ImageRoiXEnd 300 and
        /// a width of 200.
        /// </summary>
        public void UpdateCameraRoiBounds(double startX, double startY, double endX, double endY)
        {
            // Without an image, or with either corner outside 0..image size (edges included), no
            // value changes but RoiDimensionsChanged is still raised.
            if (DisplayedImage is null) { RoiDimensionsChanged?.Invoke(this, EventArgs.Empty); return; }

            if (!UIHelper.IsPointInsideBox(new Point(startX, startY), new Point(0, 0), new Point(DisplayedImage.Width, DisplayedImage.Height)) ||
                !UIHelper.IsPointInsideBox(new Point(endX, endY), new Point(0, 0), new Point(DisplayedImage.Width, DisplayedImage.Height)))
            {
                RoiDimensionsChanged?.Invoke(this, EventArgs.Empty); return;
            }

            // Use same calculation everywhere for consistency:
            ImageToDisplayRatioX = DisplayedImage.Width / ImageZoomBorder.ActualWidth;
            ImageToDisplayRatioY = DisplayedImage.Height / ImageZoomBorder.ActualHeight;

            ImageRoiXStart = startX / ImageToDisplayRatioX;
            ImageRoiYStart = startY / ImageToDisplayRatioY;
            ImageRoiWidth = (endX - startX) / ImageToDisplayRatioX;
            ImageRoiHeight = (endY - startY) / ImageToDisplayRatioY;
            ImageRoiXEnd = endX / ImageToDisplayRatioX;
            ImageRoiYEnd = endY / ImageToDisplayRatioY;

            if (selectionBox.Visibility != Visibility.Visible) selectionBox.Visibility = Visibility.Visible;
            // The box is placed in canvas units, the same units that mouse drawing produces.
            Canvas.SetLeft(selectionBox, ImageRoiXStart);
            Canvas.SetTop(selectionBox, ImageRoiYStart);
            selectionBox.Width = ImageRoiWidth;
            selectionBox.Height = ImageRoiHeight;

            // Turns the canvas values back into image units, so ActualRoiXStart returns to startX
            // apart from rounding.
            AdjustImageRatios();
            // Marks the box as drawn, so a later press inside it drags it.
            isDrawn = true;
            RoiDimensionsChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Converts the ImageRoi* canvas values into ActualRoi* image units. Without an image, or
        /// before the border is laid out at least 1 unit wide, nothing is recomputed and the
        /// previous ActualRoi* values stay.
        /// </summary>
        private void AdjustImageRatios()
        {
            if (ImageDisplay is not null && DisplayedImage is not null && ImageZoomBorder.ActualWidth >= 1)
            {
                ImageToDisplayRatioX = DisplayedImage.Width / ImageZoomBorder.ActualWidth;
                ImageToDisplayRatioY = DisplayedImage.Height / ImageZoomBorder.ActualHeight;

                ActualRoiXStart = ImageRoiXStart * ImageToDisplayRatioX;
                ActualRoiYStart = ImageRoiYStart * ImageToDisplayRatioY;
                ActualRoiXEnd = ImageRoiXEnd * ImageToDisplayRatioX;
                ActualRoiYEnd = ImageRoiYEnd * ImageToDisplayRatioY;
            }
        }

        // Main Mouse Events
        private void RoiDrawCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mouseDown = true;
            // The position is taken relative to RoiDrawCanvas, the same space as the box's
            // Canvas.Left/Top.
            mouseDownPos = e.GetPosition(RoiDrawCanvas);

            // A press inside an existing box starts a drag, and the canvas is not captured on this
            // path.
            if (isDrawn && UIHelper.IsPointInsideControl(mouseDownPos, selectionBox))
            {
                mouseDown = true;
                draggingBox = true;
                ogBoxOrigin = new Point(Canvas.GetLeft(selectionBox), Canvas.GetTop(selectionBox));

            }
            else
            {
                if (isDrawn) { draggingBox = false; }
                // Capture keeps move and release events arriving after the pointer leaves the
                // canvas. If capture fails, the box is hidden and no new box starts.
                if (!RoiDrawCanvas.CaptureMouse())
                {
                    selectionBox.Visibility = Visibility.Hidden;
                }
                else
                {
                    // Initialize the start position of the selection box
                    Canvas.SetLeft(selectionBox, mouseDownPos.X);
                    Canvas.SetTop(selectionBox, mouseDownPos.Y);
                    // The new box starts as a zero-size point at the press position.
                    ImageRoiXEnd = ImageRoiXStart = mouseDownPos.X;
                    ImageRoiYEnd = ImageRoiYStart = mouseDownPos.Y;

                    selectionBox.Width = 0;
                    selectionBox.Height = 0;
                    selectionBox.Visibility = Visibility.Visible;
                    ShowRoiBox = true;
                }
            }
        }
        private void RoiDrawCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release after drawing keeps the box. A press outside a drawn box followed by a
            // release with no move clears it through ResetRoiBox; a press inside it never clears
            // it.
            if (isDrawing) { isDrawn = true; }
            else if ((!isDrawing && !draggingBox) && isDrawn) { ResetRoiBox(); }

            // Every gesture flag is cleared on each release.
            mouseDown = false;
            isDrawing = false;
            draggingBox = false;
            RoiDrawCanvas.ReleaseMouseCapture();
        }
        private void RoiDrawCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Both flags are refreshed on each move, whether or not a button is held.
            IsXOutsideBox = (e.GetPosition(RoiDrawCanvas).X < 0);
            IsYOutsideBox = (e.GetPosition(RoiDrawCanvas).Y < 0);

            var mousePos = e.GetPosition(RoiDrawCanvas);
            // Measured from the press, not from the last move.
            var mouseTraveled = new Point(mousePos.X - mouseDownPos.X, mousePos.Y - mouseDownPos.Y);
            var sbOrigin = new Point(Canvas.GetLeft(selectionBox), Canvas.GetTop(selectionBox));

            // The global button state is used. A move with the button held whose press was not on
            // this canvas still copies the box as it stands into the ROI and raises the event.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                // A press outside a box draws in this branch; a press inside one drags in the next
                // branch. Dragging keeps the box within the canvas: with a canvas 500 wide, a box
                // 100 wide at 350 moved +80 gives 430 + 100 > 500, so Left becomes 400.
                if (mouseDown && !draggingBox)
                {
                    isDrawing = true;
                    // Moving right or down, the box stays anchored at the press and is clipped at
                    // the canvas edge. With a canvas 500 wide, a press at 400 and the pointer at
                    // 550, the width is min(150, 100) = 100.
                    if (mouseDownPos.X < mousePos.X)
                    {
                        Canvas.SetLeft(selectionBox, mouseDownPos.X);
                        selectionBox.Width = Math.Min(mousePos.X - mouseDownPos.X, RoiDrawCanvas.ActualWidth - mouseDownPos.X);
                    }
                    else
                    {
                        // Moving left, the left edge follows the pointer but stops at 0, and past
                        // that edge the width keeps its last value. For example, a press at 100
                        // with the pointer at 30 gives left 30 and width 70; the pointer then at
                        // -20 gives left 0 and still width 70.
                        double Xcoordinate = Math.Max(0, mousePos.X);
                        Canvas.SetLeft(selectionBox, Xcoordinate);
                        selectionBox.Width = (Xcoordinate > 0) ? mouseDownPos.X - mousePos.X : selectionBox.Width;
                    }
                    if (mouseDownPos.Y < mousePos.Y)
                    {
                        Canvas.SetTop(selectionBox, mouseDownPos.Y);
                        selectionBox.Height = Math.Min(mousePos.Y - mouseDownPos.Y, RoiDrawCanvas.ActualHeight - mouseDownPos.Y);
                    }
                    else
                    {
                        // The same rule applies vertically.
                        double Ycoordinate = Math.Max(0, mousePos.Y);
                        Canvas.SetTop(selectionBox, Ycoordinate);
                        selectionBox.Height = (Ycoordinate > 0) ? mouseDownPos.Y - mousePos.Y : selectionBox.Height;
                    }
                }
                else if (mouseDown && draggingBox)
                {
                    // Horizontal direction
                    if (ogBoxOrigin.X + mouseTraveled.X < 0)
                        Canvas.SetLeft(selectionBox, 0);
                    else if (ogBoxOrigin.X + mouseTraveled.X + selectionBox.ActualWidth > RoiDrawCanvas.ActualWidth)
                        Canvas.SetLeft(selectionBox, RoiDrawCanvas.ActualWidth - selectionBox.ActualWidth);
                    else
                        Canvas.SetLeft(selectionBox, ogBoxOrigin.X + mouseTraveled.X);

                    // Vertical direction
                    if (ogBoxOrigin.Y + mouseTraveled.Y < 0)
                        Canvas.SetTop(selectionBox, 0);
                    else if (ogBoxOrigin.Y + mouseTraveled.Y + selectionBox.ActualHeight > RoiDrawCanvas.ActualHeight)
                        Canvas.SetTop(selectionBox, RoiDrawCanvas.ActualHeight - selectionBox.ActualHeight);
                    else
                        Canvas.SetTop(selectionBox, ogBoxOrigin.Y + mouseTraveled.Y);
                }

                // The box is read back in every pressed move, whether drawing, dragging or
                // neither. ActualWidth and ActualHeight come from the last layout pass, so right
                // after a Width change they can trail it by one move.
                ImageRoiXStart = Canvas.GetLeft(selectionBox);
                ImageRoiYStart = Canvas.GetTop(selectionBox);
                ImageRoiXEnd = ImageRoiXStart + selectionBox.ActualWidth;
                ImageRoiYEnd = ImageRoiYStart + selectionBox.ActualHeight;
                ImageRoiWidth = selectionBox.ActualWidth;
                ImageRoiHeight = selectionBox.ActualHeight;
                // Keeps the image-unit values in step on every move.
                AdjustImageRatios();
                RoiDimensionsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Runs on every image change, but the ROI spans the whole image only when the image goes
        /// from none to set. Later images keep the current box.
        /// </summary>
        private static void DisplayImage_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            (obj as EditableImage)?.UpdateDenoiseSize();
            if (e.OldValue is not null || e.NewValue is null) { return; }
            var editableImage = obj as EditableImage;
            if (editableImage is null) { return; }

            editableImage.ImageRoiXStart = 0;
            editableImage.ImageRoiYStart = 0;
            editableImage.ImageRoiXEnd = ((ImageSource) e.NewValue).Width;
            editableImage.ImageRoiYEnd = ((ImageSource) e.NewValue).Height;
        }
        /// <summary>
        /// Only turning the canvas on resets zoom and pan, so drawing starts from an unzoomed view;
        /// turning it off leaves the view as it is.
        /// </summary>
        private static void ResetImageTransform(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var editableImage = obj as EditableImage;
            if (editableImage is not null)
            {
                if ((bool) e.NewValue) { editableImage.ImageZoomBorder.Reset(); }
            }
        }
        /// <summary>
        /// Resets zoom and pan and leaves the ROI values untouched.
        /// </summary>
        private void ResetImageButton_Click(object sender, RoutedEventArgs e)
        {
            ImageZoomBorder.Reset();
        }

        /// <summary>
        /// Each effect is created on first use and kept, so its bindings are set up once; switching
        /// modes only swaps which one the decorator holds.
        /// </summary>
        private PixelShaders.AutoStretch autoStretch;
        private PixelShaders.ScaledAutoStretch scaledAutoStretch;
        private PixelShaders.DeNoise deNoise;

        private static void Effects_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            (obj as EditableImage)?.UpdateEffects();
        }

        /// <summary>
        /// The stretch sits on the decorator around the zoomed image, the denoise (when enabled) on
        /// the image itself. The camera frames arrive scaled up to the full 16-bit range
        /// (bit-scaled), which AutoStretch reads with ImageBitDepthScale; without bit scaling the
        /// frames hold raw counts of ImageBitDepth bits, which ScaledAutoStretch scales itself.
        /// Both stretch between AutostretchMinimum and AutostretchMaximum counts.
        /// </summary>
        private void UpdateEffects()
        {
            if (IsAutostretchBitScaling)
            {
                // Built once; from then on its bindings make its parameters follow the control's
                // properties.
                if (autoStretch == null)
                {
                    autoStretch = new PixelShaders.AutoStretch();
                    BindEffect(autoStretch, PixelShaders.AutoStretch.MinPixelFactorProperty, nameof(AutostretchMinimum));
                    BindEffect(autoStretch, PixelShaders.AutoStretch.MaxPixelFactorProperty, nameof(AutostretchMaximum));
                    BindEffect(autoStretch, PixelShaders.AutoStretch.BitDepthScaleProperty, nameof(ImageBitDepthScale));
                }
                autostretchEffectDecorator.Effect = autoStretch;
            }
            else
            {
                if (scaledAutoStretch == null)
                {
                    scaledAutoStretch = new PixelShaders.ScaledAutoStretch();
                    BindEffect(scaledAutoStretch, PixelShaders.ScaledAutoStretch.MinPixelFactorProperty, nameof(AutostretchMinimum));
                    BindEffect(scaledAutoStretch, PixelShaders.ScaledAutoStretch.MaxPixelFactorProperty, nameof(AutostretchMaximum));
                    BindEffect(scaledAutoStretch, PixelShaders.ScaledAutoStretch.BitDepthProperty, nameof(ImageBitDepth));
                    BindEffect(scaledAutoStretch, PixelShaders.ScaledAutoStretch.BitDepthScaleProperty, nameof(ImageBitDepthScale));
                }
                autostretchEffectDecorator.Effect = scaledAutoStretch;
            }

            if (IsDenoiseEnabled)
            {
                // When denoise is turned off the effect is only detached and kept, so turning it
                // back on reuses it.
                deNoise ??= new PixelShaders.DeNoise();
                // Sized from the current image before it is attached.
                UpdateDenoiseSize();
                ImageDisplay.Effect = deNoise;
            }
            else
                ImageDisplay.Effect = null;
        }

        private void BindEffect(Effect effect, DependencyProperty property, string sourceProperty)
        {
            // Source = this binds to the control itself, whatever its DataContext is.
            System.Windows.Data.BindingOperations.SetBinding(effect, property, new System.Windows.Data.Binding(sourceProperty) { Source = this });
        }

        /// <summary>
        /// The denoise samples its neighbours in pixels of the image shown.
        /// </summary>
        private void UpdateDenoiseSize()
        {
            // Nothing changes before denoise is first enabled or when the image is not a
            // BitmapSource. The size is taken in pixels (PixelWidth), not device-independent
            // units.
            if (deNoise == null || DisplayedImage is not System.Windows.Media.Imaging.BitmapSource bitmap)
                return;
            deNoise.ImageWidth = bitmap.PixelWidth;
            deNoise.ImageHeight = bitmap.PixelHeight;
        }

        private void ImageZoomBorder_TransformChanged(object sender, TransformEventArgs e)
        {
            // Rebuilt on each zoom or pan event: scale first, then a shift that puts the box's
            // top-left at scale * ImageRoiXStart + translation, where that image point now
            // appears. For example, start 100, scale 2 and translation -50 give a shift of 200 -
            // 50 - 100 = 50, so a box scaled about its own top-left shows at 150.
            TransformGroup transformGroup = new TransformGroup();

            // Scale transform
            var scaleTransform = new ScaleTransform(e.Scale.ScaleX, e.Scale.ScaleY);

            // Translate transform
            var transformedX = e.Scale.ScaleX * ImageRoiXStart + e.Translation.X;
            var transformedY = e.Scale.ScaleY * ImageRoiYStart + e.Translation.Y;
            var translateTransform = new TranslateTransform(transformedX - ImageRoiXStart, transformedY - ImageRoiYStart);

            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(translateTransform);

            // Apply both transforms to the ROI box (selectionBox)
            selectionBox.RenderTransform = transformGroup;
        }

        #region Dependency Properties
        public ImageSource DisplayedImage
        {
            get { return (ImageSource) GetValue(DisplayedImageProperty); }
            set { SetValue(DisplayedImageProperty, value); }
        }
        public int AutostretchMinimum
        {
            get { return (int) GetValue(AutostretchMinimumProperty); }
            set { SetValue(AutostretchMinimumProperty, value); }
        }
        public int AutostretchMaximum
        {
            get { return (int) GetValue(AutostretchMaximumProperty); }
            set { SetValue(AutostretchMaximumProperty, value); }
        }
        public bool IsAutostretchBitScaling
        {
            get { return (bool) GetValue(IsAutostretchBitScalingProperty); }
            set { SetValue(IsAutostretchBitScalingProperty, value); }
        }
        public short ImageBitDepth
        {
            get { return (short) GetValue(ImageBitDepthProperty); }
            set { SetValue(ImageBitDepthProperty, value); }
        }
        public double ImageBitDepthScale
        {
            get { return (double) GetValue(ImageBitDepthScaleProperty); }
            set { SetValue(ImageBitDepthScaleProperty, value); }
        }
        public bool ShowRoiBox
        {
            get { return (bool) GetValue(ShowRoiBoxProperty); }
            set { SetValue(ShowRoiBoxProperty, value); }
        }
        public bool HasAppliedRoi
        {
            get { return (bool) GetValue(HasAppliedRoiProperty); }
            set { SetValue(HasAppliedRoiProperty, value); }
        }
        public double ActualRoiXStart
        {
            get { return (double) GetValue(ActualRoiXStartProperty); }
            set { SetValue(ActualRoiXStartProperty, value); }
        }
        public double ActualRoiYStart
        {
            get { return (double) GetValue(ActualRoiYStartProperty); }
            set { SetValue(ActualRoiYStartProperty, value); }
        }
        public double ActualRoiXEnd
        {
            get { return (double) GetValue(ActualRoiXEndProperty); }
            set { SetValue(ActualRoiXEndProperty, value); }
        }
        public double ActualRoiYEnd
        {
            get { return (double) GetValue(ActualRoiYEndProperty); }
            set { SetValue(ActualRoiYEndProperty, value); }
        }
        public double ImageRoiXStart
        {
            get { return (double) GetValue(ImageRoiXStartProperty); }
            set { SetValue(ImageRoiXStartProperty, value); }
        }
        public double ImageRoiYStart
        {
            get { return (double) GetValue(ImageRoiYStartProperty); }
            set { SetValue(ImageRoiYStartProperty, value); }
        }
        public double ImageRoiXEnd
        {
            get { return (double) GetValue(ImageRoiXEndProperty); }
            set { SetValue(ImageRoiXEndProperty, value); }
        }
        public double ImageRoiYEnd
        {
            get { return (double) GetValue(ImageRoiYEndProperty); }
            set { SetValue(ImageRoiYEndProperty, value); }
        }
        public double ImageRoiWidth
        {
            get { return (double) GetValue(ImageRoiWidthProperty); }
            set { SetValue(ImageRoiWidthProperty, value); }
        }
        public double ImageRoiHeight
        {
            get { return (double) GetValue(ImageRoiHeightProperty); }
            set { SetValue(ImageRoiHeightProperty, value); }
        }
        public bool RoiCanvasEnabled
        {
            get { return (bool) GetValue(RoiCanvasEnabledProperty); }
            set { SetValue(RoiCanvasEnabledProperty, value); }
        }
        public bool IsXOutsideBox
        {
            get { return (bool) GetValue(IsXOutsideBoxProperty); }
            private set { SetValue(IsXOutsideBoxProperty, value); }
        }
        public bool IsYOutsideBox
        {
            get { return (bool) GetValue(IsYOutsideBoxProperty); }
            private set { SetValue(IsYOutsideBoxProperty, value); }
        }
        public bool IsDenoiseEnabled
        {
            get { return (bool) GetValue(IsDenoiseEnabledProperty); }
            set { SetValue(IsDenoiseEnabledProperty, value); }
        }
        #endregion
    }
}
