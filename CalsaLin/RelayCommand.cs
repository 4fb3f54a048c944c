using System;
using System.Diagnostics;
using System.Windows.Input;

namespace CalsaLin
{
    public partial class RelayCommand : ICommand
    {
        /// <summary>
        /// Gets or Sets the CommandName
        /// </summary>
        public string? CommandName { get; set; }
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;


        /// <summary>
        /// Overload with no predicate, so the command is always executable.
        /// </summary>
        public RelayCommand(Action<object> execute, string commandName)
            : this(execute, null, commandName)
        {

        }

        /// <summary>
        /// Initializes a new instance of the RelayCommand class
        /// </summary>
        /// <param name="execute">
        /// The execution logic.
        /// </param>
        /// <param name="canExecute">
        /// The execution status logic.
        /// </param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, string commandName)
        {
            // A null action fails at construction instead of when the command runs.
            if (execute == null)
                throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
            CommandName = commandName;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // A null predicate means the command can always execute.
            return _canExecute == null ? true : _canExecute(parameter);
        }

        #region "ICommand"

       


        public event EventHandler? CanExecuteChanged
        {
            // Forwards to CommandManager.RequerySuggested, which WPF raises on input and focus
            // changes. That event holds handlers weakly, so subscribers must keep their delegate
            // alive.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }


        #endregion
    }
}
