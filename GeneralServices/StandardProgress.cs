namespace GeneralServices
{
    /// <summary>
    /// Holds progress that is clamped to 0–100 and a task label capped at 30 characters.
    /// </summary>
    public class StandardProgress
    {
        #region Fields

        public const int MAX_TASK_LENGTH = 30;
        private string _currentTask;
        private int _currentProgress;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public StandardProgress()
        {
        }

        /// <summary>
        /// Constructor with values for current percent and task.
        /// </summary>
        /// <param name="progress">Current percent value (0 to 100).</param>
        /// <param name="task">Current task being performed.</param>
        public StandardProgress(int progress, string task)
        {
            CurrentProgress = progress;
            CurrentTask = task;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Current task being performed.
        /// </summary>
        public string CurrentTask
        {
            get => _currentTask;
            set
            {
                if (_currentTask != value)
                {
                    // Longer labels are truncated to their first 30 characters. Null is kept as
                    // null.
                    _currentTask = (value?.Length > MAX_TASK_LENGTH) ? value[..MAX_TASK_LENGTH] : value;
                }
            }
        }

        /// <summary>
        /// Progress from 0 to 100
        /// </summary>
        public int CurrentProgress
        {
            get => _currentProgress;
            set
            {
                // Values are clamped, so -5 is stored as 0 and 150 is stored as 100.
                if (_currentProgress != value) { _currentProgress = (value < 0) ? 0 : ((value > 100) ? 100 : value); }
            }
        }
        #endregion Properties
    }
}
