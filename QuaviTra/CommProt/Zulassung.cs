using System;
using System.Collections.Generic;

using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// For cacluation of transducer airflow.
    /// </summary>
    public class EFParameterSet
    {
        public ushort MediaId { get; set; }
        public ushort ParameterVersion { get; set; }
        /// <summary>
        /// Holds one entry per diameter; the list is created here and can only be filled, not
        /// replaced.
        /// </summary>
        public IList<EFParameterData> Data { get; } = new List<EFParameterData>();
    }

    /// <summary>
    /// For cacluation of transducer airflow.
    /// For one diameter.
    /// </summary>
    public class EFParameterData
    {
        /// <summary>
        /// Every coefficient defaults to NaN, so a record counts as valid only when DN is non-zero
        /// and all four were assigned; e.g. DN 50 with only expE and kE set stays invalid.
        /// </summary>
        public bool IsValid { get { return DN != 0
                                           && !float.IsNaN(expE)
                                           && !float.IsNaN(expF)
                                           && !float.IsNaN(kE)
                                           && !float.IsNaN(kF); } }
        public ushort DN { get; set; }
        public float expE { get; set; } = Single.NaN;
        // EE31ModePressureUnit_TransducerCalibrationConstant_02
        public float kE { get; set; } = Single.NaN;
        // EE31ModePressureUnit_TransducerCalibrationConstant_04
        public float expF { get; set; } = Single.NaN;
        // EE31ModePressureUnit_TransducerCalibrationConstant_06
        public float kF { get; set; } = Single.NaN;
        // EE31ModePressureUnit_TransducerCalibrationConstant_08
    }

    /// <summary>
    /// Required for calculation of transducer flow airflow
    /// when an application conditions modifies the default media properties.
    /// If the configuration does not modify media propeties there is no
    /// necessity to load the media correction data.
    /// </summary>
    public class MediaCorrection
    {
        /// <summary>
        /// See EE31ModeConfig.Index.SelectedMediumNumberUser
        /// MediaId may be a user defined value. 2000 series media ids are
        /// reserved for users.
        /// </summary>
        public ushort MediaId { get; set; }
        // Version of Medium Number Table
        // uint16
        // Range: 22 ... 24
        // Resolution: 1
        public ushort MediaVersion { get; set; }
        // Calculation version of the table
        // uint16
        // Range: 0 ... 1
        // Resolution: 1
        public ushort MediaCalculationVersion { get; set; }
        // uint16
        // Range: 0 ... 4
        // Resolution: 1
        public ushort ParameterVersion { get; set; }
        // Version of the Air Mass Flow Parameter Set
        // The parameter version is available at the
        // application conditions but not at the device.
        public DateTime ParameterReleaseDate { get; set; }
        // Date when the Parameter was officially released
        // DateTime
        public IDictionary<string, string> MediaNames { get; set; }
        // For all configured languages of the device.
        // String
        public IDictionary<string, string> MediaTexts { get; set; }
        // For all configured languages of the device.
        // String
        public IDictionary<byte, double> MediaFactors { get; set; }
        /// <summary>
        /// Key is Y, value is Mediumfactor.
        /// (See submode Y in configuration of mode F.)
        /// </summary>


        public MediaCorrection()
        {
            // Starts at the invalid sentinel until a release date is assigned.
            ParameterReleaseDate = DateTimeHelper.InvalidDateTime;
            // Language keys match case-insensitively, so differently cased codes hit the same
            // entry.
            MediaNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MediaTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MediaFactors = new Dictionary<byte, double>();
        }


        /// <summary>
        /// Gets the name of the determined medium.
        /// </summary>
        public string MediaNameOfAppLocale
        {
            // Computed on every read, so a derived class that overrides the lookup changes this
            // result.
            get { return GetMediaNameOfAppLocale(); }
        }

        /// <summary>
        /// Gets the text of the determined medium.
        /// </summary>
        public string MediaTextOfAppLocale
        {
            get { return GetMediaTextOfAppLocale(); }
        }


        /// <summary>
        /// Gets the name of the determined medium.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetMediaNameOfAppLocale()
        {
            // Only a null or empty table yields the placeholder; a filled table lacking the
            // looked-up key makes the indexer throw KeyNotFoundException.
            if (MediaNames == null ||
                MediaNames.Count == 0)
            {
                return "???";
            }

            return MediaNames[""];
        }

        /// <summary>
        /// Gets the text of the determined medium.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetMediaTextOfAppLocale()
        {
            // Same rule as the name lookup: placeholder only for null or empty,
            // KeyNotFoundException when the key is absent.
            if (MediaTexts == null ||
                MediaTexts.Count == 0)
            {
                return "???";
            }

            return MediaTexts[""];
        }
    }
}
