namespace CalsaLin
{
    public interface IClosableValve : IValve
    {
        void Open();
        void Close();

        RelayCommand CloseCommand { get; }
        RelayCommand OpenCommand { get; }
    }
}
