/*
 * Holds a fixed string set at construction and returns it from ToString; because the value never
 * changes, it raises no change notifications.
 */
#region +++++++++++++++ using directives ++++++++++++++++++++++

using milador.core;

#endregion

namespace milador.evvodor.viewTypes
{
    public class ValueHolderProperty : PropertyNotificationObject
    {
        private readonly string _value;

        public ValueHolderProperty(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
