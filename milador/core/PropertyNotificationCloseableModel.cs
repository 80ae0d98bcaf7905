using System;

namespace milador.core
{
    /// <summary>
    /// View model of a window: Close() raises RequestClose, and the window subscribed to it closes
    /// itself.
    /// </summary>
    public class PropertyNotificationCloseableModel : PropertyNotificationObject
    {
        public event Action RequestClose;

        /// <summary>
        /// Overrides do their own clean-up first and then call base.Close().
        /// </summary>
        public virtual void Close()
        {
            Action handler = RequestClose;
            if (handler != null)
                handler();
        }
    }
}
