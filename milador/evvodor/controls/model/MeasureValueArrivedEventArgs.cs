/*
 * Carries the MeasureValue delivered with a MeasureValueArrived event; the value is set once in
 * the constructor, is exposed read-only, and a null argument is kept as it is.
 */
using System;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Messwert angekommen
    /// </summary>
    public class MeasureValueArrivedEventArgs : EventArgs
    {
        #region private

        private readonly MeasureValue _value;

        #endregion private

        #region public

        /// <summary>
        /// messwert
        /// </summary>
        public MeasureValue MeasureValue
        {
            get
            {
                return _value;
            }
        }
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="value">Messwert</param>
        public MeasureValueArrivedEventArgs(MeasureValue value)
        {
            _value = value;
        }

        #endregion public
    }
}
