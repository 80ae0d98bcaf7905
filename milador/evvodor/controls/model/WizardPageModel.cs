using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.controls.custom.model;
using milador.evvodor.loaddata.customcontrolfactories;
using QuaviTra;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// One page of a wizard (the Page or ExceptionPage child of a Wizard element; WizardPage view):
    /// a grid like a form page, with its own ColumnDefinition/RowDefinition children and form
    /// elements. Attribute SkipDisplay: the page is executed without being shown. CanExecute is
    /// true while all elements of the page can execute (e.g. a SimpleTimer that has run out).
    /// ExecuteAction runs the elements' actions one after the other and raises ExecutionFinished
    /// after the last one, or ExecutionFailed (ExecutionFailedEventArgs) when one throws.
    /// </summary>
    public class WizardPageModel : ACustomControlModel
    {
        private readonly TorvivanBindingList<ACustomControlModel> _contentModels = new TorvivanBindingList<ACustomControlModel>();
        private readonly TorvivanBindingList<EERowDefinition> _rowDefinitions = new TorvivanBindingList<EERowDefinition>();
        private readonly TorvivanBindingList<EEColumnDefinition> _columnDefinitions = new TorvivanBindingList<EEColumnDefinition>();
        private Queue<ACustomControlModel> _pendingActions;

        public event EventHandler ExecutionFailed;

        public WizardPageModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
            _contentModels.ListChanged += (s, e) => updateCanExecute();
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            SkipDisplay = stdnavi.GetAttributeAsBool("SkipDisplay", false);

            XPathNodeIterator children = stdnavi.SelectChildren(XPathNodeType.Element);
            while (children.MoveNext())
            {
                XPathNavigator element = children.Current.Clone();
                if (element.Name == "RowDefinition")
                    RowDefinitions.Add(new EERowDefinition { Height = element.GetAttributeAsString("Height") });
                else if (element.Name == "ColumnDefinition")
                    ColumnDefinitions.Add(new EEColumnDefinition { Width = element.GetAttributeAsString("Width") });
                else
                {
                    // Unknown element names are skipped like on a form page; a model whose
                    // configuration fails has already been reported by TryFillContent.
                    ACustomControlFactory factory = ACustomControlFactory.FactoryByName(element.Name);
                    ACustomControlModel model = factory == null ? null : factory.TryFillContent(element, null, rootNavigator);
                    if (model != null)
                        ContentModels.Add(model);
                }
            }
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new WizardPage();
        }

        public TorvivanBindingList<ACustomControlModel> ContentModels
        {
            get { return _contentModels; }
        }

        public TorvivanBindingList<EERowDefinition> RowDefinitions
        {
            get { return _rowDefinitions; }
        }

        public TorvivanBindingList<EEColumnDefinition> ColumnDefinitions
        {
            get { return _columnDefinitions; }
        }

        public bool SkipDisplay { get; set; }

        /// <summary>
        /// Result of this page handed on to the next page by the wizard.
        /// </summary>
        public object ExecuteParam { get; set; }

        public override void ExecuteAction()
        {
            _pendingActions = new Queue<ACustomControlModel>(ContentModels);
            executeNext();
        }

        private void executeNext()
        {
            if (_pendingActions.Count == 0)
            {
                ThrowExecutionFinishedEvent(this, EventArgs.Empty);
                return;
            }

            ACustomControlModel model = _pendingActions.Dequeue();
            EventHandler finished = null;
            finished = (s, e) =>
            {
                model.ExecutionFinished -= finished;
                executeNext();
            };
            model.ExecutionFinished += finished;
            try
            {
                model.ExecuteAction();
            }
            catch (Exception exc)
            {
                model.ExecutionFinished -= finished;
                EventHandler failed = ExecutionFailed;
                if (failed != null)
                    failed(this, new ExecutionFailedEventArgs { Error = exc });
            }
        }

        private void updateCanExecute()
        {
            foreach (ACustomControlModel model in _contentModels)
            {
                model.PropertyChanged -= contentModel_PropertyChanged;
                model.PropertyChanged += contentModel_PropertyChanged;
            }
            CanExecute = _contentModels.All(m => m.CanExecute);
        }

        private void contentModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CanExecute")
            {
                CanExecute = _contentModels.All(m => m.CanExecute);
                // e.g. a SimpleTimer running out: the wizard's Next asks again without user input.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
