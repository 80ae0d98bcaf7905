/*
 * Pairs a measurement class wrapper with a unit wrapper and shows them as "class [unit]", or as
 * the class alone when the unit text is empty. Instances live in a locked, shared list. They are
 * obtained either from a raw code through FromCommProtMvCode or from a class and unit pair through
 * Get. Both paths build new instances through the constructor, which rejects a unit that is not
 * listed under the class. The text is rebuilt whenever the class or the unit reports a
 * StringRepresentation change, and on every culture change.
 */
using milador.core;
using milador.evvodor.culture;
using System.Collections.Generic;
using System;
using System.Linq;

namespace milador.evvodor.wrapper
{
    /// <summary>
    /// wrapper around the QuaviTra.Measurement.MVCode
    /// provides enum string conversion
    /// </summary>
    public class MVCode : PropertyNotificationObject
    {
        private readonly QuaviTra.Measurement.MVCode _mvCode;
        private string _stringRepresentation;
        private readonly MVClass _class;
        private readonly MVUnit _unit;
        /// <summary>
        /// Searched linearly under a lock. Entries are matched by raw code or by class and unit
        /// reference, and they are never removed.
        /// </summary>
        private static readonly List<MVCode> _cachedMvCodeList = new List<MVCode>();

        public QuaviTra.Measurement.MVCode CommProtMvCode
        {
            get { return _mvCode; }
        }

        private MVCode(MVClass mvclass, MVUnit mvunit)
        {
            // IsCompatible checks that the unit's code is one of the codes listed for the class.
            // An incompatible pair throws here, before anything is added to the cache.
            if (!mvunit.IsCompatible(mvclass))
            {
                throw new ArgumentException(string.Format("Cannot create MVCode with {0} and {1} as parameters.", mvunit, mvclass)); 
            }

            _class = mvclass;
            _unit = mvunit;
            // The raw code comes from the unit, since each unit wraps exactly one raw code.
            _mvCode = mvunit.Code;

            // Assigned to the field directly, so no notification is raised during construction.
            _stringRepresentation = formatStringRepresentation();

            _unit.PropertyChanged += _unit_PropertyChanged;
            // Changes to the class's text also rebuild this text through the same handler.
            _class.PropertyChanged += _unit_PropertyChanged;

            // If this handler runs before the class and unit have refreshed their own text, it
            // formats stale text. Their later StringRepresentation notifications then rebuild it
            // through the handler above.
            CultureLoader.Instance.PropertyChanged += (a, b) => StringRepresentation = formatStringRepresentation();
        }

        private string formatStringRepresentation()
        {
            // With class text "Pressure" and unit text "bar", the result is "Pressure [bar]". With
            // null, empty or whitespace unit text, the result is just "Pressure".
            return _unit != null && !String.IsNullOrWhiteSpace(_unit.StringRepresentation) ? String.Format("{0} [{1}]", _class, _unit) : String.Format("{0}", _class);
        }

        private void _unit_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StringRepresentation")
                StringRepresentation = formatStringRepresentation();
        }

        public static MVCode FromCommProtMvCode(QuaviTra.Measurement.MVCode code)
        {
            MVCode codeWrapper;
            lock (_cachedMvCodeList)
            {
                // A code first seen here is stored with its shared class and unit. A later Get
                // with those same instances finds this entry.
                codeWrapper = _cachedMvCodeList.FirstOrDefault(c => c._mvCode == code);
                if (codeWrapper == null)
                {
                    codeWrapper = new MVCode(MVClass.FromCommProtMvClass(QuaviTra.Measurement.MVEnumerator.GetClass(code)), 
                                        MVUnit.FromCommProtMvCode(code));
                    // Added only after the constructor succeeds, so a rejected pair leaves the
                    // list unchanged.
                    _cachedMvCodeList.Add(codeWrapper);
                }
            }
            return codeWrapper;
        } 

        public static MVCode Get(MVClass mvclass, MVUnit mvunit)
        {
            MVCode codeWrapper;
            lock (_cachedMvCodeList)
            {
                // Compares by reference; this works because the MVClass and MVUnit factories
                // return shared instances.
                codeWrapper = _cachedMvCodeList.FirstOrDefault(c => c._class == mvclass && c._unit == mvunit);
                if (codeWrapper == null)
                {
                    codeWrapper = new MVCode(mvclass, mvunit);
                    _cachedMvCodeList.Add(codeWrapper);
                }
            }
            return codeWrapper;
        }
        
        public override string ToString()
        {
            return StringRepresentation;
        }

        /// <summary>
        /// delivers the string representation to display in viewz
        /// </summary>
        public string StringRepresentation
        {
            get
            {
                return _stringRepresentation;
            }
            private set
            {
                SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation");
            }
        }

        public MVClass MVClass
        {
            get
            {
                return _class;
            }
        }
        public MVUnit MvUnit
        {
            get { return _unit; }
        }
    }
}
