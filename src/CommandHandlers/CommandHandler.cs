using System;
using System.Windows.Input;

namespace ImprovedSetup.CommandHandlers
{
    /// <summary>
    /// Command whose enabled state is a stored flag, not computed on demand. Callers change it
    /// through SetCanExecute so that bound controls are notified.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private Action m_action;
        private bool m_canExecute;
        public CommandHandler(Action action, bool canExecute)
        {
            m_action = action;
            m_canExecute = canExecute;
        }
        public CommandHandler(Action action)
            : this(action, true)
        {
        }
        /// <summary>
        /// Method will be called to check if the command is enabled
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // The parameter is ignored. The answer changes only through SetCanExecute.
            return m_canExecute;
        }
        /// <summary>
        /// A helper function that allows us
        /// 1) to check whether the CanExecuteChanged event of this particular command will be triggered
        /// 2) and then trigger it
        /// </summary>
        public void SetCanExecute(bool canExecute)
        {
            /// Check if the CanExecuteChanged event of this particular command will be triggered
            if (m_canExecute != canExecute)
            {
                m_canExecute = canExecute;

                /// If the object invoking CanExecuteChanged is not a null, then invoke it
                if (CanExecuteChanged != null)
                {
                    // Raised only when the flag actually flips, so setting the same value twice
                    // notifies nobody.
                    CanExecuteChanged.Invoke(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// CanExecuteChanged is defined in the ICommand interface
        /// </summary>
        public event EventHandler CanExecuteChanged;
        /// <summary>
        /// Method will be called to execute the relevant commands
        /// </summary>
        public void Execute(object parameter)
        {
            // The parameter is ignored; the same action runs whatever the binding passes.
            m_action();
        }
    }
}
