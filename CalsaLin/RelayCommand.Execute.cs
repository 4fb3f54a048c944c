using System;
using GeneralServices;

namespace CalsaLin
{
    public partial class RelayCommand
    {
        /// <summary>
        /// A command with no name and no predicate, so it is always executable.
        /// </summary>
        public RelayCommand(Action<object> execute)
            : this(execute, null, null)
        {
        }

        /// <summary>
        /// Runs the action. When the owner's RelayCommand property of this CommandName carries a
        /// LoggableAttribute, the run is audited and a failure is logged before it is thrown on.
        /// </summary>
        public void Execute(object parameter)
        {
            var logAttribute = _execute.FindRelayCommandLogAttribute(CommandName);
            logAttribute?.LogAudit();
            try
            {
                _execute(parameter);
            }
            catch (Exception ex)
            {
                logAttribute?.LogError(ex);
                throw;
            }
        }
    }
}
