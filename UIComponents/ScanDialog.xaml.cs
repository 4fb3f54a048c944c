using CalsaLin;
using System.Windows.Input;

namespace UIComponents;

/// <summary>
/// Takes a scanned (or typed) id and Enter, and looks the item of the scanned type up under the
/// parent id (ProjectExecution.ValidateScannedItem); the dialog can be submitted once an item was
/// found.
/// </summary>
public partial class ScanDialog : IDialogResult<object>
{
    private readonly long parentId;
    private readonly Type scanningType;

    public ScanDialog(long parentId, Type scanningType)
    {
        this.parentId = parentId;
        this.scanningType = scanningType;
        InitializeComponent();
        ScanLabel.Content = $"Scan or type the {scanningType.Name} id, then press Enter";
        Loaded += (_, _) => ScanText.Focus();
    }

    public object Result { get; private set; }

    private async void ScanText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        Result = null;
        CanSubmit = false;
        if (!long.TryParse(ScanText.Text.Trim(), out var id))
        {
            ScanStatus.Text = "Not a valid id.";
            return;
        }

        ScanStatus.Text = "Checking...";
        Result = await ProjectExecution.Instance.ValidateScannedItem(id, parentId, scanningType);
        CanSubmit = Result != null;
        ScanStatus.Text = Result != null ? $"{scanningType.Name} {id} found." : $"No {scanningType.Name} {id} available here.";
    }
}
