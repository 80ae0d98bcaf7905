/*
 * Edits the filter-monitoring application, which has two pressure thresholds labelled change and
 * new. The thresholds are held in pascals and shown in whichever of five pressure units the user
 * picks. Parsing reads mode bit 0x08 and a process parameter whose first eight bytes hold both
 * thresholds as floats at offsets 0 and 4. Saving writes mode 0x08, refreshes the device's
 * application and writes the two pascal values back in the same layout. Changing the unit never
 * alters the stored pascals; it only changes how the value properties convert them.
 */
using QuaviTra.CommProt;
using QuaviTra.DataTypeConverter;
using QuaviTra.Measurement;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using milador.evvodor.loaddata.customcontrolfactories;
using ByteConverter = QuaviTra.DataTypeConverter.ByteConverter;

namespace milador.evvodor.controls.model
{
    class AppFilterMonitoringModel : milador.evvodor.controls.model.SelectableControlBase
    {
        private string _FilterChangeLabel;
        private double _FilterChangeValuePa;
        private string _FilterMonitoringSelectedUnit;
        private string _FilterNewLabel;
        private double _FilterNewValuePa;
        /// <summary>
        /// Maps each unit's display text back to its measurement code. Both value properties look
        /// up the selected unit here, so FilterMonitoringSelectedUnit must always hold one of these
        /// keys.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, QuaviTra.Measurement.MVCode> _UnitToMVCode;
        private string _warningText;
        private string _LabelButtonSave;
        private milador.core.RelayCommand _saveCommand;


        public AppFilterMonitoringModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            this.AddLocalizedString("app.filterchange.label", "FilterChangeLabel");
            this.AddLocalizedString("app.filternew.label", "FilterNewLabel");
            this.AddLocalizedString("app.filtermonitoring.warning", "WarningText");
            this.AddLocalizedString("app.filtermonitoring.button.save", "LabelButtonSave");

            // The display text comes from the wrapper's unit representation. The dictionary below
            // is keyed by these strings, so two codes with identical text would make its
            // initializer throw on the duplicate key.
            this.FilterMonitoringUnits = new System.Collections.Generic.List<string>
            {
                milador.evvodor.wrapper.MVCode.FromCommProtMvCode(MVCode.Pa).MvUnit.StringRepresentation,
                milador.evvodor.wrapper.MVCode.FromCommProtMvCode(MVCode.kPa).MvUnit.StringRepresentation,
                milador.evvodor.wrapper.MVCode.FromCommProtMvCode(MVCode.mmHg).MvUnit.StringRepresentation,
                milador.evvodor.wrapper.MVCode.FromCommProtMvCode(MVCode.inWC).MvUnit.StringRepresentation,
                milador.evvodor.wrapper.MVCode.FromCommProtMvCode(MVCode.psia).MvUnit.StringRepresentation
            };
            _UnitToMVCode = new System.Collections.Generic.Dictionary<string, QuaviTra.Measurement.MVCode>
            {
                { this.FilterMonitoringUnits[0], MVCode.Pa },
                { this.FilterMonitoringUnits[1], MVCode.kPa },
                { this.FilterMonitoringUnits[2], MVCode.mmHg },
                { this.FilterMonitoringUnits[3], MVCode.inWC },
                { this.FilterMonitoringUnits[4], MVCode.psia }
            };
            // Pascals are selected first, so values read during parsing are stored without
            // conversion unless the unit is changed beforehand.
            this.FilterMonitoringSelectedUnit = this.FilterMonitoringUnits[0];
        }

        public string FilterChangeLabel
        {
            get { return _FilterChangeLabel; }
            set { SetNotifyValue<string>(ref this._FilterChangeLabel, value, "FilterChangeLabel"); }
        }

        /// <summary>
        /// The backing field always holds pascals. Each get and set converts through MeasValue
        /// using the currently selected unit.
        /// </summary>
        public double FilterChangeValue
        {
            get { return ConvertFromPa(this._FilterChangeValuePa, _UnitToMVCode[this._FilterMonitoringSelectedUnit]); }
            set { SetNotifyValue<double>(ref this._FilterChangeValuePa, ConvertToPa(value, _UnitToMVCode[this._FilterMonitoringSelectedUnit]), "FilterChangeValue"); }
        }

