using System;
using System.Windows.Input;

namespace QuadaNor
{
    /// <summary>
    /// Command that runs the given action. It can always execute; WPF re-queries it through
    /// CommandManager like any other command.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;

        public RelayCommand(Action execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        // The command parameter is ignored.
        public void Execute(object parameter)
        {
            execute();
        }
    }

    /// <summary>
    /// Command that hands its parameter, cast to T, to the given action, for example the
    /// ListBoxItem or Hyperlink that raised it.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;

        public RelayCommand(Action<T> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        // A parameter of another type makes the cast throw, so a command bound to the wrong
        // element fails at once.
        public void Execute(object parameter)
        {
            execute((T)parameter);
        }
    }
}
