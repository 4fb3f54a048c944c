using System.Collections.ObjectModel;

namespace UIComponents;

/// <summary>
/// The column headers a ListViewColumn offers, in display order.
/// </summary>
public class AvailableColumns : ObservableCollection<ListViewColumnHeader>
{
}
