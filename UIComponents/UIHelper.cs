using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace UIComponents
{
    /// <summary>
    /// UI Component and Tree Helper Functions
    /// </summary>
    public static partial class UIHelper
    {
        /// <summary>
        /// Searches for an element of a specific type in the application's visual tree.
        /// </summary>
        /// <typeparam name="T">The type of element to look for.</typeparam>
        /// <param name="ControlName">The name of the element to find, or null to search by type alone.</param>
        /// <returns>The element of the specified type and name, or null if no such element exists.</returns>
        public static T Find<T>(string? ControlName = null) where T : DependencyObject
        {
            Window? mainAppWindow = null; T? reqControl = null;
            foreach (Window window in Application.Current.Windows)
            {
                // Only the application's main window is searched; with none the visual tree is
                // walked from null.
                if (window == Application.Current.MainWindow) { mainAppWindow = window; }
            }
            foreach (T element in FindVisualChildren<T>(mainAppWindow))
            {
                if (element is null) { continue; }
                try
                {
                    string? elementName = element.GetType().GetProperty("Name")?.GetValue(element, null)?.ToString();
                    // With no name given, the first element whose Name is not null matches; in
                    // either case only the first match is kept.
                    if (elementName == ControlName || (ControlName is null && elementName is not null)) { reqControl ??= element; }
                }
                catch (Exception ex) { Debug.WriteLine($"Error encountered when searching for control: {ex.Message}"); return null; }
            }
            return reqControl;
        }
        public static void MoveListViewColumn(ListViewColumn control, int oldIndex, int newIndex)
        {
            // Indexes outside the list or equal indexes leave the columns untouched.
            if (oldIndex < 0 || oldIndex >= control.AvailableColumns.Count || newIndex < 0 || newIndex >= control.AvailableColumns.Count || oldIndex == newIndex) { return; }
            ListViewColumnHeader columnToMove = control.AvailableColumns[oldIndex];
            // Removal comes before insertion, so newIndex counts positions in the list with the
            // column already taken out.
            control.AvailableColumns.RemoveAt(oldIndex);
            control.AvailableColumns.Insert(newIndex, columnToMove);
        }

        #region Control Backup State
        /// <summary>
        /// The default is read from a ControlHolder named after the control plus "_def_Width" in
        /// the main window; NaN means no such holder exists.
        /// </summary>
        public static double GetDefaultControlWidth(DependencyObject control) { return Application.Current.MainWindow.FindName(control.GetValue(FrameworkElement.NameProperty) + "_def_Width") is ControlHolder holder ? (double) holder.Value : double.NaN; }
        private static double GetBackupWidth(DependencyObject obj) { return (double) obj.GetValue(BackupWidthProperty); }
        private static void SetBackupWidth(DependencyObject obj, double value) { obj.SetValue(BackupWidthProperty, value); }
        private static readonly DependencyProperty BackupWidthProperty = DependencyProperty.RegisterAttached(
            "BackupWidth", typeof(double), typeof(UIHelper), new PropertyMetadata(0.0));
        public static double GetDefaultControlHeight(DependencyObject control) { return Application.Current.MainWindow.FindName(control.GetValue(FrameworkElement.NameProperty) + "_def_Height") is ControlHolder holder ? (double) holder.Value : double.NaN; }
        private static double GetBackupHeight(DependencyObject obj) { return (double) obj.GetValue(BackupHeightProperty); }
        private static void SetBackupHeight(DependencyObject obj, double value) { obj.SetValue(BackupHeightProperty, value); }
        private static readonly DependencyProperty BackupHeightProperty = DependencyProperty.RegisterAttached(
            "BackupHeight", typeof(double), typeof(UIHelper), new PropertyMetadata(0.0));
        public static double GetDefaultControlPositionX(DependencyObject control) { return Application.Current.MainWindow.FindName(control.GetValue(FrameworkElement.NameProperty) + "_def_LeftCoord") is ControlHolder holder ? (double) holder.Value : double.NaN; }
        private static double GetBackupPositionX(DependencyObject obj) { return (double) obj.GetValue(BackupPositionXProperty); }
        private static void SetBackupPositionX(DependencyObject obj, double value) { obj.SetValue(BackupPositionXProperty, value); }
        private static readonly DependencyProperty BackupPositionXProperty = DependencyProperty.RegisterAttached(
        "BackupPositionX", typeof(double), typeof(UIHelper), new PropertyMetadata(0.0));
        public static double GetDefaultControlPositionY(DependencyObject control) { return Application.Current.MainWindow.FindName(control.GetValue(FrameworkElement.NameProperty) + "_def_TopCoord") is ControlHolder holder ? (double) holder.Value : double.NaN; }
        private static double GetBackupPositionY(DependencyObject obj) { return (double) obj.GetValue(BackupPositionYProperty); }

        private static void SetBackupPositionY(DependencyObject obj, double value) { obj.SetValue(BackupPositionYProperty, value); }

        private static readonly DependencyProperty BackupPositionYProperty = DependencyProperty.RegisterAttached(
        "BackupPositionY", typeof(double), typeof(UIHelper), new PropertyMetadata(0.0));
        #endregion
        /// <summary>Asynchronously allows the given window to be brought to the foreground on Windows 6.x systems.</summary>
        /// <param name="hwnd">The handle of the window.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public static Task AllowSetForegroundWindowAsync(IntPtr hwnd)
        {
            return Task.Factory.StartNew(() =>
            {
                // The call is made only when the OS major version is 6; elsewhere the task does
                // nothing.
                if (Environment.OSVersion.Version.Major == 6)
                    AllowSetForegroundWindow((int)hwnd);
            }).ContinueWith(t =>
            {
                var e = t.Exception;
                if (e is not null) Debug.WriteLine(e);
            });
        }
    }
    /// <summary>
    /// Extends the base class of listviews to allow for further adaptation to individualized columns
    /// <c>CreateListViewNewColumn</c> extends the base column object to allow for <c>ColumnTag</c> tagging.
    /// </summary>
    public class ListViewColumn : ListView
    {
        public static readonly DependencyProperty AvailableColumnsProperty = DependencyProperty.Register(
            nameof(AvailableColumns), typeof(AvailableColumns), typeof(ListViewColumn), new FrameworkPropertyMetadata(new AvailableColumns(), FrameworkPropertyMetadataOptions.AffectsRender)
        );
        public AvailableColumns? AvailableColumns { get => (AvailableColumns) GetValue(AvailableColumnsProperty); set => SetValue(AvailableColumnsProperty, value); }
        public ListViewColumn()
        {
            SetCurrentValue(AvailableColumnsProperty, new AvailableColumns());
        }
        /// <summary>
        /// Adds a <c>ListViewNewColumn</c> object to the underlying collection for tracking availalbe column names and sorting status
        /// </summary>
        /// <param name="name">Name of the CustomColumnHeader</param>
        /// <param name="isSortable">Whether the column can be sorted or not by the underlying listview</param>
        /// <param name="sortAscending">Ascending or descending sorting container</param>
        public void CreateListViewNewColumn(string name, bool isSortable = false, bool? sortAscending = null, Visibility? columnVisibility = null)
        {
            // The name combines the spaceless tag with the count plus one, e.g. "Sample Id" as the
            // third column gives "Col_SampleId3_Lbl".
            if (AvailableColumns is null) { AvailableColumns = new AvailableColumns(); }
            AvailableColumns.Add(new ListViewColumnHeader
            {
                Name = "Col_" + name.Replace(" ", "") + (AvailableColumns.Count + 1) + "_Lbl",
                ColumnTag = name,
                ColumnSortedBy = sortAscending,
                IsColumnSortable = isSortable,
                ColumnVisibility = columnVisibility ?? Visibility.Visible
            });
        }
        public void RemoveAllListViewColumns()
        {
            AvailableColumns.Clear();
        }
        public ListViewColumnHeader? GetColumn(string column)
        {
            // Returns the first header whose tag matches exactly, case-sensitive.
            foreach (ListViewColumnHeader obj in AvailableColumns) { if (obj.ColumnTag == column) { return obj; } }
            return null;
        }
        public void SetColumnVisibility(string column, Visibility visibility)
        {
            // Every header with a matching tag is changed, not just the first.
            foreach (ListViewColumnHeader obj in AvailableColumns) { if (obj.ColumnTag == column) { obj.ColumnVisibility = visibility; } }
        }
    }
    /// <summary>
    /// Class which extends the base GridViewColumnHeader to include variables for whether the column header can be sorted by;
    /// and, whether to sort ascending <c>true</c>, or descending <c>false</c>
    /// </summary>
    public class ListViewColumnHeader : GridViewColumnHeader
    {
        public static readonly DependencyProperty ColumnTagProperty = DependencyProperty.Register(
            nameof(ColumnTag), typeof(string), typeof(ListViewColumnHeader), new FrameworkPropertyMetadata("Column Header", FrameworkPropertyMetadataOptions.AffectsRender)
        );
        public static readonly DependencyProperty ColumnSortedByProperty = DependencyProperty.Register(
            nameof(ColumnSortedBy), typeof(bool?), typeof(ListViewColumnHeader), new FrameworkPropertyMetadata(default, FrameworkPropertyMetadataOptions.AffectsRender)
        );
        public static readonly DependencyProperty ColumnVisibilityProperty = DependencyProperty.Register(
            nameof(ColumnVisibility), typeof(Visibility), typeof(ListViewColumnHeader), new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.AffectsRender)
        );
        public static readonly DependencyProperty IsColumnSortableProperty = DependencyProperty.Register(
            nameof(IsColumnSortable), typeof(bool), typeof(ListViewColumnHeader), new FrameworkPropertyMetadata(false)
        );
        public string? ColumnTag { get => (string) GetValue(ColumnTagProperty); set => SetValue(ColumnTagProperty, value); }
        public bool? ColumnSortedBy { get => (bool?) GetValue(ColumnSortedByProperty); set => SetValue(ColumnSortedByProperty, value); }
        public Visibility ColumnVisibility { get => (Visibility) GetValue(ColumnVisibilityProperty); set => SetValue(ColumnVisibilityProperty, value); }
        public bool IsColumnSortable { get => (bool) GetValue(IsColumnSortableProperty); set => SetValue(IsColumnSortableProperty, value); }
    }
}
