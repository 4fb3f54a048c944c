/*
 * Extends a closable valve with a nullable open percentage, a step size, and step open and close
 * methods with matching commands.
 */
namespace CalsaLin
{
    public interface IAnalogValve : IClosableValve
    {
        decimal? CurrentPercentage { get; set; }

        decimal StepSizePercentage { get; set; }

        void StepOpen();
        void StepClose();

        RelayCommand StepOpenCommand { get; }
        RelayCommand StepCloseCommand { get; }
    }
}
