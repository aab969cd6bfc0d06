using System;
using System.Windows.Input;

namespace GarviTor.WPF.MVVMComponents
{
    /// <summary>A command that runs an action; always executable.</summary>
    public class Command : ICommand
    {
        private readonly Action m_Action;

        public Command(Action action)
        {
            m_Action = action;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => m_Action();
    }
}
