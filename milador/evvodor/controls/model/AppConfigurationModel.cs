/*
 * Holds the application's theme choice as a single shared instance that is created on first use.
 * Building it fills the list of theme names and selects "LightGray". Each later assignment to
 * SelectedTheme notifies bindings and passes the name to the DevExpress ThemeManager, which
 * applies it to the whole application.
 */
using milador.core;
using DevExpress.Xpf.Core;
using System.ComponentModel;

namespace milador.evvodor.controls.model
{
    public class AppConfigurationModel : PropertyNotificationCloseableModel
    {
        private static AppConfigurationModel _instance;
        private static readonly object _lock_instance = new object();
        public static AppConfigurationModel Instance
        {
            get
            {
                // The lock makes the null check and the creation one step, so callers arriving at
                // the same time on first use all get the same instance. The return can sit outside
                // the lock because the field is never reassigned once set.
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new AppConfigurationModel();
                    }
                }
                return _instance;
            }
        }

        private readonly BindingList<string> _availableThemes = new BindingList<string>();

        private string _selectedTheme;

        /// <summary>
        /// Private, so Instance is the only way to obtain the model.
        /// </summary>
        private AppConfigurationModel()
        {
            AvailableThemes.Add("None");
            AvailableThemes.Add("LightGray");
            AvailableThemes.Add("Office2007Black");
            AvailableThemes.Add("Office2007Blue");
            AvailableThemes.Add("Office2007Silver");
            SelectedTheme = "LightGray";
        }

        public static void InitTheming()
        {
            // Reading Instance is enough: the constructor's SelectedTheme assignment already
            // applies the theme.
            AppConfigurationModel instance = AppConfigurationModel.Instance;
        }

        public BindingList<string> AvailableThemes
        {
            get
            {
                return _availableThemes;
            }
        }

        public string SelectedTheme
        {
            get
            {
                return _selectedTheme;
            }
            set
            {
                // The result of SetNotifyValue is ignored, so the theme is pushed to ThemeManager
                // and Close runs on every assignment.
                SetNotifyValue<string>(ref this._selectedTheme, value, "SelectedTheme");
                ThemeManager.ApplicationThemeName = value;
                Close();
            }
        }
    }
}
