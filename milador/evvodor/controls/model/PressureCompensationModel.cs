/*
 * Connects one device mode setting, pressure compensation, to a bound view as an on/off choice.
 * ParseXmlConfig picks the mode index and reads its current byte from the device through the port,
 * turning it into two opposite flags. The view changes those flags, and SaveCommand starts the
 * base background worker. Its DoWork writes the Auto flag back through the same port and index, so
 * ParseXmlConfig must have run with a Device set before a save.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using QuaviTra;
using QuaviTra.CommProt;

namespace milador.evvodor.controls.model
{
  class PressureCompensationModel : ACustomControlModel
  {
    bool _isPressureCompensationAuto;
    bool _isPressureCompensationOff;
    string _PressureCompensationOnLabel;
    string _PressureCompensationOffLabel;
    string _readmeText;
    string _warningText;
    string _LabelButtonSave;
    /// <summary>
    /// Starts as the generic index and may be swapped in ParseXmlConfig for a product-specific one;
    /// the same index is then used for both the read and the write.
    /// </summary>
    EE31ModeConfig.Index _idxPressureCompensation { get; set; }
    RelayCommand _saveCommand;

    public PressureCompensationModel(string name, bool baseVisibility) : base(name, baseVisibility)
    {
      AddLocalizedString("pressurecompensation.on.label", "PressureCompensationOnLabel");
      AddLocalizedString("pressurecompensation.off.label", "PressureCompensationOffLabel");
      AddLocalizedString("pressurecompensation.warning", "WarningText");
      AddLocalizedString("pressurecompensation.button.save", "LabelButtonSave");
      AddLocalizedString("pressurecompensation.readme", "ReadmeText");
      _idxPressureCompensation = EE31ModeConfig.Index.PressureCompensation;
    }
                  
    public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
    {
      byte percomp;
      if (Device == null || Device.CommProtDevice == null)
        return false;

      // A missing attribute reads as false, which keeps the generic index.
      if (stdnavi.GetAttributeAsBool("UseProductSpecificCommand", false))
        _idxPressureCompensation = EE31ModeConfig.GetDeviceSpecificFromString(Device.ProductId, _idxPressureCompensation);

      Device.Port.GetModeConfiguration(Device, _idxPressureCompensation, out percomp);

      // Any non-zero byte counts as auto, so a read of 1 or 2 both give Auto true and Off false;
      // only 0 gives Off.
      _isPressureCompensationAuto = (percomp != 0);
      _isPressureCompensationOff = (percomp == 0);

      return true;
    }

    protected override void dispose()
    {
    }

    public override ACustomControlFactory GetNewFactory()
    {
      return new PressureCompensation();
    }

    protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
    {
      // Writes 2 when Auto is set and 0 otherwise; IsPressureCompensationOff is never consulted
      // here. The port call's return value becomes the worker result.
      e.Result = Device.Port.SetModeConfiguration(Device, _idxPressureCompensation, _isPressureCompensationAuto ? (byte)2 : (byte)0);
    }

    public bool IsPressureCompensationAuto
    {
      get { return _isPressureCompensationAuto; }
      set
      {
        // Notifies only on a real change; setting this does not update IsPressureCompensationOff,
        // nor the reverse.
        if (_isPressureCompensationAuto != value)
          SetNotifyValue(ref _isPressureCompensationAuto, value, "IsPressureCompensationAuto");
      }
    }

    public bool IsPressureCompensationOff
    {
      get { return _isPressureCompensationOff; }
      set
      {
        if (_isPressureCompensationOff != value)
          SetNotifyValue(ref _isPressureCompensationOff, value, "IsPressureCompensationOff");
      }
    }

    public string PressureCompensationOnLabel
    {
      get { return _PressureCompensationOnLabel; }
      set { SetNotifyValue(ref _PressureCompensationOnLabel, value, "PressureCompensationOnLabel"); }
    }

    public string PressureCompensationOffLabel
    {
      get { return _PressureCompensationOffLabel; }
      set { SetNotifyValue(ref _PressureCompensationOffLabel, value, "PressureCompensationOffLabel"); }
    }

    public string ReadmeText
    {
      get { return _readmeText; }
      set { SetNotifyValue(ref _readmeText, value, "ReadmeText"); }
    }

    public string WarningText
    {
      get { return _warningText; }
      set { SetNotifyValue(ref _warningText, value, "WarningText"); }
    }

    public string LabelButtonSave
    {
      get { return _LabelButtonSave; }
      set { SetNotifyValue(ref _LabelButtonSave, value, "LabelButtonSave"); }
    }

    public ICommand SaveCommand
    {
      get 
      {
        // Built lazily once, so every binding shares one command instance.
        if (_saveCommand == null)
          _saveCommand = new RelayCommand((a) => { save(); }, (b) => { return canSave(); });
        
        return _saveCommand; 
      }
    }

    void save()
    {
      startBackgroundWorker();
    }

    bool canSave()
    {
      // Blocks a second save while a write is still running on the worker.
      return !isBgwRunning() && !HasErrors;
    }

    /// <summary>
    /// Reports no validation error for any property.
    /// </summary>
    protected override object getError(string columnName)
    {
      return null;
    }
  }
}
