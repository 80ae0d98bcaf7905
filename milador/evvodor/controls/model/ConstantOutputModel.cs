/*
 * Lets the user view and overwrite fixed output values for a device's measured quantities. When
 * the XML config is parsed, each non-calculated measure capability is read once from the device
 * and wrapped in a ConstantOutputValueViewModel holding its current value and a looked-up Modbus
 * address. Editing a value marks that row as changed. The Save command is enabled only while no
 * background job runs and neither the model nor any row has errors; it starts the background
 * worker, whose DoWork writes each changed value back to the device as a float.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.XPath;
using System.Windows.Input;

using QuaviTra.CommProt;
using QuaviTra.Measurement;

using milador.core;
using milador.evvodor.wrapper;
using milador.evvodor.connection.model;
using milador.evvodor.culture;
using milador.evvodor.viewTypes;
using milador.evvodor.loaddata.customcontrolfactories;

using MVCode = milador.evvodor.wrapper.MVCode;


namespace milador.evvodor.controls.model
{
    public class ConstantOutputModel : ACustomControlModel
    {
        /// <summary>
        /// Filled by ParseXmlConfig with one row per readable non-calculated capability, in the
        /// order the device lists them.
        /// </summary>
        public IList<ConstantOutputValueViewModel> ConstantOutputList { get; } = new List<ConstantOutputValueViewModel>();

        public ConstantOutputModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("constantoutput.warning", "WarningText");
            AddLocalizedString("constantoutput.button.save", "LabelButtonSave");
        }

        private string _LabelButtonSave;
        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set
            {
                base.SetNotifyValue<string>(ref _LabelButtonSave, value,
                    "LabelButtonSave");
            }
        }
        private RelayCommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                // Created lazily on first access. The second delegate is the can-execute check, so
                // the button is disabled while a save runs or while any value is out of range.
                if (_saveCommand == null)
                {
                    _saveCommand = new RelayCommand(a =>
                    {
                        this.save();
                    },
                      b =>
                      {
                          return this.canSave();
                      });
                }
                return _saveCommand;
            }
        }

        private void save()
        {
            startBackgroundWorker();
        }

        /// <summary>
        /// An out-of-range Value in any single row is enough to block saving, since the row errors
        /// are checked as well as the model's own.
        /// </summary>
        private bool canSave()
        {
            if (isBgwRunning() || HasErrors)
                return false;
            return !ConstantOutputList.Any(x => x.HasErrors);
        }

        private string _warningText;
        public string WarningText
        {
            get { return _warningText; }
            set
            {
                base.SetNotifyValue<string>(ref _warningText, value,
                    "WarningText");
            }
        }

        /// <summary>
        /// Runs on the background worker thread. Rows never edited are skipped, so unchanged values
        /// are not rewritten; with no device nothing is sent, but the result is still true.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Device != null)
            {
                foreach (ConstantOutputValueViewModel vm in ConstantOutputList)
                {
                    // The double is narrowed to float and sent as its four bytes in the machine's
                    // byte order. WasChanged stays true after the write, so a later save sends the
                    // row again.
                    if (vm.WasChanged)
                        Device.Port.SetProcessParameter(Device,
                            12, (byte)vm.Code.CommProtMvCode, 1, 2, BitConverter.GetBytes((float)vm.Value));
                }
            }
            e.Result = true;
        }

        protected override void dispose() { }

        protected override object getError(string columnName) { return null; }

        public override ACustomControlFactory GetNewFactory()
        {
            return new milador.evvodor.loaddata.customcontrolfactories.ConstantOutput();
        }

        /// <summary>
        /// Returns false and leaves the list untouched when no device or protocol device is
        /// attached. Calculated capabilities and those whose current value reads as null get no
        /// row.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            foreach (MeasureCapability cap in Device.MeasureCapabilities)
                if (!cap.IsCalculated)
                {
                    MeasValue mv = Device.ReadMeasValue(cap.Code.MVClass, cap.Code.MvUnit, cap.ProbeId, 0);
                    if (mv != null)
                    {
                        // When the code has no entry, TryGetValue leaves 0, which the row shows as
                        // "-".
                        ushort modbusAddr = 0;
                        dictMVToModbusAddr.TryGetValue((byte)cap.Code.CommProtMvCode, out modbusAddr);
                        ConstantOutputList.Add(new ConstantOutputValueViewModel(cap, modbusAddr, mv.Value));
                    }
                }

            return true;
        }

        /// <summary>
        /// Keyed by the protocol measurement code, cast to byte and widened to int on lookup; codes
        /// not listed here are simply shown without an address.
        /// </summary>
        private static readonly Dictionary<int, ushort> dictMVToModbusAddr = new Dictionary<int, ushort>
        {
            { 1, 1002 }, 
            { 2, 1004 }, 
            { 4, 1008 }, 
            { 10, 1020 }, { 13, 1026 }, { 20, 1040 }, { 21, 1042 }, { 22, 1044 }, { 23, 1046 }, 
            { 30, 1060 }, { 31, 1062 }, { 35, 1070 }, { 40, 1080 }, { 50, 1100 }, { 51, 1102 }, 
            { 52, 1104 }, { 53, 1106 }, { 54, 1108 }, { 55, 1110 }, { 56, 1112 }, { 57, 1114 }, 
            { 60, 1120 }, { 61, 1122 }, { 62, 1124 }, { 63, 1126 }, { 64, 1128 }, { 65, 1130 }, { 66, 1132 }, { 67, 1134 }, { 68, 1136 }, 
            { 70, 1140 }, { 72, 1144 }, { 73, 1146 }, { 74, 1148 }, { 75, 1150 }, 
            { 77, 1154 }, { 78, 1156 }, { 79, 1158 }, { 80, 1160 }, { 81, 1162 }, { 82, 1164 }, { 83, 1166 }, { 84, 1168 }, { 85, 1170 }, { 86, 1172 }, { 87, 1174 }, { 88, 1176 }, { 89, 1178 }, 
            { 90, 1180 }, { 91, 1182 }, 
            { 93, 1186 }, { 95, 1190 }, { 97, 1194 }, 
            { 100, 1200 }, { 101, 1202 }, 
            { 104, 1208 }, 
            { 106, 1212 }, { 107, 1214 }, { 108, 1216 }, { 109, 1218 }, { 110, 1220 }, { 111, 1222 }, { 112, 1224 }, { 113, 1226 }, 
            { 116, 1232 }, { 117, 1234 }, { 118, 1236 }, { 119, 1238 }, { 120, 1240 }, 
            { 123, 1246 }, { 124, 1248 }, 
            { 128, 1256 }, { 129, 1258 }, 
            { 132, 1264 }, 
            { 137, 1274 }, 
            { 154, 1308 }, { 155, 1310 }, 
            { 160, 1320 }, 
            { 169, 1338 }, 
            { 172, 1344 }, { 173, 1346 }, 
            { 192, 1384 }, 
            { 200, 1400 }, { 201, 1402 }, { 202, 1404 }, { 203, 1406 }, { 204, 1408 }, 
            { 207, 1414 }, { 208, 1416 }, 
            { 210, 1420 }, { 211, 1422 }, { 212, 1424 }, { 213, 1426 }, 
        };
    }

    /// <summary>
    /// One editable row: the measurement code, its localized description, the address text, and a
    /// value bounded to -20000..20000, with WasChanged set once the value really changes.
    /// </summary>
    public class ConstantOutputValueViewModel : PropertyNotificationValidationObject
    {
        public MVCode Code { get; private set; }
        public string Description { get { return Code.StringRepresentation; } }
        private UInt16 _modbusAddr;
        /// <summary>
        /// Address 0 renders as "-"; any other address renders as its number, e.g. 1002 as "1002".
        /// </summary>
        public String ModbusAddr { get { return _modbusAddr != 0 ? string.Format("{0}", _modbusAddr) : "-"; } }

        private double _value;
        public double Value
        {
            get { return _value; }
            set
            {
                // WasChanged is set only when SetNotifyValue reports a change, so assigning the
                // same value again does not mark the row.
                if (SetNotifyValue(ref _value, value, "Value"))
                    WasChanged = true;
            }
        }
        private readonly double _valueMin, _valueMax;
        public bool WasChanged { get; private set; }

        public ConstantOutputValueViewModel(MeasureCapability cap, UInt16 addr, double value)
        {
            Code = cap.Code;
            _modbusAddr = addr;
            // The backing field is set directly so the value read from the device does not count
            // as a change.
            _value = value;
            _valueMin = -20000;
            _valueMax = 20000;
            // Any property change on the culture loader raises a Description change, so the label
            // re-reads its localized text.
            CultureLoader.Instance.PropertyChanged += (a, b) => { OnPropertyChanged("Description"); };
        }

        /// <summary>
        /// Only Value is validated, and the bounds are inclusive: -20000 passes, while -20000.5
        /// returns the below-min message with "-20000".
        /// </summary>
        protected override object getError(string columnName)
        {
            if (columnName == "Value")
            {
                if (Value < _valueMin)
                    return CultureAwareString.Create("error.entered.value.below.min", _valueMin.ToString("0.###"));
                else if (Value > _valueMax)
                    return CultureAwareString.Create("error.entered.value.above.max", _valueMax.ToString("0.###"));
            }
            return null;
        }
    }
}
