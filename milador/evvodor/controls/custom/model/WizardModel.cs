/*
 * Multi-page wizard model that keeps its pages in a linked list and tracks the current node.
 * Changing the node disposes the old page, builds the new page's control through its factory, and
 * recomputes which navigation commands and buttons apply. In forward-only mode, leaving a page
 * runs that page's action and waits for its finished or failed event, and a failure switches to an
 * exception page. In bidirectional mode pages are stepped through freely, and every page action
 * runs in one batch when the wizard finishes. ParseXmlConfig reads the settings, builds the
 * exception page and adds the pages, and the first added page becomes current.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using milador.core;
using milador.evvodor.controls.model;
using milador.evvodor.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using System.Xml.XPath;
using QuaviTra;
using System;

namespace milador.evvodor.controls.custom.model
{
    public class WizardModel : ACustomControlModel
    {
        private string _labelWizardPrev;
        private string _labelWizardNext;
        private string _labelWizardOk;

        #region Properties
        /// <summary>
        /// Pages in display order; CurrentNode normally points into this list, except for the
        /// exception page, which gets a standalone node.
        /// </summary>
        private readonly LinkedList<WizardPageModel> _pageModels = new LinkedList<WizardPageModel>();

        private readonly RelayCommand _pageNextCmd;
        private readonly RelayCommand _wizardOkCmd;
        private CultureAwareString _footer;
        private bool _hasPreviousPage;
        private bool _okButtonVisible = true;
        private bool _nextButtonVisible;
        private bool _pageCountVisible = true;
        private int _currentPage;
        private WizardPageModel _exceptionPage;
        private int _pageCount = 0;
        private LinkedListNode<WizardPageModel> _currentNode;
        private UserControl _currentContent;
        private bool _showFinalizeButton;
        private bool _showPageCount;
        private bool _executePageActionsSeparately;
        private RelayCommand _currentPageNextButtonCmd;
        private readonly RelayCommand _pagePrevButtonCmd;

        /// <summary>
        /// Each page's ExecuteAction, in the order pages were added; ExecuteAction runs them
        /// together in bidirectional mode.
        /// </summary>
        private readonly List<executePageAction> executePageActions = new List<executePageAction>();

        private delegate void executePageAction();

        public WizardModel(string name, bool baseVisibility) : base(name, baseVisibility)
        {
            AddLocalizedString("wizard.prev", "LabelWizardPrev");
            AddLocalizedString("wizard.next", "LabelWizardNext");
            AddLocalizedString("wizard.ok", "LabelWizardOk");

            _pageNextCmd = new RelayCommand(a => pageExecution(), a => canContinue());
            _pagePrevButtonCmd = new RelayCommand(a => pagePrev(), a => HasPreviousPage);
            // The exception page is shown through a node outside any list (List is null), so OK on
            // it ends the wizard directly instead of executing the page.
            _wizardOkCmd = new RelayCommand(a => { if (CurrentNode != null && CurrentNode.List != null) pageExecution(); else ExecuteAction(); }, a => canContinue());
        }

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || null == Device.CommProtDevice) return false;
            string footerstrid = stdnavi.GetAttribute("Footer_strid", string.Empty);
            ExecuteType executetype;
            // Falls back to forward-only when GetAttributeAsEnum reports no usable value.
            if (!stdnavi.GetAttributeAsEnum("ExecuteType", out executetype))
                executetype = ExecuteType.WIZARD_FORWARD_ONLY;
            string endMessagestrid = stdnavi.GetAttribute("EndMessage_strid", string.Empty);
            bool showFinalizeButton = stdnavi.GetAttributeAsBool("ShowFinalizeButton", false);
            bool showPageCount = stdnavi.GetAttributeAsBool("ShowPageCount", false);

            Footer = new CultureAwareString(footerstrid);
            EndMessageKey = endMessagestrid;
            ShowFinalizeButton = showFinalizeButton;
            ShowPageCount = showPageCount;
            // Bidirectional shows the back button and defers page actions to the end; forward-only
            // hides it and runs each page's action as the page is left.
            switch (executetype)
            {
                case ExecuteType.WIZARD_BIDIRECTIONAL:
                    HidePrevButton = false;
                    break;
                case ExecuteType.WIZARD_FORWARD_ONLY:
                    HidePrevButton = true;
                    break;
            }
            var excNav = stdnavi.SelectChildren("ExceptionPage", string.Empty);
            // Only the first ExceptionPage child is used.
            if (excNav.MoveNext())
            {
                var node = excNav.Current;
                var cl = new WizardPage();
                ExceptionPage = cl.CreateModelFromNode(node, rootNavigator) as WizardPageModel;
            }
            else
            {
                // Default exception page: one 700-wide column, three rows, a
                // CalibrationFinalizeModel at index 0 and a text display at index 1.
                // Currentpage_ExecutionFailed looks for these models at exactly these positions.
                ExceptionPage = new WizardPageModel("exceptionPage", true);
                ExceptionPage.ColumnDefinitions.Add(new EEColumnDefinition() { Width = "700" });
                ExceptionPage.RowDefinitions.Add(new EERowDefinition());
                ExceptionPage.RowDefinitions.Add(new EERowDefinition());
                ExceptionPage.RowDefinitions.Add(new EERowDefinition());

                var progressDisplay = new CalibrationFinalizeModel("cal_fin_exp", false);
                ExceptionPage.ContentModels.Add(progressDisplay);

                var cultt = new SimpleTextDisplayModel("wizard_exception_text", true);
                cultt.GridColumn = 0;
                cultt.GridRow = 1;
                cultt.AddLocalizedString("view.exceptionpage.default.header", "Header");
                cultt.ShowHeader = true;
                cultt.TextContent = new CultureAwareString("view.exceptionpage.default.content");
                ExceptionPage.ContentModels.Add(cultt);
            }

            var pageNav = stdnavi.SelectChildren("Page", string.Empty);
            if (pageNav.MoveNext())
            {
                do
                {
                    var node = pageNav.Current;
                    var cl = new WizardPage();

                    // Nodes that do not yield a WizardPageModel are skipped; the first page added
                    // becomes current inside AddPage.
                    var cc = cl.CreateModelFromNode(node, rootNavigator) as WizardPageModel;
                    if (null != cc)
                        AddPage(cc);
                } while (pageNav.MoveNext());
            }

            return true;
        }

        #endregion

        #region Overrides
        protected override void dispose()
        {

        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new Wizard();
        }
        #endregion

        #region Propertychanges

        public string LabelWizardPrev
        {
            get { return _labelWizardPrev; }
            set
            {
                SetNotifyValue(ref _labelWizardPrev, value);
            }
        }

        public string LabelWizardNext
        {
            get { return _labelWizardNext; }
            set
            {
                SetNotifyValue(ref _labelWizardNext, value);
            }
        }

        public string LabelWizardOk
        {
            get { return _labelWizardOk; }
            set
            {
                SetNotifyValue(ref _labelWizardOk, value);
            }
        }

        /// <summary>
        /// Next and OK are enabled only when both the wizard and the current page report
        /// CanExecute.
        /// </summary>
        private bool canContinue()
        {
            return CanExecute && CurrentModel.CanExecute;
        }

        public CultureAwareString Footer
        {
            get { return _footer; }
            set
            {
                SetNotifyValue(ref _footer, value);
            }
        }

        public bool HasPreviousPage
        {
            get { return _hasPreviousPage; }
            set
            {
                SetNotifyValue(ref _hasPreviousPage, value);
            }
        }

        public bool OkButtonVisible
        {
            get { return _okButtonVisible; }
            set { SetNotifyValue(ref _okButtonVisible, value); }
        }

        public bool NextButtonVisible
        {
            get { return _nextButtonVisible; }
            set { SetNotifyValue(ref _nextButtonVisible, value); }
        }
        public bool PageCountVisible
        {
            get { return _pageCountVisible; }
            set { SetNotifyValue(ref _pageCountVisible, value); }
        }

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                SetNotifyValue(ref _currentPage, value);
            }
        }

        public WizardPageModel ExceptionPage
        {
            get { return _exceptionPage; }
            set { SetNotifyValue(ref _exceptionPage, value); }
        }

        public int PageCount
        {
            get { return _pageCount; }
            set
            {
                SetNotifyValue(ref _pageCount, value);
            }
        }

        /// <summary>
        /// The order matters: the old page is disposed and the new content built before the node is
        /// stored, then the buttons are recomputed against the new node.
        /// </summary>
        public LinkedListNode<WizardPageModel> CurrentNode
        {
            get { return _currentNode; }
            set
            {
                currentNodeChanging(value);
                SetNotifyValue(ref _currentNode, value);
                checkButtons();
            }
        }


        public UserControl CurrentContent
        {
            get { return _currentContent; }
            set
            {
                SetNotifyValue(ref _currentContent, value);
            }
        }

        public bool ShowFinalizeButton
        {
            get { return _showFinalizeButton; }
            set { SetNotifyValue(ref _showFinalizeButton, value); }
        }

        public bool ShowPageCount
        {
            get { return _showPageCount; }
            set { SetNotifyValue(ref _showPageCount, value); }
        }

        /// <summary>
        /// Backed by _executePageActionsSeparately, and the change is announced under the name
        /// ExecutePageActionsSeparately. True means forward-only mode: no back navigation, and each
        /// page's action runs when it is left.
        /// </summary>
        public bool HidePrevButton
        {
            get { return _executePageActionsSeparately; }
            set { SetNotifyValue("ExecutePageActionsSeparately", ref _executePageActionsSeparately, value); }
        }
        
        /// <summary>
        /// checkButtons switches this between the next-page command and the OK command depending on
        /// whether the current page has a successor.
        /// </summary>
        public RelayCommand PageNextButtonCmd
        {
            get
            {
                return _currentPageNextButtonCmd;
            }
            private set
            {
                SetNotifyValue(ref _currentPageNextButtonCmd, value);
            }

        }

        public RelayCommand PagePrevButtonCmd
        {
            get
            {
                return _pagePrevButtonCmd;
            }
        }

        public string EndMessageKey { get; set; }

        private ACustomControlModel CurrentModel
        {
            get
            {
                return CurrentNode != null ? CurrentNode.Value : null;
            }
        }

        #endregion

        #region Logic

        /// <summary>
        /// The outgoing page model is disposed before its replacement's control is created,
        /// connected to that page model and published as CurrentContent.
        /// </summary>
        private void currentNodeChanging(LinkedListNode<WizardPageModel> newNode)
        {
            if (CurrentNode != null)
            {
                CurrentNode.Value.Dispose();
            }

            if (newNode != null)
            {
                var cc = newNode.Value;
                var factory = cc.GetNewFactory();
                var ctrl = factory.CreateControl();
                if (factory != null)
                    factory.Connect(ctrl, cc);
                CurrentContent = ctrl;
            }
        }

        /// <summary>
        /// With a following page, Next is visible and bound to the next-page command and OK is
        /// hidden. On the last page the OK command is bound, Next is hidden, and OK shows only if
        /// ShowFinalizeButton is set. The standalone exception node has neither Next nor Previous,
        /// so it gets the OK command and no back button.
        /// </summary>
        private void checkButtons()
        {
            if (CurrentNode != null)
            {
                this.PageCountVisible = this.ShowPageCount;
                if (CurrentNode.Next != null)
                {
                    if (_currentPageNextButtonCmd != _pageNextCmd)
                        PageNextButtonCmd = _pageNextCmd;
                    this.NextButtonVisible = true;
                    this.OkButtonVisible = false;
                }
                else
                {
                    PageNextButtonCmd = _wizardOkCmd;
                    this.NextButtonVisible = false;
                    if (ShowFinalizeButton) this.OkButtonVisible = true;
                }

                if (CurrentNode.Previous != null && !this.HidePrevButton)
                {
                    HasPreviousPage = true;
                }
                else
                {
                    HasPreviousPage = false;
                }
            }
        }

        void pageExecution()
        {
            // Disabling first blocks Next and OK while a page action is running; pageNext or the
            // failure handler re-enables them.
            CanExecute = false;
            if (HidePrevButton && CurrentNode != null)
            {
                // Forward-only mode waits for the page's own events to move on rather than
                // advancing right away.
                CurrentNode.Value.ExecutionFinished += Currentpage_ExecutionFinished;
                CurrentNode.Value.ExecutionFailed += Currentpage_ExecutionFailed;
                CurrentNode.Value.ExecuteAction();
            }
            else
                pageNext();
        }

        void Currentpage_ExecutionFinished(object sender, EventArgs e)
        {
            pageNext();
        }

        /// <summary>
        /// On a page failure the exception page is prepared and shown. A CalibrationFinalizeModel
        /// at index 0 is executed, and if there are exactly two content models, the text model at
        /// index 1 gets the error message as its content. The event args are expected to be
        /// ExecutionFailedEventArgs.
        /// </summary>
        void Currentpage_ExecutionFailed(object sender, EventArgs e)
        {
            if (ExceptionPage.ContentModels.Count > 0)
            {
                if (ExceptionPage.ContentModels[0] is CalibrationFinalizeModel)
                {
                    (ExceptionPage.ContentModels[0] as CalibrationFinalizeModel).ExecuteAction();
                }
            }
            if (ExceptionPage.ContentModels.Count == 2)
            {
                SimpleTextDisplayModel simple = ExceptionPage.ContentModels[1] as SimpleTextDisplayModel;
                if (simple != null)
                {
                    simple.TextContent = new CultureAwareString((e as ExecutionFailedEventArgs).Error.Message);
                }
            }

            // Setting CurrentNode also disposes the failed page and rebuilds the content and
            // buttons for the exception page.
            CurrentNode = new LinkedListNode<WizardPageModel>(ExceptionPage);
            CanExecute = true;
        }

        /// <summary>
        /// On the last page, the wizard finishes. Otherwise the old page's ExecuteParam is handed
        /// to the next page and the page counter advances. A next page marked SkipDisplay is
        /// executed at once, which can chain: if page 3 of 4 skips display, finishing it moves
        /// straight to page 4.
        /// </summary>
        void pageNext()
        {
            if (CurrentNode.Next == null)
            {
                ExecuteAction();
                return;
            }
            var pageObject = CurrentNode.Value.ExecuteParam;
            CurrentNode = CurrentNode.Next;
            CurrentNode.Value.ExecuteParam = pageObject;
            CurrentPage += 1;
            if (CurrentNode.Value.SkipDisplay)
                pageExecution();
            else
                CanExecute = true;
        }
        /// <summary>
        /// Only reachable through the back command, which is enabled only when HasPreviousPage is
        /// true.
        /// </summary>
        void pagePrev()
        {
            CurrentNode = CurrentNode.Previous;
            CurrentPage -= 1;
        }

        /// <summary>
        /// checkButtons runs on every add, so after adding a second page the first page's buttons
        /// switch from OK to Next. The first page added becomes current with CurrentPage 1.
        /// </summary>
        public void AddPage(WizardPageModel pageModel)
        {
            _pageModels.AddLast(pageModel);
            executePageActions.Add(pageModel.ExecuteAction);
            checkButtons();
            PageCount += 1;
            if (CurrentNode == null)
            {
                CurrentNode = _pageModels.First;
                CurrentPage = 1;
            }
        }

        /// <summary>
        /// Disables further input. In bidirectional mode it then runs every page action in the
        /// order pages were added, and finally shows the end message by its key.
        /// </summary>
        public override void ExecuteAction()
        {
            CanExecute = false;
            if (!HidePrevButton)
            {
                executePageActions.ForEach(action => action());
            }
            MessageBox.ShowKey(EndMessageKey); //pop up message is the last one, execution of next actions on an own page
        }

        private enum ExecuteType
        {
            WIZARD_FORWARD_ONLY,
            WIZARD_BIDIRECTIONAL
        }
        #endregion
    }
}
