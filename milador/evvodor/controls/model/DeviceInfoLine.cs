using System.Collections.ObjectModel;
using milador.core;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// One line of the device info panel: the translated label of Key and the values put under
    /// that key (texts, enum and output wrappers, ...; each is shown by its ToString). Index is the
    /// position the line was given by DeviceInfoViewModel.
    /// </summary>
    public class DeviceInfoLine : PropertyNotificationObject
    {
        private readonly string _key;
        private readonly CultureAwareString _label;
        private readonly string _toolTip;
        private readonly CultureAwareString _cultureAwareToolTip;
        private readonly ObservableCollection<object> _values = new ObservableCollection<object>();
        private int _index;
        private bool _showAsSingleLine;

        public DeviceInfoLine(string key)
            : this(key, null, null)
        {
        }

        /// <summary>
        /// toolTip is shown as given; without it, cultureAwareToolTipKey (if any) is translated.
        /// </summary>
        public DeviceInfoLine(string key, string toolTip, string cultureAwareToolTipKey)
        {
            _key = key;
            _label = new CultureAwareString(key);
            _toolTip = toolTip;
            if (string.IsNullOrEmpty(toolTip) && !string.IsNullOrEmpty(cultureAwareToolTipKey))
            {
                _cultureAwareToolTip = new CultureAwareString(cultureAwareToolTipKey);
            }
        }

        public string Key
        {
            get { return _key; }
        }

        /// <summary>The translation of Key; bind to Label.StringRepresentation.</summary>
        public CultureAwareString Label
        {
            get { return _label; }
        }

        /// <summary>Null when the line has no tooltip.</summary>
        public string ToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(_toolTip))
                {
                    return _toolTip;
                }
                return _cultureAwareToolTip != null ? _cultureAwareToolTip.StringRepresentation : null;
            }
        }

        public int Index
        {
            get { return _index; }
            set { SetNotifyValue(ref _index, value); }
        }

        /// <summary>True: label and values side by side; false: the values below the label.</summary>
        public bool ShowAsSingleLine
        {
            get { return _showAsSingleLine; }
            set { SetNotifyValue(ref _showAsSingleLine, value); }
        }

        public ObservableCollection<object> Values
        {
            get { return _values; }
        }

        public void Add(object value)
        {
            _values.Add(value);
        }

        public void Remove(object value)
        {
            _values.Remove(value);
        }
    }
}
