namespace milador.evvodor.connection.model
{
    using milador.core;

    /// <summary>This class represents a collection of measure values data model.</summary>
    public class DeviceInfoMeasureValuesCollection : PropertyNotificationObject
    {
        private readonly TorvivanBindingList<MeasureCapability> _values = new TorvivanBindingList<MeasureCapability>();

        /// <summary>Gets the values.</summary>
        public TorvivanBindingList<MeasureCapability> Values
        {
            get
            {
                return _values;
            }
        }

        /// <summary>Add a new measure value.</summary>
        /// <param name="value">The measure value object.</param>
        public void Add( MeasureCapability value )
        {
            // Unlike the output and capability collections, no duplicate check is made, so the
            // same measure value can appear more than once.
            _values.Add( value );
        }

        /// <summary>Remove measure value.</summary>
        /// <param name="value">The measure capability object as view model.</param>
        public void Remove( MeasureCapability value )
        {
            // Only the first matching entry is removed when a value was added more than once.
            _values.Remove( value );
        }
    }
}
