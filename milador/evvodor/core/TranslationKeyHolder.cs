/*
 * Exposes translated UI strings as static properties, each backed by a public constant that holds
 * its resource key. Each getter passes its own name through CallerMemberName to
 * getTranslationBasedOnReflection, which lowercases it, prefixes an underscore, reads that
 * constant's literal value by reflection, and looks the key up through ResourceAccessor together
 * with the selected device's product id. A property therefore works only if a constant with
 * exactly the matching name exists; for example, APP_NAME needs _app_name.
 */
using milador.evvodor.connection;
using milador.framework;
using System;
using System.Runtime.CompilerServices;

namespace milador.evvodor.core
{
    public class TranslationKeyHolder
    {
        /// <summary>
        /// Each constant name must equal "_" plus its property's name in lowercase, because the
        /// lookup builds the field name from the property name, so renaming one side alone breaks
        /// that property.
        /// </summary>
        public const String _app_name = "app.name";
        public const String _app_url = "app.url";
        public const String _error_directory_device_notfound = "error.directorynotfound.config";
        public const String _error_param = "error.param";
        public const String _error_hysteresis_below_0 = "error.hysteresis.below.0";
		public const String _error_hysteresis_above_100 = "error.hysteresis.above.100";
		public const String _error_relais_upper_less_lower = "error.relais.upper.less.lower";
		public const String _error_analog_output_upper_less_lower = "error.analog.output.upper.less.lower";
        public const String _error_unknown_phys_output_type = "error.physout.unknowntype";
        public const String _error_entered_value_out_of_borders = "error.entered.value.out.of.borders";
        public const String _error_entered_value_above_max = "error.entered.value.above.max";
		public const String _error_entered_value_below_min = "error.entered.value.below.min";
        public const String _error_entered_value_empty = "error.entered.value.empty";
        public const String _error_entered_value_invalid = "error.entered.value.invalid";
        public const String _error_generic_upper_less_lower = "error.generic.upper.less.lower";
        public const String _error_generic_max_less_min = "error.generic.max.less.min";
        public const String _dialog_title_open_topology = "dialog.title.open.topology";
        public const String _dialog_title_save_topology = "dialog.title.save.topology";
        public const String _error_getting_measure_capability = "error.analog.output.get.meas.capability";
        public const String _error_pulsewidth_negative = "error.pulse.width.negative";
        /// <summary>
        /// These five keys back the TEXT_KANALQUER properties at the end of the class.
        /// </summary>
        public const String _text_kanalquer_rect = "kanalq.type.rect";
        public const String _text_kanalquer_circ = "kanalq.type.circ";
        public const String _text_kanalquer_tria1 = "kanalq.type.tria1";
        public const String _text_kanalquer_tria2 = "kanalq.type.tria2";
        public const String _text_kanalquer_area = "kanalq.type.area";

        /// <summary>
        /// The private constructor leaves the class usable only through its static members.
        /// </summary>
        private TranslationKeyHolder()
        {
        }

        /// <summary>
        /// Every getter has the same body; the property's own name, not anything written in the
        /// body, selects the key.
        /// </summary>
        public static String APP_NAME
        {
            get { return getTranslationBasedOnReflection(); }
        }

        public static String APP_URL
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_ANALOG_OUTPUT_UPPER_LESS_LOWER
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_HYSTERESIS_BELOW_0
        {
            get { return getTranslationBasedOnReflection(); }
        }
		public static String ERROR_HYSTERESIS_ABOVE_100
		{
			get { return getTranslationBasedOnReflection(); }
		}
        public static String ERROR_DIRECTORY_DEVICE_NOTFOUND
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_RELAIS_UPPER_LESS_LOWER
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_PARAM
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_UNKNOWN_PHYS_OUTPUT_TYPE
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_ENTERED_VALUE_OUT_OF_BORDERS
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_ENTERED_VALUE_ABOVE_MAX
        {
            get { return getTranslationBasedOnReflection(); }
        }
		public static String ERROR_ENTERED_VALUE_BELOW_MIN
		{
			get { return getTranslationBasedOnReflection(); }
		}
        public static String ERROR_ENTERED_VALUE_EMPTY
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_ENTERED_VALUE_INVALID
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_GENERIC_UPPER_LESS_LOWER
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_GENERIC_MAX_LESS_MIN
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String DIALOG_TITLE_OPEN_TOPOLOGY
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String DIALOG_TITLE_SAVE_TOPOLOGY
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_GETTING_MEASURE_CAPABILITY
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String ERROR_PULSEWIDTH_NEGATIVE
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String TEXT_KANALQUER_RECT
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String TEXT_KANALQUER_CIRC
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String TEXT_KANALQUER_TRIA1
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String TEXT_KANALQUER_TRIA2
        {
            get { return getTranslationBasedOnReflection(); }
        }
        public static String TEXT_KANALQUER_AREA
        {
            get { return getTranslationBasedOnReflection(); }
        }

        /// <summary>
        /// CallerMemberName supplies the name of the calling member, so calling this from anything
        /// other than one of the properties above looks up a field named after that caller instead.
        /// </summary>
        private static String getTranslationBasedOnReflection([CallerMemberName] String memberName = "")
        {
            // Example: a call from ERROR_HYSTERESIS_BELOW_0 builds "_error_hysteresis_below_0",
            // whose value is "error.hysteresis.below.0". ToLowerInvariant keeps the result
            // independent of the current culture.
            String fieldname = "_" + memberName.ToLowerInvariant();
            // GetField with no binding flags finds only public fields and returns null for an
            // unknown name, which makes the GetRawConstantValue call throw. GetRawConstantValue
            // reads the literal stored for a const field.
            return ResourceAccessor.GetStringResource((String)typeof(TranslationKeyHolder).GetField(fieldname).GetRawConstantValue(), Engine.Instance.SafeProductIdOfSelectedDevice);
        }
    }
}
