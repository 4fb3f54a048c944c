/*
 * Code-behind that loads the pump display resource dictionary.
 */
using System.Windows;

namespace UIComponents
{
    public partial class PumpDisplayTemplate : ResourceDictionary {
        public PumpDisplayTemplate()
            => InitializeComponent();
    }
}
