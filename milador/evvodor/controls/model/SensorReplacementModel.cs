/*
 * Backs a sensor replacement screen that reads calibration values for a humidity sensor and two
 * temperature sensor indices from the connected device, lets the user edit the ones they may
 * change, and writes them back. The constructor loads the humidity values and the index 1
 * temperature values through Device.Port. ParseXmlConfig then sets the visibility and permission
 * flags, and loads index 2 only if configured. SaveCommand runs save(), which asks for
 * confirmation and packs the permitted values into a nine-slot nullable array for the background
 * worker. _bgw_DoWork writes them back in pairs, filling any missing half from the values read
 * earlier. Every permission flag stays false until ParseXmlConfig sets it, so canSave blocks
 * saving before then.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using QuaviTra;
using milador.core;
using milador.evvodor.loaddata;
using System.Windows.Input;
using milador.evvodor.loaddata.customcontrolfactories;
using System.Xml.XPath;

using System.Xml;
using QuaviTra.Measurement;

namespace milador.evvodor.controls.model {
    class SensorReplacementModel : ACustomControlModel {

        #region Members
        /// <summary>
        /// Inverse of the HideRHValues attribute, so it is true when the attribute is absent.
        /// </summary>
        private bool _showRH;
        /// <summary>
        /// When true, ParseXmlConfig reads the index 2 temperature values and save() may include
        /// them in slots 6 and 7.
        /// </summary>
        private bool _showR0TkOfIdx2;
        /// <summary>
        /// Permission flags, assigned in ParseXmlConfig from config attributes and application
        /// options; they decide which array slots save() fills and which fields the UI may edit.
        /// </summary>
        private bool _mayChangeCapacityC76Value;
        private bool _mayChangeHumidityCoefficientValue;
        private bool _mayChangeCapacityOffsetValue;
        private bool _mayChangeCapacityGainValue;
        private bool _mayChangeTemperatureR0Value;
        private bool _mayChangeTemperatureCoefficientValue;
        private bool _mayChangeTemperatureR0OffsetValue;
        /// <summary>
        /// Filled only when the config names a string id for them; DisplaySpecialWarningText is
        /// derived from these two fields.
        /// </summary>
        private string _specialWarningText;
        private string _specialWarningTextLine2Bold;

        private string _buttonSave;

        private string _GroupHeaderHumidity;
        private string _GroupHeaderTemperature;
        private string _GroupHeaderIdx2Temperature;

        private string _CapacityC76Label;
        /// <summary>
        /// Each Value field holds the reading taken from the device and then the user's edit;
        /// _bgw_DoWork also uses it for the half of a pair that was not sent.
        /// </summary>
        private double _CapacityC76Value;
        private string _CapacityC76Unit;
        private String _HumidityCoefficientLabel;
        private double _HumidityCoefficientValue;
        private String _HumidityCoefficientUnit;
        private string _CapacityOffsetLabel;
        private double _CapacityOffsetValue;
        private string _CapacityOffsetUnit;
        private string _CapacityGainLabel;
        private double _CapacityGainValue;
        private string _CapacityGainUnit;

        private String _TemperatureR0Idx1Label;
        private String _TemperatureR0Idx2Label;
        private double _TemperatureR0Idx1Value;
        /// <summary>
        /// Index 2 values keep their default of 0 unless ShowR0TkOfIdx2 was set when ParseXmlConfig
        /// ran.
        /// </summary>
        private double _TemperatureR0Idx2Value;
        private string _TemperatureR0Unit;
        private string _TemperatureCoefficientIdx1Label;
        private string _TemperatureCoefficientIdx2Label;
        private double _TemperatureCoefficientIdx1Value;
        private double _TemperatureCoefficientIdx2Value;
        private string _TemperatureCoefficientUnit;
        private string _TemperatureR0OffsetLabel;
        private double _TemperatureR0OffsetValue;
        private string _TemperatureR0OffsetUnit;

        private string _warningText;
        #endregion Members


        #region Constructor
    /// <summary>
    /// Reads the current device values so that the form opens with them; if Device is null, every
    /// value stays 0.
    /// </summary>
    public SensorReplacementModel(string name, bool baseVisibility) : base(name, baseVisibility) {
      #region translation text
      // Each localization key is paired with the name of a property of this class, for example the
      // save key with ButtonSave.
      AddLocalizedString("sensorreplacement.groupheader.humidity", "GroupHeaderHumidity");
      AddLocalizedString("sensorreplacement.groupheader.temperature", "GroupHeaderTemperature");
      AddLocalizedString("sensorreplacement.groupheader.idx2.temperature", "GroupHeaderIdx2Temperature");
      AddLocalizedString("sensorreplacement.button.save", "ButtonSave");
      AddLocalizedString("sensorreplacement.capacity76.label", "CapacityC76Label");
      AddLocalizedString("sensorreplacement.capacity76.unit", "CapacityC76Unit");
      AddLocalizedString("sensorreplacement.humiditycoefficient.label", "HumidityCoefficientLabel");
      AddLocalizedString("sensorreplacement.humiditycoefficient.unit", "HumidityCoefficientUnit");
      AddLocalizedString("sensorreplacement.capacityoffset.label", "CapacityOffsetLabel");
      AddLocalizedString("sensorreplacement.capacityoffset.unit", "CapacityOffsetUnit");
      AddLocalizedString("sensorreplacement.capacitygain.label", "CapacityGainLabel");
      AddLocalizedString("sensorreplacement.capacitygain.unit", "CapacityGainUnit");
      AddLocalizedString("sensorreplacement.temperature.r0.idx1.label", "TemperatureR0Idx1Label");
      AddLocalizedString("sensorreplacement.temperature.r0.idx2.label", "TemperatureR0Idx2Label");
      AddLocalizedString("sensorreplacement.temperature.r0.unit", "TemperatureR0Unit");
      AddLocalizedString("sensorreplacement.temperature.coefficient.idx1.label", "TemperatureCoefficientIdx1Label");
      AddLocalizedString("sensorreplacement.temperature.coefficient.idx2.label", "TemperatureCoefficientIdx2Label");
      AddLocalizedString("sensorreplacement.temperature.coefficient.unit", "TemperatureCoefficientUnit");
      AddLocalizedString("sensorreplacement.temperature.r0.offset.label", "TemperatureR0OffsetLabel");
      AddLocalizedString("sensorreplacement.temperature.r0.offset.unit", "TemperatureR0OffsetUnit");
      AddLocalizedString("sensorreplacement.warning", "WarningText");
      #endregion translation text

      ReThrowErrors = false;

      //read current values from device
      if(Device != null) {
        double c76, humidyCoef;
        // The device returns each pair through out parameters, and they are copied into the
        // notifying properties so bound fields update.
        Device.Port.GetHumiditySensorProperties(Device, out c76, out humidyCoef);
        this.CapacityC76Value = c76;
        this.HumidityCoefficientValue = humidyCoef;

        double offset, gain;
        Device.Port.GetHumiditySensorOffsetGain(Device, out offset, out gain);
        this.CapacityOffsetValue = offset;
        this.CapacityGainValue = gain;

        double r0, tkelvin;
        // Only index 1 is read here; index 2 depends on the ShowR0TkOfIdx2 attribute, which is
        // only known once ParseXmlConfig runs.
        Device.Port.GetTemperatureSensorProperties(Device, 1, out r0, out tkelvin);
        this.TemperatureR0Idx1Value = r0;
        this.TemperatureCoefficientIdx1Value = tkelvin;
        // Reuses the offset variable, because the humidity offset has already been stored in
        // CapacityOffsetValue.
        Device.Port.GetTemperatureSensorResistanceOffset(Device, out offset);
        this.TemperatureR0OffsetValue = offset;

      }
    }

    #endregion Constructor

    #region public methods
    /// <summary>
    /// Returns false without touching any flag when there is no device or CommProtDevice, so every
    /// permission stays false and canSave stays false.
    /// </summary>
    public override bool ParseXmlConfig(System.Xml.XPath.XPathNavigator stdnavi, XPathNavigator rootNavigator) {
      if(Device == null || Device.CommProtDevice == null) {
        return false;
      }
      bool showServiceOptionError = false;
      bool showSoFeOptionError = false;
      #region readOptions
      // Application options can unlock fields beyond what the config allows. Any exception is
      // swallowed, for example a non-bool value that makes a cast fail; flags not yet read then
      // stay false, and if OptionService throws, OptionSoFe is not read at all.
      try {
        if(App.Current.Properties.Contains("OptionService")) {
          showServiceOptionError = (bool)App.Current.Properties["OptionService"];
        }
        if(App.Current.Properties.Contains("OptionSoFe")) {
          showSoFeOptionError = (bool)App.Current.Properties["OptionSoFe"];
        }
      }catch {
      }
      #endregion
      // GetAttributeAsBool defaults to false, so ShowRH is true unless HideRHValues is set.
      _showRH = !stdnavi.GetAttributeAsBool("HideRHValues", false);
      _showR0TkOfIdx2 = stdnavi.GetAttributeAsBool("ShowR0TkOfIdx2", false);
      // Uses the Device.Port connection that the constructor used for index 1, with index 2
      // instead.
      if(this.ShowR0TkOfIdx2) {
        double tkelvin, r0;
        Device.Port.GetTemperatureSensorProperties(Device, 2, out r0, out tkelvin);
        this.TemperatureR0Idx2Value = r0;
        this.TemperatureCoefficientIdx2Value = tkelvin;
      }


      // Each permission is the config attribute ORed with the options. The service option unlocks
      // all seven fields. The SoFe option unlocks only C76, the humidity coefficient, R0 and the
      // temperature coefficient, so with only SoFe set, offset, gain and the R0 offset stay locked
      // unless the config allows them.
      _mayChangeCapacityC76Value = stdnavi.GetAttributeAsBool("MayChangeCapacityC76Value", false) || showServiceOptionError || showSoFeOptionError;
      _mayChangeHumidityCoefficientValue = stdnavi.GetAttributeAsBool("MayChangeHumidityCoefficientValue", false) || showServiceOptionError || showSoFeOptionError;
      // Offset, gain and the R0 offset are unlocked by the service option only, not by SoFe.
      _mayChangeCapacityOffsetValue = stdnavi.GetAttributeAsBool("MayChangeCapacityOffsetValue", false) || showServiceOptionError;
      _mayChangeCapacityGainValue = stdnavi.GetAttributeAsBool("MayChangeCapacityGainValue", false) || showServiceOptionError;
      _mayChangeTemperatureR0Value = stdnavi.GetAttributeAsBool("MayChangeTemperatureR0Value", false) || showServiceOptionError || showSoFeOptionError;
      _mayChangeTemperatureCoefficientValue = stdnavi.GetAttributeAsBool("MayChangeTemperatureCoefficientValue", false) || showServiceOptionError || showSoFeOptionError;
      _mayChangeTemperatureR0OffsetValue = stdnavi.GetAttributeAsBool("MayChangeTemperatureR0OffsetValue", false) || showServiceOptionError;

      // The empty default plus the whitespace check mean the special warning is registered only
      // when the config supplies a non-blank string id.
      string sp = stdnavi.GetAttribute("SpecialWarningText_strid", string.Empty);
      if(!string.IsNullOrWhiteSpace(sp)) {
        AddLocalizedString(sp, "SpecialWarningText", true);
      }
      string sp1 = stdnavi.GetAttribute("SpecialWarningTextLine2Bold_strid", string.Empty);
      if(!string.IsNullOrWhiteSpace(sp1)) {
        AddLocalizedString(sp1, "SpecialWarningTextLine2Bold", true);
      }

      // Reaching here means the flags and the optional index 2 values are set.
      return true;
    }

    #endregion public methods

    #region protected methods

    protected override void dispose() {

    }


    /// <summary>
    /// Supplies the SensorReplacement factory that pairs with this model.
    /// </summary>
    public override ACustomControlFactory GetNewFactory() {
      return new SensorReplacement();
    }
    /// <summary>
    /// Runs the device writes off the UI thread. With no device or port it returns early and leaves
    /// e.Result unset, so only a full pass sets it to true.
    /// </summary>
    protected override void _bgw_DoWork(object sender,DoWorkEventArgs e) {
      if(Device == null || Device.Port == null) {
        return;
      }

      // Expects the nine-slot array built by save(): slots 0 and 1 hold C76 and the humidity
      // coefficient, 2 and 3 offset and gain, 4 and 5 index 1 R0 and coefficient, 6 and 7 the same
      // for index 2, and 8 the R0 offset.
      Nullable<double>[] allInput = e.Argument as Nullable<double>[];

      Nullable<double> c76 = allInput[0];
      Nullable<double> humidyCoef = allInput[1];
      Nullable<double> offset = allInput[2];
      Nullable<double> gain = allInput[3];
      Nullable<double> r0 = allInput[4];
      Nullable<double> tkelvin = allInput[5];
      Nullable<double> r0Of2 = allInput[6];
      Nullable<double> tkelvinOf2 = allInput[7];
      Nullable<double> r0Offset = allInput[8];

      // Values are written in pairs, so a pair is sent when either half is set. If only one
      // permission of a pair is granted, for example C76 but not the humidity coefficient, the
      // other half is sent as read from the device, since its field cannot be edited.
      if(c76.HasValue || humidyCoef.HasValue) {
        Device.Port.SetHumiditySensorProperties(Device, c76 ?? CapacityC76Value, humidyCoef ?? HumidityCoefficientValue);
      }
      if(offset.HasValue || gain.HasValue) {
        // Example: if only gain may change, slot 2 is null and slot 3 holds, say, 1.05, so the
        // call sends CapacityOffsetValue together with 1.05.
        Device.Port.SetHumiditySensorOffsetGain(Device, offset ?? CapacityOffsetValue, gain ?? CapacityGainValue);
      }
      // The index argument picks the temperature sensor: 1 here, 2 in the next block.
      if(r0.HasValue || tkelvin.HasValue) {
        Device.Port.SetTemperatureSensorProperties(Device, 1, r0 ?? TemperatureR0Idx1Value, tkelvin ?? TemperatureCoefficientIdx1Value);
      }
      // Slots 6 and 7 are only filled when ShowR0TkOfIdx2 is true, so index 2 is written only for
      // configurations that show it.
      if(r0Of2.HasValue || tkelvinOf2.HasValue) {
        Device.Port.SetTemperatureSensorProperties(Device, 2, r0Of2 ?? TemperatureR0Idx2Value, tkelvinOf2 ?? TemperatureCoefficientIdx2Value);
      }
      // The R0 offset is a single value with no partner, so it is written only when its own slot
      // is set.
      if(r0Offset.HasValue) {
        Device.Port.SetTemperatureSensorResistanceOffset(Device, r0Offset.Value);
      }
      e.Result = true;
      return;
    }
    #endregion protected methods


    #region Properties
    /// <summary>
    /// Visibility and permission properties notify through SetNotifyValue so bound views can react
    /// when they change.
    /// </summary>
    public bool ShowRH {
      get {
        return _showRH;
      }
      set {
        SetNotifyValue(ref _showRH, value);
      }
    }
    public bool ShowR0TkOfIdx2 {
      get {
        return _showR0TkOfIdx2;
      }
      set {
        SetNotifyValue(ref _showR0TkOfIdx2, value);
      }
    }
    public bool MayChangeCapacityC76Value {
      get {
        return _mayChangeCapacityC76Value;
      }
      set {
        SetNotifyValue(ref _mayChangeCapacityC76Value, value);
      }
    }
    public bool MayChangeHumidityCoefficientValue {
      get {
        return _mayChangeHumidityCoefficientValue;
      }
      set {
        SetNotifyValue(ref _mayChangeHumidityCoefficientValue, value);
      }
    }

    
    public bool MayChangeCapacityOffsetValue {
      get {
        return _mayChangeCapacityOffsetValue;
      }
      set {
        SetNotifyValue(ref _mayChangeCapacityOffsetValue, value);
      }
    }
    public bool MayChangeCapacityGainValue {
      get {
        return _mayChangeCapacityGainValue;
      }
      set {
        SetNotifyValue(ref _mayChangeCapacityGainValue, value);
      }
    }
    public bool MayChangeTemperatureR0Value {
      get {
        return _mayChangeTemperatureR0Value;
      }
      set {
        SetNotifyValue(ref _mayChangeTemperatureR0Value, value);
      }
    }
    public bool MayChangeTemperatureCoefficientValue {
      get {
        return _mayChangeTemperatureCoefficientValue;
      }
      set {
        SetNotifyValue(ref _mayChangeTemperatureCoefficientValue, value);
      }
    }
    public bool MayChangeTemperatureR0OffsetValue {
      get {
        return _mayChangeTemperatureR0OffsetValue;
      }
      set {
        SetNotifyValue(ref _mayChangeTemperatureR0OffsetValue, value);
      }
    }
    public string SpecialWarningText { get { return _specialWarningText; } set { SetNotifyValue(ref _specialWarningText, value); } }

    public string SpecialWarningTextLine2Bold { get { return _specialWarningTextLine2Bold; } set { SetNotifyValue(ref _specialWarningTextLine2Bold, value); } }

    /// <summary>
    /// Read-only and computed on each read: true when either special warning line has
    /// non-whitespace text, for example a blank first line and a non-blank bold line still give
    /// true.
    /// </summary>
    public Boolean DisplaySpecialWarningText
    {
      get
      {
        return (!String.IsNullOrWhiteSpace(_specialWarningText) || !String.IsNullOrWhiteSpace(_specialWarningTextLine2Bold));
      }
    }

    public string ButtonSave { get { return _buttonSave; } set { SetNotifyValue(ref _buttonSave, value); } }

    public string GroupHeaderHumidity { get { return _GroupHeaderHumidity; } set { SetNotifyValue(ref _GroupHeaderHumidity, value); } }

    public string GroupHeaderTemperature { get { return _GroupHeaderTemperature; } set { SetNotifyValue(ref _GroupHeaderTemperature, value); } }
    public string GroupHeaderIdx2Temperature { get { return _GroupHeaderIdx2Temperature; } set {
        SetNotifyValue(ref _GroupHeaderIdx2Temperature, value);
      }
    }

    public string CapacityC76Label { get { return _CapacityC76Label; } set { SetNotifyValue(ref _CapacityC76Label, value); } }
    /// <summary>
    /// Two-way value properties. The user's edits land here, and save() copies them into the array
    /// only where the matching permission is granted.
    /// </summary>
    public double CapacityC76Value { get { return _CapacityC76Value; } set { SetNotifyValue(ref _CapacityC76Value, value); } }
    public string CapacityC76Unit { get { return _CapacityC76Unit; } set { SetNotifyValue(ref _CapacityC76Unit, value); } }

    public string HumidityCoefficientLabel { get { return _HumidityCoefficientLabel; } set { SetNotifyValue(ref _HumidityCoefficientLabel, value); } }
    public double HumidityCoefficientValue { get { return _HumidityCoefficientValue; } set { SetNotifyValue(ref _HumidityCoefficientValue, value); } }
    public string HumidityCoefficientUnit { get { return _HumidityCoefficientUnit; } set { SetNotifyValue(ref _HumidityCoefficientUnit, value); } }

    public string CapacityOffsetLabel { get { return _CapacityOffsetLabel; } set { SetNotifyValue(ref _CapacityOffsetLabel, value); } }
    public double CapacityOffsetValue { get { return _CapacityOffsetValue; } set { SetNotifyValue(ref _CapacityOffsetValue, value); } }
    public string CapacityOffsetUnit { get { return _CapacityOffsetUnit; } set { SetNotifyValue(ref _CapacityOffsetUnit, value); } }

    public string CapacityGainLabel { get { return _CapacityGainLabel; } set { SetNotifyValue(ref _CapacityGainLabel, value); } }
    public double CapacityGainValue { get { return _CapacityGainValue; } set { SetNotifyValue(ref _CapacityGainValue, value); } }
    public string CapacityGainUnit { get { return _CapacityGainUnit; } set { SetNotifyValue(ref _CapacityGainUnit, value); } }

    public string TemperatureR0Idx1Label { get { return _TemperatureR0Idx1Label; } set { SetNotifyValue(ref _TemperatureR0Idx1Label, value); } }
    public string TemperatureR0Idx2Label { get { return _TemperatureR0Idx2Label; } set { SetNotifyValue(ref _TemperatureR0Idx2Label, value); } }
    public double TemperatureR0Idx1Value { get { return _TemperatureR0Idx1Value; } set { SetNotifyValue(ref _TemperatureR0Idx1Value, value); } }
    public double TemperatureR0Idx2Value { get { return _TemperatureR0Idx2Value; } set { SetNotifyValue(ref _TemperatureR0Idx2Value, value); } }
    public string TemperatureR0Unit { get { return _TemperatureR0Unit; } set { SetNotifyValue(ref _TemperatureR0Unit, value); } }

    public string TemperatureCoefficientIdx1Label { get { return _TemperatureCoefficientIdx1Label; } set { SetNotifyValue(ref _TemperatureCoefficientIdx1Label, value); } }
    public string TemperatureCoefficientIdx2Label { get { return _TemperatureCoefficientIdx2Label; } set { SetNotifyValue(ref _TemperatureCoefficientIdx2Label, value); } }
    public double TemperatureCoefficientIdx1Value { get { return _TemperatureCoefficientIdx1Value; } set { SetNotifyValue(ref _TemperatureCoefficientIdx1Value, value); } }
    public double TemperatureCoefficientIdx2Value { get { return _TemperatureCoefficientIdx2Value; } set { SetNotifyValue(ref _TemperatureCoefficientIdx2Value, value); } }
    public string TemperatureCoefficientUnit { get { return _TemperatureCoefficientUnit; } set { SetNotifyValue(ref _TemperatureCoefficientUnit, value); } }

    public string TemperatureR0OffsetLabel { get { return _TemperatureR0OffsetLabel; } set { SetNotifyValue(ref _TemperatureR0OffsetLabel, value); } }
    public double TemperatureR0OffsetValue { get { return _TemperatureR0OffsetValue; } set { SetNotifyValue(ref _TemperatureR0OffsetValue, value); } }
    public string TemperatureR0OffsetUnit { get { return _TemperatureR0OffsetUnit; } set { SetNotifyValue(ref _TemperatureR0OffsetUnit, value); } }

    public string WarningText { get { return _warningText; } set { SetNotifyValue(ref _warningText, value); } }


    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    private RelayCommand _saveCommand;
    public ICommand SaveCommand {
      get {
        if(_saveCommand == null) {
          // Execute runs save(); CanExecute defers to canSave(), so the button is disabled while a
          // write runs or no field is editable.
          _saveCommand = new RelayCommand((a) => {
            save();
          },
            (b) => {
              return canSave();
            });
        }
        return _saveCommand;
      }
    }
    
    #endregion Properties
    /// <summary>
    /// Confirms with the user, then hands only the permitted values to the background worker.
    /// </summary>
    private void save() {
      // Any answer other than OK cancels the save and sets ShowFail instead of writing.
      MessageBoxResult mbr = CustomMessageBox.ShowWarningValidation("#CAW:sensorreplacement.save.warning", "#CAW:sensorreplacement.save.warning.validation");
      if(mbr == MessageBoxResult.OK) {
        // Nine nullable slots, all null by default. A slot stays null when its value may not be
        // changed, and the worker then keeps the value read from the device.
        Nullable<double>[] allInput = new Nullable<double>[9];
        if(this.MayChangeCapacityC76Value) {
          allInput[0] = this.CapacityC76Value;
        }
        if(this.MayChangeHumidityCoefficientValue) {
          allInput[1] = this.HumidityCoefficientValue;
        }
        if(this.MayChangeCapacityOffsetValue) {
          allInput[2] = this.CapacityOffsetValue;
        }
        if(this.MayChangeCapacityGainValue) {
          allInput[3] = this.CapacityGainValue;
        }
        if(this.MayChangeTemperatureR0Value) {
          allInput[4] = this.TemperatureR0Idx1Value;
        }
        if(this.MayChangeTemperatureCoefficientValue) {
          allInput[5] = this.TemperatureCoefficientIdx1Value;
        }
        // Index 2 has no permission flags of its own; it shares those of index 1 and additionally
        // needs ShowR0TkOfIdx2.
        if(ShowR0TkOfIdx2 && this.MayChangeTemperatureR0Value) {
          allInput[6] = this.TemperatureR0Idx2Value;
        }
        if(ShowR0TkOfIdx2 && this.MayChangeTemperatureCoefficientValue) {
          allInput[7] = this.TemperatureCoefficientIdx2Value;
        }
        if(this.MayChangeTemperatureR0OffsetValue) {
          allInput[8] = this.TemperatureR0OffsetValue;
        }
        // The array is the argument that _bgw_DoWork unpacks by slot position, so the order above
        // must match the order it reads.
        startBackgroundWorker(allInput);
      } else {
        // Marks the save as failed when the user cancels the confirmation.
        ShowFail = true;
      }
    }

    /// <summary>
    /// True only when no worker is running, there are no validation errors, and at least one of the
    /// seven permissions is granted; with all flags false, as before ParseXmlConfig, it is false.
    /// </summary>
    private bool canSave() {
      return !isBgwRunning() && !HasErrors &&
      (MayChangeCapacityC76Value || MayChangeHumidityCoefficientValue || MayChangeCapacityOffsetValue || MayChangeCapacityGainValue || MayChangeTemperatureR0Value ||
        MayChangeTemperatureCoefficientValue || MayChangeTemperatureR0OffsetValue);
    }
    /// <summary>
    /// Returns null for every column name, so no field validation error comes from this model.
    /// </summary>
    protected override object getError(string columnName) {

      return null;
    }

  }
}
