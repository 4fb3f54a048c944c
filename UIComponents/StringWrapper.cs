/*
 * Holds a single string in a Text property that raises change notification through
 * NotifiableBase's SetAndNotify whenever it is set.
 */
using GeneralServices;
using System.Windows.Controls;

namespace UIComponents;


public class StringWrapper : NotifiableBase
{
    private string _Text;
    public string Text
    {
        get => _Text;
        set => SetAndNotify(ref _Text, value);
    }

    public StringWrapper(string text)
    {
        this.Text = text;

    }
}
