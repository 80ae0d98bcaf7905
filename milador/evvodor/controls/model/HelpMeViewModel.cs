using milador.core;
using milador.evvodor.core;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Shared view model of the help panel (shown while nothing is selected): the application name,
    /// its version and the help text, in the selected language.
    /// </summary>
    public class HelpMeViewModel : PropertyNotificationObject
    {
        private const string _key_help_text = "helpme.text";

        private static readonly object _lock_instance = new object();
        private static HelpMeViewModel _instance;

        private readonly CultureAwareString _appName;
        private readonly CultureAwareString _helpText;

        public static HelpMeViewModel Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new HelpMeViewModel();
                    }
                }
                return _instance;
            }
        }

        private HelpMeViewModel()
        {
            _appName = new CultureAwareString(TranslationKeyHolder._app_name);
            _helpText = new CultureAwareString(_key_help_text);
        }

        /// <summary>Bind to AppName.StringRepresentation (follows the language).</summary>
        public CultureAwareString AppName
        {
            get { return _appName; }
        }

        /// <summary>Bind to HelpText.StringRepresentation (follows the language).</summary>
        public CultureAwareString HelpText
        {
            get { return _helpText; }
        }

        /// <summary>The application version, e.g. "V1.0.0.0".</summary>
        public string ProgramVersion
        {
            get { return AppHelper.GetAppVersionString("V", 4); }
        }
    }
}