        public string FilterMonitoringSelectedUnit
        {
            get { return _FilterMonitoringSelectedUnit; }
            set
            {
                // Only an actual unit change re-notifies both values, so bound fields redisplay
                // the same pascal amounts in the new unit.
                if (SetNotifyValue<string>(ref this._FilterMonitoringSelectedUnit, value, "FilterMonitoringSelectedUnit"))
                {
                    base.NotifyPropertyChanged("FilterNewValue");
                    base.NotifyPropertyChanged("FilterChangeValue");
                }
            }
        }

        public IList<string> FilterMonitoringUnits { get; }

        public string FilterNewLabel
        {
            get { return _FilterNewLabel; }
            set { SetNotifyValue<string>(ref this._FilterNewLabel, value, "FilterNewLabel"); }
        }

        public double FilterNewValue
        {
            get { return ConvertFromPa(this._FilterNewValuePa, _UnitToMVCode[this._FilterMonitoringSelectedUnit]); }
            set { SetNotifyValue<double>(ref this._FilterNewValuePa, ConvertToPa(value, _UnitToMVCode[this._FilterMonitoringSelectedUnit]), "FilterNewValue"); }
        }

        /// <summary>
        /// Builds a measurement in the given unit with pascals as its target and returns the
        /// converted value. ConvertFromPa swaps the two units.
        /// </summary>
        private double ConvertToPa(double value, MVCode valueUnit)
        {
            MeasValue mv = new MeasValue(valueUnit, QuaviTra.Measurement.MVOrigin.MVORG_SENSOR, value, QuaviTra.Measurement.MVCode.Pa, false);
            return mv.Value;
        }

        private double ConvertFromPa(double valuePa, MVCode convertUnit)
        {
            MeasValue mv = new MeasValue(QuaviTra.Measurement.MVCode.Pa, QuaviTra.Measurement.MVOrigin.MVORG_SENSOR, valuePa, convertUnit, false);
            return mv.Value;
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if ((this.Device == null) || (this.Device.CommProtDevice == null))
            {
                return false;
            }
            byte val;
            this.Device.Port.GetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, out val);
            // Bit 0x08 marks filter monitoring as the selected application.
            this.IsSelected = ((val & 0x08) == 0x08);
            byte[] buf;
            // Reads the threshold block: change threshold at byte 0, new threshold at byte 4.
            this.Device.Port.GetProcessParameter(this.Device, 3, 37, 0, 1024u, out buf);
            // Assigning through the public setter treats the raw float as being in the selected
            // unit, converts it to pascals and notifies the view.
            this.FilterChangeValue = ByteConverter.ToFloat(buf, 0, false);
            this.FilterNewValue = ByteConverter.ToFloat(buf, 4, false);

            return true;
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AppFilterMonitoring();
        }

        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only the mode write's outcome becomes the worker result. The parameter write that
            // follows is not checked.
            bool ret = this.Device.Port.SetModeConfiguration(this.Device, EE31ModeConfig.Index.APPLICATION, 0x08);
            this.Device.UpdateApplication();
            // Eight bytes hold two floats, matching the offsets read in ParseXmlConfig.
            Byte[] data = new byte[8];
            // The backing fields are used directly, so the device receives pascals whatever unit
            // is on screen. Each value is narrowed from double to float.
            ByteConverter.CopyToArray((float)_FilterChangeValuePa, data, 0);
            ByteConverter.CopyToArray((float)_FilterNewValuePa, data, 4);
            this.Device.Port.SetProcessParameter(this.Device, 3, 37, 0, 1024u, data);
            e.Result = ret;
        }

        public string WarningText
        {
            get { return _warningText; }
            set { SetNotifyValue<string>(ref this._warningText, value, "WarningText"); }
        }
        public string LabelButtonSave
        {
            get { return _LabelButtonSave; }
            set { SetNotifyValue<string>(ref this._LabelButtonSave, value, "LabelButtonSave"); }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Created once on first access, so all bindings share one command.
                    _saveCommand = new milador.core.RelayCommand(
                        (a) => save(),
                        (b) => canSave());
                }
                return _saveCommand;
            }
        }
        private void save()
        {
            startBackgroundWorker();
        }
        private bool canSave()
        {
            // Blocks saving while a write is still running or while HasErrors is true. getError in
            // this model never reports a field error.
            return (!isBgwRunning()) && (!HasErrors);
        }
        protected override object getError(string columnName)
        {
            return null;
        }

    }
}
