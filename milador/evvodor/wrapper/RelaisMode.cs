/*
 * Wraps each QuaviTra.CommProt RelaisMode value with display text, one shared instance per value.
 * The static constructor creates the cache and stores a wrapper for every defined enum value.
 * Because of that, PossibleModes is complete from the first use of the type, and
 * FromCommProtRelaisMode mostly returns stored entries. The text reloads whenever
 * CultureLoader.Instance raises PropertyChanged.
 */
#region +++++++++++++++ using directives ++++++++++++++++++++++

using System;
using milador.core;
using milador.evvodor.culture;
using QuaviTra.CommProt;
using System.Collections.Generic;
using milador.evvodor.connection;
using milador.framework;
using System.Collections.ObjectModel;
using System.Linq;

#endregion

namespace milador.evvodor.wrapper
{
    public partial class RelaisMode : PropertyNotificationObject
    {
        private const string __prefix = "relaismode.";
        private string _stringRepresentation;
        /// <summary>
        /// Has to exist before FromCommProtRelaisMode is called, since locking on null throws
        /// ArgumentNullException.
        /// </summary>
        private static readonly Dictionary<QuaviTra.CommProt.RelaisMode, RelaisMode> _cache;

        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        private readonly QuaviTra.CommProt.RelaisMode _commProtRelaisMode;

        private RelaisMode(QuaviTra.CommProt.RelaisMode commProtRelaisMode)
        {
            _commProtRelaisMode = commProtRelaisMode;
            loadStringRepresentationOfSelectedLocale();
            // Since each value is constructed only once, there is one culture subscription per
            // mode value.
            CultureLoader.Instance.PropertyChanged += (a, b) => loadStringRepresentationOfSelectedLocale();
        }

        public QuaviTra.CommProt.RelaisMode CommProtRelaisMode
        {
            get { return _commProtRelaisMode; }
        }

        public override string ToString()
        {
            return _stringRepresentation;
        }

        public static RelaisMode FromCommProtRelaisMode(QuaviTra.CommProt.RelaisMode commProtRelaisMode)
        {
            lock (_cache)
            {
                // Only undefined values, such as cast integers, reach the creation path after
                // static initialization.
                if (_cache.ContainsKey(commProtRelaisMode))
                {
                    return (_cache[commProtRelaisMode]);
                }
                var relMod = new RelaisMode(commProtRelaisMode);
                _cache.Add(commProtRelaisMode, relMod);
                return relMod;
            }
        }

        static RelaisMode()
        {
            // Created before the loop, because FromCommProtRelaisMode locks on it and adds to it.
            _cache = new Dictionary<QuaviTra.CommProt.RelaisMode, RelaisMode>();
            foreach (var item in Enum.GetValues(typeof(QuaviTra.CommProt.RelaisMode)))
            {
                // The result is discarded; the call only populates the cache. Aliased enum names
                // with equal values produce a single entry.
                RelaisMode.FromCommProtRelaisMode((QuaviTra.CommProt.RelaisMode)item);
            }
        }

        public static ReadOnlyCollection<RelaisMode> PossibleModes
        {
            // Builds a fresh read-only copy on each read, in Dictionary enumeration order, which
            // may differ from the enum's declaration order.
            get { return RelaisMode._cache.Values.ToList().AsReadOnly(); }
        }
    }
}
