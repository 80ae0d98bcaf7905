/*
 * Wraps each QuaviTra.CommProt RelaisNormalState value with display text and shares one instance
 * per value. The static constructor builds the cache and creates a wrapper for every defined value
 * of the enum. This makes PossibleStates complete from the type's first use and lets
 * FromCommProtState normally return a stored entry. Each wrapper reloads its text whenever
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
    public partial class RelaisNormalState : PropertyNotificationObject
    {
        private const string __prefix = "relaisnormalstate.";
        private string _stringRepresentation;
        /// <summary>
        /// Needs a value before FromCommProtState first runs, because lock on a null reference
        /// throws ArgumentNullException.
        /// </summary>
        private static readonly Dictionary<QuaviTra.CommProt.RelaisNormalState, RelaisNormalState> _cache;

        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        private readonly QuaviTra.CommProt.RelaisNormalState _commProtState;

        private RelaisNormalState(QuaviTra.CommProt.RelaisNormalState commProtState)
        {
            _commProtState = commProtState;
            loadStringRepresentationOfSelectedLocale();
            // Because wrappers are cached, each state value registers this culture handler only
            // once.
            CultureLoader.Instance.PropertyChanged += (a, b) => loadStringRepresentationOfSelectedLocale();
        }

        public QuaviTra.CommProt.RelaisNormalState CommProtState
        {
            get { return _commProtState; }
        }

        public override string ToString()
        {
            return _stringRepresentation;
        }

        public static RelaisNormalState FromCommProtState(QuaviTra.CommProt.RelaisNormalState state)
        {
            lock (_cache)
            {
                // After static initialization, only values outside the enum's defined set, such as
                // cast integers, lead to new wrappers here.
                if (_cache.ContainsKey(state))
                {
                    return (_cache[state]);
                }
                var relState = new RelaisNormalState(state);
                _cache.Add(state, relState);
                return relState;
            }
        }

        static RelaisNormalState()
        {
            // Assigned before the loop, since every FromCommProtState call in it locks on this
            // dictionary and adds to it.
            _cache = new Dictionary<QuaviTra.CommProt.RelaisNormalState, RelaisNormalState>();
            foreach (var item in Enum.GetValues(typeof(QuaviTra.CommProt.RelaisNormalState)))
            {
                // The returned wrapper is ignored; the call exists to fill the cache. Enum names
                // sharing one numeric value yield one entry, thanks to the ContainsKey check.
                RelaisNormalState.FromCommProtState((QuaviTra.CommProt.RelaisNormalState) item);
            }
        }

        public static ReadOnlyCollection<RelaisNormalState> PossibleStates
        {
            // Each read copies the cached values into a new read-only list. The order follows
            // Dictionary enumeration, not necessarily the enum's declaration order.
            get { return RelaisNormalState._cache.Values.ToList().AsReadOnly(); }
        }
    }
}
