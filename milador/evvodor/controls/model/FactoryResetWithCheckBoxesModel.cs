using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using QuaviTra;
using QuaviTra.CommProt;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Factory reset of chosen parts of the device settings (FactoryResetWithCheckBoxesControl):
    /// one check box per option of the Options attribute (FactoryResetOption names, default
    /// "ResetStandardConditions,ResetProcessPressure"; their texts are "factoryreset.option." +
    /// name) for the probe of the ProbeId attribute (default 1). The checked options are combined
    /// and sent on the background worker: Port.FactoryResetWithOptions ->
    /// ICommProtBase.FactoryResetWithOptions.
    /// </summary>
    public class FactoryResetWithCheckBoxesModel : FactoryResetModel
    {
        private readonly List<ResetOption> _options = new List<ResetOption>();
        private int _probeId;
        private RelayCommand _resetWithOptionsCommand;

        public FactoryResetWithCheckBoxesModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null)
                return false;
            _probeId = stdnavi.GetAttributeAsInt32("ProbeId", 1);

            List<FactoryResetOption> options;
            List<string> names;
            stdnavi.GetAttributeAsEnumList("Options", out options, out names);
            if (options.Count == 0)
            {
                options = new List<FactoryResetOption> { FactoryResetOption.ResetStandardConditions, FactoryResetOption.ResetProcessPressure };
                names = options.Select(o => o.ToString()).ToList();
            }
            for (int i = 0; i < options.Count; i++)
                _options.Add(new ResetOption(options[i], names[i]));
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new FactoryResetWithCheckBoxes();
        }

        public IList<ResetOption> Options
        {
            get { return _options; }
        }

        /// <summary>
        /// Enabled while at least one option is checked.
        /// </summary>
        public ICommand ResetWithOptionsCommand
        {
            get
            {
                if (_resetWithOptionsCommand == null)
                    _resetWithOptionsCommand = new RelayCommand(
                        a => startReset(_options.Where(o => o.IsChecked).Aggregate(FactoryResetOption.ResetNothing, (all, o) => all | o.Option)),
                        b => !isBgwRunning() && _options.Any(o => o.IsChecked));
                return _resetWithOptionsCommand;
            }
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            Device.Port.FactoryResetWithOptions(Device, _probeId, (FactoryResetOption)e.Argument);
            Device.ResetCachedData();
        }

        /// <summary>
        /// One check box: the option and its text.
        /// </summary>
        public class ResetOption : PropertyNotificationObject
        {
            private bool _isChecked;

            public ResetOption(FactoryResetOption option, string name)
            {
                Option = option;
                Label = new CultureAwareString("factoryreset.option." + name);
            }

            public FactoryResetOption Option { get; private set; }

            public CultureAwareString Label { get; private set; }

            public bool IsChecked
            {
                get { return _isChecked; }
                set { SetNotifyValue(ref _isChecked, value, "IsChecked"); }
            }
        }
    }
}
