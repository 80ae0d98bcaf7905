/*
 * Wraps a raw QuaviTra measurement code as a unit with display text, one shared instance per code
 * from a locked cache. The text is loaded at construction and reloaded on each culture change.
 * IsCompatible tells whether the code is among the codes MVEnumerator lists for a given class.
 * MVCode depends on both the shared identity and this compatibility check.
 */
#region +++++++++++++++ using directives ++++++++++++++++++++++

using milador.core;
using milador.evvodor.culture;
using QuaviTra.Measurement;
using System.Collections.Generic;
using milador.evvodor.connection;
using milador.framework;

#endregion

namespace milador.evvodor.wrapper
{
    /// <summary>
    ///   wrapper around the QuaviTra.Measurement.MVUnit
    ///   provides enum string conversion
    /// </summary>
    public partial class MVUnit : PropertyNotificationObject
    {
        private const string __prefix = "mvunit.";
        private readonly QuaviTra.Measurement.MVCode _code;
        private string _stringRepresentation;

        private MVUnit(QuaviTra.Measurement.MVCode code)
        {
            _code = code;
            loadStringRepresentationOfSelectedLocale();
            // Each code is constructed once because of the cache, so each subscribes only once.
            CultureLoader.Instance.PropertyChanged += (a, b) => loadStringRepresentationOfSelectedLocale();
        }

        private static readonly Dictionary<QuaviTra.Measurement.MVCode, MVUnit> _cache = new Dictionary<QuaviTra.Measurement.MVCode, MVUnit>();


        public QuaviTra.Measurement.MVCode Code
        {
            get { return _code; }
        }

        /// <summary>
        /// delivers the string representation to display in viewz
        /// </summary>
        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        public override string ToString()
        {
            // Returns the field as is, which may be null or empty. MVCode tests the same text with
            // IsNullOrWhiteSpace before appending a unit.
            return _stringRepresentation;
        }

        public static MVUnit FromCommProtMvCode(QuaviTra.Measurement.MVCode code)
        {
            // The lock makes the check and the add happen together, so concurrent callers asking
            // for the same code receive the same instance.
            lock (_cache)
            {
                if (_cache.ContainsKey(code))
                {
                    return (_cache[code]);
                }
                var mvUnitWrap = new MVUnit(code);
                _cache.Add(code, mvUnitWrap);
                return mvUnitWrap;
            }
        }

        public bool IsCompatible(MVClass mvClass)
        {
            // Scans the class's codes in order and stops at the first match. It returns false if
            // the class lists no codes or none match.
            foreach (var code in QuaviTra.Measurement.MVEnumerator.GetCodesOfClass(mvClass.CommProtMVClass))
            {
                if( _code == code)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
