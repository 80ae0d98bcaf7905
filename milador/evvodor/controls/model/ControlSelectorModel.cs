/*
 * Builds a switcher between several sub-controls declared as child elements of its XML node. For
 * each child whose element name maps to a factory, a control and its model are created. Models
 * that implement ISelectableControl are kept together with their control and a localized button
 * name. The control already flagged as selected becomes current, and each later change of
 * CurrentControl clears every other selection so that one stays selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

using milador.evvodor.viewTypes;
using milador.evvodor.loaddata.customcontrolfactories;

using System.Windows.Controls;

namespace milador.evvodor.controls.model
{
    class ControlSelectorModel : ACustomControlModel
    {
        public IList<ISelectableControl> AvailableControls { get; } = new List<ISelectableControl>();
        private CultureAwareString _ControlSelectorLabel;
        private ISelectableControl _currentControl = null;

        public ControlSelectorModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
        }

        protected override void dispose()
        {
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new milador.evvodor.loaddata.customcontrolfactories.ControlSelector();
        }

        /// <summary>
        /// Children with no factory, a failed fill, or a model that isn't selectable are skipped;
        /// the control built for a non-selectable model is dropped. Returns false when there is no
        /// device or when none of the kept controls starts selected.
        /// </summary>
        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            // A missing attribute yields an empty key.
            string selectorLabelKey = stdnavi.GetAttribute("SelectorLabel_strid", string.Empty);
            ControlSelectorLabel = new CultureAwareString(selectorLabelKey);

            var stdNavigatorIt = stdnavi.SelectChildren(XPathNodeType.Element);

            while (stdNavigatorIt.MoveNext())
            {
                ACustomControlFactory nextFactory = ACustomControlFactory.FactoryByName(stdNavigatorIt.Current.Name);
                if (nextFactory != null)
                {
                    UserControl nextControl = nextFactory.CreateControl();
                    ACustomControlModel nextModel = nextFactory.TryFillContent(stdNavigatorIt.Current, nextControl, rootNavigator);
                    if (nextModel == null)
                        continue;
                    string selectorbuttonText = stdNavigatorIt.Current.GetAttribute("Name_strid", string.Empty);
                    ISelectableControl nextSelectableControl = nextModel as ISelectableControl;
                    if (nextSelectableControl != null)
                    {
                        nextSelectableControl.Control = nextControl;
                        nextSelectableControl.ControlName = new CultureAwareString(selectorbuttonText);
                        AvailableControls.Add(nextSelectableControl);
                        continue;
                    }
                }
            }
            // The first control flagged as selected wins. For example, if the second and third are
            // flagged, the second becomes current and the setter clears the third.
            CurrentControl = AvailableControls.FirstOrDefault(s => s.IsSelected == true);
            return (CurrentControl != null);
        }

        public CultureAwareString ControlSelectorLabel
        {
            get { return _ControlSelectorLabel; }
            set
            {
                SetNotifyValue<CultureAwareString>(ref _ControlSelectorLabel, value, "ControlSelectorLabel");
            }
        }

        public ISelectableControl CurrentControl
        {
            get
            {
                return _currentControl;
            }
            set
            {
                // Clearing runs only when the value actually changed. The loop also clears the new
                // control, which is set to selected again right after.
                if (SetNotifyValue<ISelectableControl>(ref _currentControl, value, "CurrentControl"))
                {
                    // new control is selected => all other are turned off
                    foreach (ISelectableControl nextControl in AvailableControls)
                        nextControl.IsSelected = false;
                    _currentControl.IsSelected = true;
                }
            }
        }
    }
}
