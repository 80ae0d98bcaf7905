/*
 * Model for the measurement-interval control: it registers the localized unit label and, in its
 * constructor, creates one MeasurementIntervalViewModel for the base class's Device, exposed
 * read-only through ViewModel.
 */
using System.Xml.XPath;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.model
{
  class MeasurementIntervalControlModel : ACustomControlModel
  {
    #region IPropertyNotification
    string _labelUnit;
    public string LabelUnit
    {
      get { return _labelUnit; }
      set { SetNotifyValue<string>(ref _labelUnit, value, "LabelUnit"); }
    }
    #endregion

    readonly MeasurementIntervalViewModel _viewModel;


    public MeasurementIntervalControlModel(string name, bool baseVisibility)
      : base(name, baseVisibility)
    {
      AddLocalizedString("measurementinterval.unit", "LabelUnit");

      // Built once from Device as known at construction time; it is never replaced.
      _viewModel = new MeasurementIntervalViewModel(Device);
    }

    protected override void dispose()
    {
    }

    public override ACustomControlFactory GetNewFactory()
    {
      return new MeasurementInterval();
    }

    public MeasurementIntervalViewModel ViewModel { get { return _viewModel; } }
  }
}
