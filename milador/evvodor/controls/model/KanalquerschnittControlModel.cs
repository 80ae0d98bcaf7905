/*
 * Builds the model behind a cross-section control: it registers eight localized label texts and,
 * if the device has a cross section, wraps that cross section in a view model. Each label property
 * raises a change notification through SetNotifyValue. A new calculator factory is handed out on
 * each request.
 */
using milador.evvodor.connection.model;
using milador.evvodor.loaddata;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.model
{
    public class KanalquerschnittControlModel : ACustomControlModel
    {
        private string _labelArea;
        private string _labelCircleDiameter;
        private string _labelRectBase;
        private string _labelRectHeight;
        private string _labelTriaBase;
        private string _labelTriaHeight;
        private string _labelPTriaSide;
        private string _labelButtonSave;

        private readonly KanalquerschnittViewModel _viewModel;

        public KanalquerschnittControlModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
            // Each call pairs a resource key with the name of the matching property below, so the
            // second argument must stay identical to that property's name.
            AddLocalizedString("kanalq.label.area", "LabelArea");
            AddLocalizedString("kanalq.label.circle.diameter", "LabelCircleDiameter");
            AddLocalizedString("kanalq.label.rect.base", "LabelRectBase");
            AddLocalizedString("kanalq.label.rect.height", "LabelRectHeight");
            AddLocalizedString("kanalq.label.tria.base", "LabelTriaBase");
            AddLocalizedString("kanalq.label.tria.height", "LabelTriaHeight");
            AddLocalizedString("kanalq.label.ptria.side", "LabelPTriaSide");
            AddLocalizedString("kanalq.button.save", "LabelButtonSave");

            // Device comes from the base class. When it has no cross section, _viewModel stays
            // null and ViewModel returns null, so callers must check it.
            CrossSection crossSection = this.Device.CrossSection;
            if (crossSection != null)
            {
                _viewModel = new KanalquerschnittViewModel(crossSection);
            }
        }

        public string LabelArea
        {
            get { return _labelArea; }
            // SetNotifyValue gets the field by ref so it can store the new value and announce the
            // change under the given property name.
            set { SetNotifyValue(ref _labelArea, value, nameof(LabelArea)); }
        }

        public string LabelCircleDiameter
        {
            get { return _labelCircleDiameter; }
            set { SetNotifyValue(ref _labelCircleDiameter, value, nameof(LabelCircleDiameter)); }
        }

        public string LabelRectBase
        {
            get { return _labelRectBase; }
            set { SetNotifyValue(ref _labelRectBase, value, nameof(LabelRectBase)); }
        }

        public string LabelRectHeight
        {
            get { return _labelRectHeight; }
            set { SetNotifyValue(ref _labelRectHeight, value, nameof(LabelRectHeight)); }
        }

        public string LabelTriaBase
        {
            get { return _labelTriaBase; }
            set { SetNotifyValue(ref _labelTriaBase, value, nameof(LabelTriaBase)); }
        }

        public string LabelTriaHeight
        {
            get { return _labelTriaHeight; }
            set { SetNotifyValue(ref _labelTriaHeight, value, nameof(LabelTriaHeight)); }
        }

        public string LabelPTriaSide
        {
            get { return _labelPTriaSide; }
            set { SetNotifyValue(ref _labelPTriaSide, value, nameof(LabelPTriaSide)); }
        }

        public string LabelButtonSave
        {
            get { return _labelButtonSave; }
            set { SetNotifyValue(ref _labelButtonSave, value, nameof(LabelButtonSave)); }
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            // Returns a fresh instance on every call, so callers never share one calculator.
            return new CrossSectionCalculator();
        }

        /// <summary>
        /// The view model is only set in the constructor, so this value never changes after
        /// construction.
        /// </summary>
        public KanalquerschnittViewModel ViewModel => _viewModel;
    }
}
