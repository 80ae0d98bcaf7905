/*
 * Wraps a QuaviTra.CommProt output type with display text and a separately assignable Unit string.
 * A locked cache hands out one shared instance per value. The display text is loaded in the
 * constructor and reloaded whenever CultureLoader.Instance raises PropertyChanged. Both
 * StringRepresentation and Unit notify bound views when they change.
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
    /// wrapper around the QuaviTra.CommProt.PhysOutputType
    /// provides enum string conversion
    /// </summary>
    public partial class PhysOutputType : PropertyNotificationObject
    {
        private const string __prefix = "physoutputtype.";
        private const string __prefixunit = "physoutputunit.";
        private string _stringRepresentation;
        private string _unit;
        private readonly QuaviTra.CommProt.PhysOutputType _type;

        /// <summary>
        /// delivers the string representation to display in viewz
        /// </summary>
        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            // The private setter means only the wrapper itself can replace the text, through its
            // locale reload.
            private set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        public string Unit
        {
            get { return _unit; }
            // Public and raises PropertyChanged, so views bound to Unit update whenever it is
            // assigned.
            set { SetNotifyValue(ref _unit, value, "Unit"); }
        }

        public QuaviTra.CommProt.PhysOutputType Type
        {
            get { return _type; }
        } 

        private PhysOutputType(QuaviTra.CommProt.PhysOutputType type)
        {
            _type = type;
            loadStringRepresentationOfSelectedLocale();
            // This subscription lasts as long as CultureLoader.Instance. Because instances are
            // cached, each value subscribes only once.
            CultureLoader.Instance.PropertyChanged += (a, b) => loadStringRepresentationOfSelectedLocale();
        }

        public override string ToString()
        {
            // Returns the field directly, so it can be null until the text has been loaded.
            return _stringRepresentation;
        }

        private static readonly Dictionary<QuaviTra.CommProt.PhysOutputType, PhysOutputType> _cache = new Dictionary<QuaviTra.CommProt.PhysOutputType, PhysOutputType>();

        public static PhysOutputType FromCommProtType(QuaviTra.CommProt.PhysOutputType type)
        {
            // The check and the add run under one lock, so every caller receives the same wrapper
            // for a given type value.
            lock (_cache)
            {
                if (_cache.ContainsKey(type))
                {
                    return (_cache[type]);
                }
                var typeWrapper = new PhysOutputType(type);
                _cache.Add(type, typeWrapper);
                return typeWrapper;
            }
        }
    }
}
