/*
 * Code-behind that loads the temperature controller display resource dictionary.
 */
using System.Windows;

namespace UIComponents {
    public partial class TemperatureControllerDisplayTemplate : ResourceDictionary {
        public TemperatureControllerDisplayTemplate()
            => InitializeComponent();
    }
}
