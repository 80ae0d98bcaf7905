/*
 * Holds display configuration values that code inside this assembly fills through internal
 * setters, while other code can only read them.
 */
using System;
using System.Collections.Generic;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    public class DisplaySettings
    {
        public DisplayMode? DisplayMode { get; internal set; }

        public DisplayOrientation? DisplayOrientation { get; internal set; }

        public Int32? SwitchInterval { get; internal set; }

        public Boolean? BacklightActive { get; internal set; }

        public Int32? BacklightBrightness { get; internal set; }

        public Int32? Contrast { get; internal set; }

        /// <summary>
        /// The constructor does not create this list, so it stays null until assembly code assigns
        /// one.
        /// </summary>
        public List<MVCode> AssignedMeasurands { get; internal set; }

        public Boolean MVCodesNumberTranslationNeeded { get; internal set; }

        public DisplaySettings()
        {
            this.MVCodesNumberTranslationNeeded = false;
        }
    }
}
