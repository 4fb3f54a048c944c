using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

namespace UIComponents;

/// <summary>
/// Edits the values of a sequence, one per row, in the units shown; it can be submitted while
/// every value is a number. Result is the sequence joined by commas.
/// </summary>
public partial class EditRecipeSequenceDialog : IDialogResult<string>
{
    public static readonly DependencyProperty ResultProperty = DependencyProperty.Register(
        nameof(Result), typeof(string), typeof(EditRecipeSequenceDialog), new PropertyMetadata(null));

    public EditRecipeSequenceDialog(IEnumerable<double> values, string unitSymbol)
    {
        UnitSymbol = unitSymbol;
        // Invariant culture is used both ways, so 1.5 is written and read as "1.5" whatever the
        // machine's locale.
        Values = new ObservableCollection<StringWrapper>(values.Select(v => new StringWrapper(v.ToString(CultureInfo.InvariantCulture))));
        InitializeComponent();
        Validate();
    }

    public ObservableCollection<StringWrapper> Values { get; }

    public string UnitSymbol { get; }

    public string Result
    {
        get => (string)GetValue(ResultProperty);
        set => SetValue(ResultProperty, value);
    }

    private void Validate()
    {
        // An empty list cannot be submitted. Float allows no thousands separator, so "1,000" is
        // rejected and cannot break up the comma-joined Result.
        CanSubmit = Values.Count > 0 && Values.All(v => double.TryParse(v.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        // Values are trimmed in Result, e.g. rows " 1.5" and "2" give "1.5,2". Null means the
        // dialog cannot be submitted.
        Result = CanSubmit ? string.Join(",", Values.Select(v => v.Text.Trim())) : null;
    }

    private void Value_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Validate();

    private void AddValue_Click(object sender, RoutedEventArgs e)
    {
        // A new row copies the last value, or "0" when the list is empty.
        Values.Add(new StringWrapper(Values.LastOrDefault()?.Text ?? "0"));
        Validate();
    }

    private void RemoveValue_Click(object sender, RoutedEventArgs e)
    {
        if (ValueList.SelectedItem is StringWrapper selected)
            Values.Remove(selected);
        Validate();
    }

    public override void Cancel() => Result = null;
}
