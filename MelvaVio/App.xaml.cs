using System.Windows;

namespace MelvaVio
{
    /// <summary>
    /// MelvaVio's start: StartupUri opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
