using System.ComponentModel;

namespace milador.core
{
    /// <summary>
    /// PropertyChanged arguments that also carry the value before and after the change.
    /// </summary>
    public class PropertyNotificationEventArgs : PropertyChangedEventArgs
    {
        public PropertyNotificationEventArgs(string propertyName, object oldValue, object newValue)
            : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }
    }

    /// <summary>
    /// Arguments of a change that has not happened yet; a handler sets Cancel to refuse it.
    /// </summary>
    public class CancelPropertyNotificationEventArgs : PropertyNotificationEventArgs
    {
        public CancelPropertyNotificationEventArgs(string propertyName, object oldValue, object newValue)
            : base(propertyName, oldValue, newValue)
        {
        }

        public bool Cancel { get; set; }
    }
}
