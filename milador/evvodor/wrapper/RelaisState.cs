/*
 * Wraps each value of the RelaisNormalState enum in one cached object that carries a localized
 * display string for binding. The static constructor fills the cache with every enum value, so
 * FromCommProtState afterwards only looks up existing instances and PossibleStates lists all of
 * them. Each instance loads its text from the resource key "relaisstate." plus the enum name,
 * scoped to the selected device's product id. It reloads that text whenever CultureLoader raises
 * PropertyChanged and notifies bound views through SetNotifyValue.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using milador.core;
using milador.framework;
using milador.evvodor.connection;
using milador.evvodor.culture;

namespace milador.evvodor.wrapper {
    public class RelaisState : PropertyNotificationObject {
        private readonly QuaviTra.CommProt.RelaisNormalState _commProtState;
        private const string __prefix = "relaisstate.";
        private string _stringRepresentation;
        public string StringRepresentation {
            get { return this._stringRepresentation; }
            set { this.SetNotifyValue(ref this._stringRepresentation, value); }
        }

        /// <summary>
        /// The constructor is private so that instances come only from FromCommProtState, which
        /// keeps one object per enum value.
        /// </summary>
        private RelaisState(QuaviTra.CommProt.RelaisNormalState commProtState) {
            this._commProtState = commProtState;
            this.loadStringRepresentationOfSelectedLocale();
            CultureLoader.Instance.PropertyChanged += (param0, param1) => { this.loadStringRepresentationOfSelectedLocale(); };
        }
        public QuaviTra.CommProt.RelaisNormalState CommProtState
        {
            get { return this._commProtState; }
        }

        public override string ToString() {
            return this._stringRepresentation;
        }

        /// <summary>
        /// The cache is declared with an initializer, so it exists before the static constructor
        /// body starts filling it.
        /// </summary>
        private static readonly Dictionary<QuaviTra.CommProt.RelaisNormalState,RelaisState> _cache = new Dictionary<QuaviTra.CommProt.RelaisNormalState, RelaisState>();

        public static RelaisState FromCommProtState(QuaviTra.CommProt.RelaisNormalState state) {
            lock (_cache) {
                // Returning the cached instance means every lookup of the same enum value yields
                // the same object.
                if (_cache.ContainsKey(state))
                    return _cache[state];

                RelaisState rs = new RelaisState(state);
                _cache.Add(state, rs);
                return rs;
            }
        }

        static RelaisState() {
            foreach (var val in (QuaviTra.CommProt.RelaisNormalState[]) System.Enum.GetValues(typeof (QuaviTra.CommProt.RelaisNormalState))) {
                FromCommProtState(val);
            }
        }

        public static ReadOnlyCollection<RelaisState> PossibleStates
        {
            get { return _cache.Values.ToList().AsReadOnly(); }
        }

        private void loadStringRepresentationOfSelectedLocale() {
            string resource = ResourceAccessor.GetStringResource(__prefix + this._commProtState, Engine.Instance.SafeProductIdOfSelectedDevice);
            // When the resource is missing or empty, the display text falls back to the enum
            // member's name.
            if (string.IsNullOrEmpty(resource)) this.StringRepresentation = this._commProtState.ToString();
            else this.StringRepresentation = resource;
        }
    }
}
