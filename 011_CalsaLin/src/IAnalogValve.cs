namespace CalsaLin
{
    public interface IAnalogValve : IClosableValve
    {
        /// <summary>
        /// Null when the current opening is not known.
        /// </summary>
        decimal? CurrentPercentage { get; }

        decimal StepSizePercentage { get; set; }

        bool IsOperating { get; }

        /// <summary>
        /// Steps the valve by StepSizePercentage in the given direction.
        /// </summary>
        void StepOpen();
        void StepClose();

        RelayCommand StepOpenCommand { get; }
        RelayCommand StepCloseCommand { get; }
    }
}
