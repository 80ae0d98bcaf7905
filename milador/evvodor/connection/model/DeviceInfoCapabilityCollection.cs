namespace milador.evvodor.connection.model
{
    using milador.core;

    /// <summary>This class represents a collection of device capabilities data model.</summary> 
    public class DeviceInfoCapabilityCollection : PropertyNotificationObject
    {
        private readonly TorvivanBindingList<CapabilityClass> _values = new TorvivanBindingList<CapabilityClass>();

        /// <summary>Gets the values.</summary>
        public TorvivanBindingList<CapabilityClass> Values
        {
            get
            {
                return _values;
            }
        }

        /// <summary>Add a new value.</summary>
        /// <param name="value">The capability object.</param>
        public void Add( CapabilityClass value )
        {
            // Duplicates are skipped, so adding the same capability twice leaves a single entry;
            // the check uses the type's equality.
            if( !_values.Contains( value ) )
            {
                _values.Add( value );
            }
        }

        /// <summary>Remove value.</summary>
        /// <param name="value">The capability object as view model.</param>
        public void Remove( CapabilityClass value )
        {
            // Removing a capability that is not in the list does nothing.
            _values.Remove( value );
        }
    }
}
