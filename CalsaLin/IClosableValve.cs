/*
 * Extends a valve with closing, plus commands for opening and closing.
 */
namespace CalsaLin
{
    public interface IClosableValve : IValve
    {
        void Close();

        RelayCommand CloseCommand { get; }
        RelayCommand OpenCommand { get; }
    }
}
