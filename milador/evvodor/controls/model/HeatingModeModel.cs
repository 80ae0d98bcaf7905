using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.XPath;
using System.Windows.Input;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;
using QuaviTra.CommProt;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Heating mode of the probe (form element HeatingMode): one byte of the device's mode
    /// configuration, read with Port.GetModeConfiguration and written with
    /// Port.SetModeConfiguration (library Get/SetModeConfiguration). Attribute: ModeIndex (an
    /// EE31ModeConfig.Index name, default ModeHeatOutput). Children: one
    /// &lt;Mode Value="byte" Label_strid="key"/&gt; per choice (the key is looked up in the device
    /// package first); without a Mode child the element is dropped.
    /// </summary>
    public class HeatingModeModel : ACustomControlModel
    {
        /// <summary>
        /// One choice of the heating mode: the byte written to the device and its text.
        /// </summary>
        public class ModeChoice
        {
            public ModeChoice(byte value, CultureAwareString label)
            {
                Value = value;
                Label = label;
            }

            public byte Value { get; private set; }
            public CultureAwareString Label { get; private set; }
        }

        private string _modeLabel;
        private string _buttonSave;
        private readonly ObservableCollection<ModeChoice> _modes = new ObservableCollection<ModeChoice>();
        private ModeChoice _selectedMode;
        private EE31ModeConfig.Index _modeIndex = EE31ModeConfig.Index.ModeHeatOutput;
        private RelayCommand _saveCommand;

        public HeatingModeModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("heatingmode.label", "ModeLabel");
            AddLocalizedString("heatingmode.button.save", "ButtonSave");
            ReThrowErrors = false;
        }

        #region properties
        public string ModeLabel
        {
            get { return _modeLabel; }
            set { SetNotifyValue(ref _modeLabel, value, "ModeLabel"); }
        }

        public string ButtonSave
        {
            get { return _buttonSave; }
            set { SetNotifyValue(ref _buttonSave, value, "ButtonSave"); }
        }

        public IList<ModeChoice> Modes
        {
            get { return _modes; }
        }

        /// <summary>
        /// The mode the device holds (after reading), or the one chosen to be written.
        /// </summary>
        public ModeChoice SelectedMode
        {
            get { return _selectedMode; }
            set { SetNotifyValue(ref _selectedMode, value, "SelectedMode"); }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(a => save(), b => canSave());
                return _saveCommand;
            }
        }
        #endregion

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            EE31ModeConfig.Index modeIndex;
            if (stdnavi.GetAttributeAsEnum("ModeIndex", out modeIndex))
                _modeIndex = modeIndex;

            XPathNodeIterator modes = stdnavi.SelectChildren("Mode", string.Empty);
            while (modes.MoveNext())
            {
                int? value = modes.Current.GetAttributeAsInt32("Value");
                if (value.HasValue && value.Value >= byte.MinValue && value.Value <= byte.MaxValue)
                    _modes.Add(new ModeChoice((byte)value.Value,
                        new CultureAwareString(modes.Current.GetAttribute("Label_strid", string.Empty), Device.ProductId)));
            }
            if (_modes.Count == 0)
                return false;

            startBackgroundWorker();
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new HeatingMode();
        }

        #region background worker
        /// <summary>
        /// Argument null reads; a byte writes it first and reads it back. Result: the byte read,
        /// or null when a read or write was not answered.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            byte? newValue = e.Argument as byte?;
            if (newValue.HasValue && !Device.Port.SetModeConfiguration(Device, _modeIndex, newValue.Value))
            {
                e.Result = null;
                return;
            }

            byte value;
            e.Result = Device.Port.GetModeConfiguration(Device, _modeIndex, out value) ? (byte?)value : null;
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
                return;

            byte? value = e.Result as byte?;
            // ShowFail marks a read or write the device did not answer
            ShowFail = !value.HasValue;
            if (!value.HasValue)
                return;

            ModeChoice choice = _modes.FirstOrDefault(m => m.Value == value.Value);
            if (choice == null)
            {
                // a value the form does not name is shown as its number
                choice = new ModeChoice(value.Value, new CultureAwareString(value.Value.ToString()));
                _modes.Add(choice);
            }
            SelectedMode = choice;
        }
        #endregion

        private void save()
        {
            if (SelectedMode != null)
                startBackgroundWorker(SelectedMode.Value);
        }

        private bool canSave()
        {
            return SelectedMode != null && !isBgwRunning();
        }
    }
}
