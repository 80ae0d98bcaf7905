using System;
using milador.evvodor.wrapper;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Unit wurde geändert
    /// </summary>
    public class UnitChangedEventArgs : EventArgs
    {
        /// <summary>
        /// vorherige unit
        /// </summary>
        public MVUnit From { get; set; }

        /// <summary>
        /// neue Unit als To
        /// </summary>
        public MVUnit To { get; set; }
    }

}
