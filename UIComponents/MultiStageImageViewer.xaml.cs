/*
 * Lays the images of automatically generated staging steps out in a near-square grid of tiles, and
 * opens one enlarged image in an overlay when a tile is clicked. The control listens for
 * ProjectExecution's AutoStagingStepsGenerated event, which rebuilds the whole grid on every
 * firing. Each tile and the single-image display take their bit depth from the first connected
 * camera, or 16 when none is connected. Clicking a tile copies its image source into SelectedImage
 * and shows the overlay, and the close button hides it again.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalsaLin;

namespace UIComponents;

/// <summary>
///     Interaction logic for MultiStageImageViewer.xaml
/// </summary>
public partial class MultiStageImageViewer : UserControl
{
    public MultiStageImageViewer()
    {
        InitializeComponent();
        // The handler is attached here so events raised before the first Loaded are not missed.
        ProjectExecution.Instance.AutoStagingStepsGenerated += StepViewer_AutoStagingStepsGenerated;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps at most one subscription from this instance, because
            // the constructor has already added one and Loaded can fire again after each Unloaded.
            ProjectExecution.Instance.AutoStagingStepsGenerated -= StepViewer_AutoStagingStepsGenerated;
            ProjectExecution.Instance.AutoStagingStepsGenerated += StepViewer_AutoStagingStepsGenerated;
        };
        Unloaded += (_, _) => ProjectExecution.Instance.AutoStagingStepsGenerated -= StepViewer_AutoStagingStepsGenerated;
    }
    ~MultiStageImageViewer()
    {
        ProjectExecution.Instance.AutoStagingStepsGenerated -= StepViewer_AutoStagingStepsGenerated;
    }

    private void StepViewer_AutoStagingStepsGenerated(object? sender, AutoStagesGeneratedEventArgs e)
    {
        ObservableCollection<AutoStagingStep>? steps = e.Stages;
        if (steps is null)
            return;
        //create a grid with the number of steps
        double width = ImageDisplayGrid.ActualWidth;
        double height = ImageDisplayGrid.ActualHeight;
        double aspectRatio = width / height;
        // An unmeasured grid gives 0/0 = NaN, and a zero height gives infinity; both fall back to
        // a square ratio of 1.
        if (!(aspectRatio > 0) || double.IsInfinity(aspectRatio))
            aspectRatio = 1;

        // The row count grows with the square root of the step count, scaled so wider areas get
        // fewer rows: 5 steps in a 400×200 area give aspect 2, ceil(sqrt(2.5)) = 2 rows and
        // ceil(5/2) = 3 columns.
        int rows = (int)Math.Ceiling(Math.Sqrt((steps.Count) / aspectRatio));
        int columns = (int)Math.Ceiling((double)steps.Count / rows);
        ImageDisplayGrid.RowDefinitions.Clear();
        ImageDisplayGrid.ColumnDefinitions.Clear();
        // Tiles from the previous event are discarded, so each event fully replaces the layout.
        ImageDisplayGrid.Children.Clear();
        for (int i = 0; i < rows; i++)
        {
            ImageDisplayGrid.RowDefinitions.Add(new RowDefinition());
        }
        for (int i = 0; i < columns; i++)
        {
            ImageDisplayGrid.ColumnDefinitions.Add(new ColumnDefinition());
        }
        foreach (AutoStagingStep step in steps)
        {
            AutoStageStepImageView imageView = new()
            {
                AutostretchMinimum = 0,
                ImageBitDepth = HardwareAbstraction.Instance.ConnectedCameras.Any()
                ? HardwareAbstraction.Instance.ConnectedCameras[0].BitDepth
                : (short)16,
            };
            // A 16-bit camera gives a scale of 65536, which also becomes the autostretch upper
            // bound.
            imageView.ImageBitDepthScale = (int)Math.Pow(2, imageView.ImageBitDepth);
            imageView.AutostretchMaximum = (int)imageView.ImageBitDepthScale;
            imageView.DataContext = step;
            // Tiles fill row by row: with 3 columns, index 4 goes to row 1, column 1.
            Grid.SetRow(imageView, steps.IndexOf(step) / columns);
            Grid.SetColumn(imageView, steps.IndexOf(step) % columns);
            imageView.ImageDisplay.MouseUp += StageImageClick_MouseUp;
            ImageDisplayGrid.Children.Add(imageView);
        }
        SingleImageDisplay.AutostretchMinimum = 0;
        SingleImageDisplay.ImageBitDepth = HardwareAbstraction.Instance.ConnectedCameras.Any()
        ? HardwareAbstraction.Instance.ConnectedCameras[0].BitDepth
        : (short)16;
        SingleImageDisplay.ImageBitDepthScale = (int)Math.Pow(2, SingleImageDisplay.ImageBitDepth);
        SingleImageDisplay.AutostretchMaximum = (int)SingleImageDisplay.ImageBitDepthScale;
    }
    private void StageImageClick_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only clicks raised by an Image carry a source to enlarge.
        if (sender is not Image image)
            return;
        SelectedImage = image.Source;
        SingleImageDisplayGrid.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Identifies the SelectedImage dependency property.
    /// </summary>
    public static readonly DependencyProperty SelectedImageProperty = DependencyProperty.Register("SelectedImage",
        typeof(ImageSource),
        typeof(MultiStageImageViewer),
        new(SelectedImage_PropertyChanged));

    public ImageSource SelectedImage
    {
        get => (ImageSource)GetValue(SelectedImageProperty);
        set => SetValue(SelectedImageProperty, value);
    }

    private static void SelectedImage_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        // The callback only checks the owner type and changes nothing.
        if (obj as MultiStageImageViewer is not MultiStageImageViewer dialog)
            return;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        SingleImageDisplayGrid.Visibility = Visibility.Collapsed;
    }
}
