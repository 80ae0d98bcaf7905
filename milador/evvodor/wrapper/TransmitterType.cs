/*
 * Wraps a QuaviTra.CommProt ExternalTransmitterType with display text and a separately assignable
 * Unit string. A locked cache provides one shared instance per value. The display text is loaded
 * in the constructor and reloaded whenever CultureLoader.Instance raises PropertyChanged. Unlike
 * PhysOutputType, both properties here have public setters.
 */
#region +++++++++++++++ using directives ++++++++++++++++++++++

using System;
using QuaviTra.CommProt;
using milador.core;
using milador.evvodor.culture;
using System.Collections.Generic;
using milador.evvodor.connection;
using milador.framework;

#endregion

namespace milador.evvodor.wrapper
{
    /// <summary>
    /// wrapper around the QuaviTra.CommProt.ExternalTransmitterType
    /// provides enum string conversion
    /// </summary>
    public partial class TransmitterType : PropertyNotificationObject
    {
        private const string __prefix = "transmittertype.";
        private const string __prefixunit = "transmittertypeunit.";
        private string _stringRepresentation;
        private string _unit;
        private readonly ExternalTransmitterType _type;

        /// <summary>
        /// delivers the string representation to display in viewz
        /// </summary>
        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            // Public, so code outside the class can overwrite the display text; the next culture
            // change reloads it.
            set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        public string Unit
        {
            get { return _unit; }
            // Raises PropertyChanged for "Unit", so bound views refresh when it is assigned.
            set { SetNotifyValue(ref _unit, value, "Unit"); }
        }

        public ExternalTransmitterType Type
        {
            get { return _type; }
        } 

        private TransmitterType(ExternalTransmitterType type)
        {
            _type = type;
            loadStringRepresentationOfSelectedLocale();
            // Because each type value is constructed only once, this subscription is made once per
            // value and never removed.
            CultureLoader.Instance.PropertyChanged += (a,b) => loadStringRepresentationOfSelectedLocale();
        }

        public override string ToString()
        {
            // Returns the field directly, so it may be null until the text has been loaded.
            return _stringRepresentation;
        }
        
        private static readonly Dictionary<ExternalTransmitterType, TransmitterType> _cache =
            new Dictionary<ExternalTransmitterType, TransmitterType>();
        public static TransmitterType FromCommProtType(ExternalTransmitterType type)
        {
            // The check and the add are one locked step, so all callers share the same wrapper for
            // a given ExternalTransmitterType value.
            lock (_cache)
            {
                if (_cache.ContainsKey(type))
                {
                    return (_cache[type]);
                }
                var typeWrapper = new TransmitterType(type);
                _cache.Add(type, typeWrapper);
                return typeWrapper;
            }
        }

    }
}
