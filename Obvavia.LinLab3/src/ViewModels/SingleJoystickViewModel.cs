using System;
using System.Reactive;
using ReactiveUI;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// View model for the single joystick user control
    /// </summary>
    public class SingleJoystickViewModel : ViewModelBase
    {
        // Private action fields
        private Action<double, double> _NewDataAction;


        /// <summary>
        /// Public constructor
        /// </summary>
        public SingleJoystickViewModel(Action<double, double> newDataAction)
        {
            // Joystick moves are only forwarded; a null action makes NewData do nothing.
            _NewDataAction = newDataAction;
        }

        /// <summary>
        /// newdata
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void NewData(double x, double y)
        {
            _NewDataAction?.Invoke(x, y);
        }
    }
}
