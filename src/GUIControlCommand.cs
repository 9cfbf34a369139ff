using System;
using System.Windows.Input;

namespace KNX_USB_Soft
{
    /// <summary>
    /// Command bound to a control of a window: Execute runs the action the command was built from.
    /// The windows enable and disable their controls themselves, so the command can always execute.
    /// </summary>
    public class GUIControlCommand : ICommand
    {
        private readonly Action<object> action;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public GUIControlCommand(Action<object> action)
        {
            this.action = action;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            action(parameter);
        }
    }
}
