/*
 * Wraps a QuaviTra measurement class with display text and the list of unit wrappers that belong
 * to it. FromCommProtMvClass hands out one shared instance per class value. Construction loads the
 * text, fills the unit list from MVEnumerator.GetCodesOfClass while skipping NONE, and subscribes
 * to culture changes to reload the text. Because instances are shared, MVCode can compare classes
 * by reference.
 */
#region +++++++++++++++ using directives ++++++++++++++++++++++

using System.Collections.Generic;
using milador.core;
using milador.evvodor.culture;
using milador.framework;

#endregion

namespace milador.evvodor.wrapper
{
    /// <summary>
    /// wrapper around the QuaviTra.Measurement.MVClass
    /// provides enum string conversion
    /// </summary>
    public partial class MVClass : PropertyNotificationObject
    {
        private string _stringRepresentation;
        private const string __prefix = "mvclass.";
        private readonly QuaviTra.Measurement.MVClass _commProtmvClass;

        /// <summary>
        /// delivers the string representation to display in viewz
        /// </summary>
        public string StringRepresentation
        {
            get { return _stringRepresentation; }
            set { SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation"); }
        }

        /// <summary>
        /// Filled once in the constructor. AvailableUnits returns this same list, so any change a
        /// caller makes is seen by every user of the shared instance.
        /// </summary>
        private readonly List<MVUnit> _availableUnits = new List<MVUnit>();

        private MVClass(QuaviTra.Measurement.MVClass commProtmvClass)
        {
            _commProtmvClass = commProtmvClass;
            loadStringRepresentationOfSelectedLocale();
            fillAvailableUnitList();
            // Each class value is constructed only once because of the cache, so it subscribes
            // only once.
            CultureLoader.Instance.PropertyChanged += (a, b) => loadStringRepresentationOfSelectedLocale();
        }

        public QuaviTra.Measurement.MVClass CommProtMVClass
        {
            get { return _commProtmvClass; }
        }

        public override string ToString()
        {
            return StringRepresentation;
        }

        /// <summary>
        /// Holds one wrapper per class value; entries are never removed.
        /// </summary>
        private static readonly Dictionary<QuaviTra.Measurement.MVClass, MVClass> _cache = new Dictionary<QuaviTra.Measurement.MVClass, MVClass>();

        public static MVClass FromCommProtMvClass(QuaviTra.Measurement.MVClass mvClass)
        {
            // Returning the stored instance keeps identity stable, and MVCode.Get relies on that
            // when it compares classes with ==.
            if (_cache.ContainsKey(mvClass)) 
            {
                return (_cache[mvClass]);
            }
            var mvClassWrap = new MVClass(mvClass);
            _cache.Add(mvClass, mvClassWrap);
            return mvClassWrap;
        }

        public List<MVUnit> AvailableUnits
        {
            get { return _availableUnits; }
        }
       
        private void fillAvailableUnitList()
        {
            // Each unit comes from MVUnit's own cache, so the list holds the shared MVUnit
            // instance for each code, not a separate copy.
            foreach (var mvCode in QuaviTra.Measurement.MVEnumerator.GetCodesOfClass(_commProtmvClass))
            {
                //Skip MVUNIT_NONE (this message is not meant to be displayed)
                if (mvCode == QuaviTra.Measurement.MVCode.NONE) continue;
                var unit = MVUnit.FromCommProtMvCode(mvCode);
                _availableUnits.Add(unit);
            }
        }
    }
}
