/*
 * Code-behind that loads the pressure sensor display resource dictionary.
 */
using System.Windows;

namespace UIComponents
{
    public partial class PressureSensorDisplayTemplate : ResourceDictionary {
        public PressureSensorDisplayTemplate()
            => InitializeComponent();
    }
}
