/*
 * Wraps one JumperState for editing: the timer is copied into a local field that the view edits
 * freely, and only SaveCommand hands it to the state and reads the state's value back.
 */
using System.Windows.Input;
using milador.core;
using JumperState = milador.evvodor.connection.model.JumperState;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// One response-time jumper of JumperListControlModel (JumperListControl): whether it is set
    /// and its time in seconds, which SaveCommand writes (JumperState.setTimer ->
    /// Port.SetResponseTimeJumper).
    /// </summary>
    public class JumperViewModel : PropertyNotificationObject
    {
        private readonly JumperState _state;
        private double _timer;
        private RelayCommand _saveCommand;

        public JumperViewModel(JumperState state)
        {
            _state = state;
            // Edits to Timer stay in this copy; the state is not touched until SaveCommand runs.
            _timer = state.Timer;
        }

        public int Index
        {
            get { return _state.Index; }
        }

        public bool IsSet
        {
            get { return _state.IsSet; }
        }

        public double Timer
        {
            get { return _timer; }
            set { SetNotifyValue(ref _timer, value, "Timer"); }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(a =>
                    {
                        _state.setTimer(_timer);
                        // Reading the state back makes _timer equal _state.Timer, so the command's
                        // condition turns false until the next edit.
                        Timer = _state.Timer;
                    }, b => _timer != _state.Timer);
                return _saveCommand;
            }
        }
    }
}
