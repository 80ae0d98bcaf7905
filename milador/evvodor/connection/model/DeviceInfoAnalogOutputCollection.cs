namespace milador.evvodor.connection.model
{
    using milador.core;

    /// <summary>This class represents a collection of analog output data model.</summary>
    public class DeviceInfoAnalogOutputCollection : PropertyNotificationObject
    {
        private readonly TorvivanBindingList<AnalogOutput> _values = new TorvivanBindingList<AnalogOutput>();

        /// <summary>Gets the values.</summary>
        public TorvivanBindingList<AnalogOutput> Values
        {
            get
            {
                return _values;
            }
        }

        /// <summary>Add a new value.</summary>
        /// <param name="value">The analog output object.</param>
        public void Add( AnalogOutput value )
        {
            // Duplicates are skipped, so adding the same output twice leaves a single entry; the
            // check uses the type's equality.
            if( !_values.Contains( value ) )
            {
                _values.Add( value );
            }
        }

        /// <summary>Remove value.</summary>
        /// <param name="value">The analog output object as view model.</param>
        public void Remove( AnalogOutput value )
        {
            // Removing a value that is not in the list does nothing.
            _values.Remove( value );
        }
    }
}
