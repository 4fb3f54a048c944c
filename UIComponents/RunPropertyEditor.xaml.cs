using PortalWebServer.Api.Data.Entities;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Edits a run's values of its test type's properties (required ones marked "*"); it can be
/// submitted once every required operator value is filled. Result holds the run's values, the
/// existing ones updated and the missing ones added (empty values are null, which
/// ProjectExecution.SetRunPropertyValues drops).
/// </summary>
public partial class RunPropertyEditor : IDialogResult<ICollection<RunPropertyValue>>
{
    public record Row(TestTypeProperty Property, StringWrapper Value)
    {
        public string Label => Property.Property?.Name + (!Property.IsOptional && Property.IsOperatorValue ? " *" : "");
    }

    private readonly ICollection<RunPropertyValue> values;

    public RunPropertyEditor(ICollection<TestTypeProperty> properties, ICollection<RunPropertyValue> values)
    {
        this.values = values ?? new List<RunPropertyValue>();
        Rows = properties.Select(p => new Row(p, new StringWrapper(this.values.FirstOrDefault(v => v.PropertyId == p.PropertyId)?.Value))).ToList();
        InitializeComponent();
        Value_TextChanged(null, null);
    }

    public List<Row> Rows { get; }

    public ICollection<RunPropertyValue> Result { get; private set; }

    private void Value_TextChanged(object sender, TextChangedEventArgs e)
        => CanSubmit = Rows.All(r => r.Property.IsOptional || !r.Property.IsOperatorValue || !string.IsNullOrWhiteSpace(r.Value.Text));

    public override void Submit()
    {
        var result = values.ToList();
        foreach (var row in Rows)
        {
            var value = result.FirstOrDefault(v => v.PropertyId == row.Property.PropertyId);
            if (value == null)
            {
                value = new RunPropertyValue { PropertyId = row.Property.PropertyId };
                result.Add(value);
            }
            value.Value = string.IsNullOrWhiteSpace(row.Value.Text) ? null : row.Value.Text.Trim();
        }
        Result = result;
    }
}
