/*
 * Exposes the languages offered by CultureLoader as display items and keeps one of them as the
 * selected language for data binding. Each item carries a culture key, its native name and an
 * optional flag image. A single shared instance builds the list once, in its constructor, and
 * preselects the item whose locale equals the loader's current locale. Choosing an item through
 * SelectedLanguageItem pushes its locale back to CultureLoader and updates SelectedLanguageImage.
 * Each item's SelectCmd instead sets the loader's locale directly, without touching this model's
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Input;
using System.Globalization;

using milador.core;
using milador.evvodor.culture;

namespace milador.evvodor.controls.model
{
    public class LanguageSwitcherModel : PropertyNotificationObject
    {
        /// <summary>
        /// Guards lazy creation so that concurrent first calls to Instance still construct only one
        /// model.
        /// </summary>
        private static readonly object _lock_instance = new object();
        private static LanguageSwitcherModel _instance;

        public static LanguageSwitcherModel Instance
        {
            get
            {
                lock (_lock_instance)
                {
                    if (_instance == null)
                    {
                        _instance = new LanguageSwitcherModel();
                    }
                }

                return _instance;
            }
        }

        private readonly List<LanguageDisplayItem> _availableLanguages = new List<LanguageDisplayItem>();
        private LanguageDisplayItem _selected;
        private ImageSource _selectedLanguageImage;

        private LanguageSwitcherModel()
        {
            // Each culture key must be a name that CultureInfo.GetCultureInfo accepts; an unknown
            // key throws, and the constructor fails with it.
            foreach (string cultureKey in CultureLoader.Instance.AvailableCultureKeys)
            {
                // Keys without a flag entry get a null image rather than being skipped.
                ImageSource imageSrc = null;
                if (CultureLoader.Instance.Flags.ContainsKey(cultureKey))
                {
                    imageSrc = CultureLoader.Instance.Flags[cultureKey];
                }
                string displayText = CultureInfo.GetCultureInfo(cultureKey).NativeName;
                AvailableLanguages.Add(new LanguageDisplayItem(imageSrc, cultureKey, displayText));
            }

            // FirstOrDefault yields null when no key matches the loader's locale; the setter then
            // sees no change from the initial null and leaves the loader untouched.
            this.SelectedLanguageItem = this.AvailableLanguages.FirstOrDefault(lang => lang.Locale == CultureLoader.Instance.SelectedLocale);
        }

        public List<LanguageDisplayItem> AvailableLanguages
        {
            get { return _availableLanguages; }
        }

        public LanguageDisplayItem SelectedLanguageItem
        {
            get
            {
                return _selected;
            }

            set
            {
                // Only a different item is pushed to CultureLoader and has its image copied;
                // assigning the current item again goes straight to SetNotifyValue.
                if (_selected != value)
                {
                    CultureLoader.Instance.SelectedLocale = value.Locale;
                    this.SelectedLanguageImage = value.ImageSource;
                }
                SetNotifyValue(ref _selected, value, "SelectedLanguageItem");
            }
        }

        public ImageSource SelectedLanguageImage
        {
            get
            {
                return _selectedLanguageImage;
            }

            set
            {
                SetNotifyValue(ref _selectedLanguageImage, value, "SelectedLanguageImage");
            }
        }
    }

    public class LanguageDisplayItem
    {
        private readonly ImageSource _image;
        private readonly string _displayText;
        private readonly string _locale;

        private RelayCommand _selectCmd;

        public LanguageDisplayItem(ImageSource imageSource, string locale, string displayText)
        {
            _image = imageSource;
            _displayText = displayText;
            _locale = locale;
        }

        public System.Windows.Media.ImageSource ImageSource
        {
            get { return _image; }
        }

        public string DisplayText
        {
            get { return _displayText; }
        }

        public string Locale
        {
            get { return _locale; }
        }

        /// <summary>
        /// Created once on first access and then reused. The command is always executable and, when
        /// run, sets CultureLoader's locale to this item's Locale without changing
        /// LanguageSwitcherModel.SelectedLanguageItem.
        /// </summary>
        public ICommand SelectCmd
        {
            get
            {
                if (_selectCmd == null)
                {
                    _selectCmd = new RelayCommand(delegate(object a)
                    {
                        select();
                    },
                    delegate(object b)
                    {
                        return canSelect();
                    });
                }
                return _selectCmd;
            }
        }

        private void select()
        {
            CultureLoader.Instance.SelectedLocale = this.Locale;
        }

        private bool canSelect()
        {
            return true;
        }
    }
}
