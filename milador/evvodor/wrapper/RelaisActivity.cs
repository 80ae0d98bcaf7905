/*
 * Wraps each QuaviTra.CommProt RelaisActivity value with display text, one shared instance per
 * value. The static constructor creates the cache and fills it with a wrapper for every defined
 * enum value. As a result, PossibleActivities lists all of them as soon as the type is first used,
 * and FromCommProtActivity normally just returns a stored entry. The text is reloaded on every
 * culture change.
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
    public partial class RelaisActivity : PropertyNotificationObject
    {
        private const string __prefix = "relaisactivity.";
        private string _stringRepresentation;
        /// <summary>
        /// Must be non-null before FromCommProtActivity runs, because lock on a null reference
        /// throws ArgumentNullException.
        /// </summary>
        private static readonly Dictionary<QuaviTra.CommProt.RelaisActivity, RelaisActivity> _cache;

        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        private readonly QuaviTra.CommProt.RelaisActivity _commProtActivity;

        private RelaisActivity(QuaviTra.CommProt.RelaisActivity commProtActivity)
        {
            _commProtActivity = commProtActivity;
            loadStringRepresentationOfSelectedLocale();
            // Each value is constructed once because of the cache, so it subscribes only once.
            CultureLoader.Instance.PropertyChanged += (a, b) => loadStringRepresentationOfSelectedLocale();
        }

        public QuaviTra.CommProt.RelaisActivity CommProtActivity
        {
            get { return _commProtActivity; }
        }

        public override string ToString()
        {
            return _stringRepresentation;
        }

        public static RelaisActivity FromCommProtActivity(QuaviTra.CommProt.RelaisActivity activity)
        {
            lock (_cache)
            {
                // A value not defined in the enum, such as an integer cast to it, is not filled in
                // beforehand and gets its wrapper created here.
                if (_cache.ContainsKey(activity))
                {
                    return (_cache[activity]);
                }
                var relAct = new RelaisActivity(activity);
                _cache.Add(activity, relAct);
                return relAct;
            }
        }

        static RelaisActivity()
        {
            // Must come before the loop, because each FromCommProtActivity call locks on this
            // dictionary and adds to it.
            _cache = new Dictionary<QuaviTra.CommProt.RelaisActivity, RelaisActivity>();
            foreach (var item in Enum.GetValues(typeof(QuaviTra.CommProt.RelaisActivity)))
            {
                // Called only for its side effect of caching a wrapper. If two enum names share a
                // numeric value, they map to one key, and the ContainsKey check prevents a
                // duplicate Add.
                RelaisActivity.FromCommProtActivity((QuaviTra.CommProt.RelaisActivity) item);
            }
        }

        public static ReadOnlyCollection<RelaisActivity> PossibleActivities
        {
            // Copies the values into a new list on every call. The order follows Dictionary
            // enumeration, which is not guaranteed to match the enum's declaration order.
            get { return RelaisActivity._cache.Values.ToList().AsReadOnly(); }
        }
    }
}
