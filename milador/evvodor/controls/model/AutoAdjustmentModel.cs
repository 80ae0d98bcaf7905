using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using MVClass = milador.evvodor.wrapper.MVClass;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Starts an automatic adjustment of one measurand class and shows it running until the
    /// device reports it done (form element AutoAdjustment): the classes come from
    /// Port.GetAutoAdjustment (library GetAutoAdjustmentSupportedMVClasses, read from the device
    /// description), Start calls Port.StartAutoAdjustment, then Port.IsAutoAdjusting is polled
    /// (library StartAutoAdjustment / IsAutoAdjusting). Attribute: MVClass (optional, offers only
    /// this class; the element is dropped when the device cannot auto-adjust it).
    /// </summary>
    public class AutoAdjustmentModel : ACustomControlModel
    {
        /// <summary>Time between two IsAutoAdjusting polls while an adjustment runs.</summary>
        private const int _pollIntervalMs = 1000;

        private string _labelMVClass;
        private string _buttonStart;
        private IList<MVClass> _mvClasses;
        private MVClass _selectedMVClass;
        private bool _isAdjusting;
        private CultureAwareString _statusText;
        private RelayCommand _startCommand;
        private volatile bool _stopPolling;

        public AutoAdjustmentModel(string name, bool baseVisibility)
            : base(name, baseVisibility)
        {
            AddLocalizedString("autoadjustment.mvclass.label", "LabelMVClass");
            AddLocalizedString("autoadjustment.button.start", "ButtonStart");
            ReThrowErrors = false;
        }

        #region properties
        public string LabelMVClass
        {
            get { return _labelMVClass; }
            set { SetNotifyValue(ref _labelMVClass, value, "LabelMVClass"); }
        }

        public string ButtonStart
        {
            get { return _buttonStart; }
            set { SetNotifyValue(ref _buttonStart, value, "ButtonStart"); }
        }

        /// <summary>
        /// Measurand classes the device can auto-adjust.
        /// </summary>
        public IList<MVClass> MVClasses
        {
            get { return _mvClasses; }
            private set { SetNotifyValue(ref _mvClasses, value, "MVClasses"); }
        }

        public MVClass SelectedMVClass
        {
            get { return _selectedMVClass; }
            set { SetNotifyValue(ref _selectedMVClass, value, "SelectedMVClass"); }
        }

        /// <summary>
        /// True while the device reports the adjustment of SelectedMVClass running.
        /// </summary>
        public bool IsAdjusting
        {
            get { return _isAdjusting; }
            private set { SetNotifyValue(ref _isAdjusting, value, "IsAdjusting"); }
        }

        /// <summary>
        /// Running, finished or not started; null before the first start.
        /// </summary>
        public CultureAwareString StatusText
        {
            get { return _statusText; }
            private set { SetNotifyValue(ref _statusText, value, "StatusText"); }
        }

        public ICommand StartCommand
        {
            get
            {
                if (_startCommand == null)
                    _startCommand = new RelayCommand(a => start(), b => canStart());
                return _startCommand;
            }
        }
        #endregion

        public override bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            if (Device == null || Device.CommProtDevice == null)
                return false;

            IList<QuaviTra.Measurement.MVClass> supported = Device.Port.GetAutoAdjustment(Device);
            if (supported == null || supported.Count == 0)
                return false;

            string mvClassAttr = stdnavi.GetAttribute("MVClass", string.Empty);
            if (!string.IsNullOrWhiteSpace(mvClassAttr))
            {
                QuaviTra.Measurement.MVClass only = Device.CommProtDevice.ParseMVClass(mvClassAttr);
                if (!supported.Contains(only))
                    return false;
                supported = new List<QuaviTra.Measurement.MVClass> { only };
            }

            MVClasses = supported.Distinct().Select(MVClass.FromCommProtMvClass).ToList();
            SelectedMVClass = MVClasses[0];

            // an adjustment started before the page was opened is shown until it ends
            startBackgroundWorker(new object[] { SelectedMVClass, false });
            return true;
        }

        public override ACustomControlFactory GetNewFactory()
        {
            return new AutoAdjustment();
        }

        protected override void dispose()
        {
            _stopPolling = true;
        }

        #region background worker
        /// <summary>
        /// Argument [class, start]: with start true the adjustment is started first; then the
        /// device is polled until it no longer adjusts. Result: null when the start was refused,
        /// else whether it was started here.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = (object[])e.Argument;
            MVClass mvClass = (MVClass)args[0];
            bool start = (bool)args[1];

            if (start && !Device.Port.StartAutoAdjustment(Device, mvClass))
            {
                e.Result = null;
                return;
            }

            while (!_stopPolling && Device.Port.IsAutoAdjusting(Device, mvClass))
            {
                reportProgress(0, true);
                Thread.Sleep(_pollIntervalMs);
            }
            e.Result = start;
        }

        protected override void _bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!IsAdjusting)
            {
                IsAdjusting = true;
                StatusText = new CultureAwareString("autoadjustment.status.running");
            }
        }

        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool wasAdjusting = IsAdjusting;
            IsAdjusting = false;
            if (e.Error != null)
                StatusText = new CultureAwareString("autoadjustment.status.failed");
            else if (e.Result == null)
                StatusText = new CultureAwareString("autoadjustment.status.notstarted");
            else if (wasAdjusting || (bool)e.Result)
                StatusText = new CultureAwareString("autoadjustment.status.finished");
        }
        #endregion

        private void start()
        {
            StatusText = null;
            startBackgroundWorker(new object[] { SelectedMVClass, true });
        }

        private bool canStart()
        {
            return SelectedMVClass != null && !isBgwRunning();
        }
    }
}
