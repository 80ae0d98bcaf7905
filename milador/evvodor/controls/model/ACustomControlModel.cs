using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Input;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.connection;
using milador.evvodor.culture;
using milador.evvodor.error;
using milador.evvodor.loaddata.customcontrolfactories;
using milador.evvodor.viewTypes;
using milador.framework;
using QuaviTra.Measurement;
using Device = milador.evvodor.connection.model.Device;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// Base of the models of the form elements. A factory creates the model for one element of a
    /// form, sets its grid placement, header and outer border, and pairs it with a control. The
    /// model works on the device selected when it was created; slow device calls run on its
    /// background worker (startBackgroundWorker, _bgw_DoWork).
    /// </summary>
    public abstract class ACustomControlModel : PropertyNotificationValidationObject
    {
        #region fields
        private readonly string _name;
        private readonly Visibility _visibility;
        private readonly Device _device;
        /// <summary>
        /// Keeps the localized strings alive: they update their property only while referenced.
        /// </summary>
        private readonly List<CultureAwareString> _localizedStrings = new List<CultureAwareString>();
        private readonly BackgroundWorker _bgw = new BackgroundWorker();

        private bool _showHeader;
        private string _header;
        private double _headerSize = 14;
        private double _outerBorderThickness;
        private double _outerBorderMargin;
        private double _outerBorderPadding;
        private bool _canExecute = true;
        private bool _showFail;
        private bool _dependencyFinished = true;
        private bool _disposed;

        /// <summary>
        /// The error last reported to the ErrorCollector for this model, or null.
        /// </summary>
        protected Error _error;
        #endregion

        /// <summary>
        /// Raised by the model when its control is ready, e.g. to start models that wait for it
        /// (WaitFor attribute).
        /// </summary>
        public event EventHandler ControlReady;

        /// <summary>
        /// Raised when the action started by ExecuteAction has finished.
        /// </summary>
        public event EventHandler ExecutionFinished;

        #region constructor
        /// <summary>
        /// Takes the device selected now; it stays the model's device when the selection changes.
        /// baseVisibility false collapses the element (see ACustomControlFactory.GetBaseVisibility).
        /// </summary>
        protected ACustomControlModel(string name, bool baseVisibility)
        {
            _name = name;
            _visibility = baseVisibility ? Visibility.Visible : Visibility.Collapsed;
            _device = Engine.Instance.SelectedDevice;
            ReThrowErrors = true;

            _bgw.WorkerReportsProgress = true;
            _bgw.DoWork += bgw_DoWork;
            _bgw.ProgressChanged += bgw_ProgressChanged;
            _bgw.RunWorkerCompleted += bgw_RunWorkerCompleted;
        }
        #endregion

        #region properties
        /// <summary>
        /// Value of the Name attribute of the form element.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        public Visibility Visibility
        {
            get { return _visibility; }
        }

        /// <summary>
        /// The device this model reads and writes; null when no device was selected.
        /// </summary>
        public Device Device
        {
            get { return _device; }
        }

        public int GridRow { get; set; }
        public int GridColumn { get; set; }
        public int RowSpan { get; set; } = 1;
        public int ColSpan { get; set; } = 1;

        public bool ShowHeader
        {
            get { return _showHeader; }
            set { SetNotifyValue(ref _showHeader, value, "ShowHeader"); }
        }

        /// <summary>
        /// Localized header text (Header_strid attribute).
        /// </summary>
        public string Header
        {
            get { return _header; }
            set { SetNotifyValue(ref _header, value, "Header"); }
        }

        /// <summary>
        /// Font size of the header (Header_size attribute).
        /// </summary>
        public double HeaderSize
        {
            get { return _headerSize; }
            set { SetNotifyValue(ref _headerSize, value, "HeaderSize"); }
        }

        /// <summary>
        /// Outer border of the element; all 0 unless the element has ShowOuterBorder="true".
        /// </summary>
        public double OuterBorderThickness
        {
            get { return _outerBorderThickness; }
            set { SetNotifyValue(ref _outerBorderThickness, value, "OuterBorderThickness"); }
        }

        public double OuterBorderMargin
        {
            get { return _outerBorderMargin; }
            set { SetNotifyValue(ref _outerBorderMargin, value, "OuterBorderMargin"); }
        }

        public double OuterBorderPadding
        {
            get { return _outerBorderPadding; }
            set { SetNotifyValue(ref _outerBorderPadding, value, "OuterBorderPadding"); }
        }

        /// <summary>
        /// Name of the element of the same page whose ControlReady this model waits for
        /// (WaitFor attribute); empty when it waits for none.
        /// </summary>
        public string WaitsFor { get; set; }

        /// <summary>
        /// False while the element of WaitsFor has not reported ControlReady yet.
        /// </summary>
        public bool DependencyFinished
        {
            get { return _dependencyFinished; }
            set { SetNotifyValue(ref _dependencyFinished, value, "DependencyFinished"); }
        }

        /// <summary>
        /// Whether the model's action may run now (e.g. the Next button of a wizard).
        /// </summary>
        public bool CanExecute
        {
            get { return _canExecute; }
            set { SetNotifyValue(ref _canExecute, value, "CanExecute"); }
        }

        /// <summary>
        /// Set by a model when an operation failed, to show a failure mark.
        /// </summary>
        public bool ShowFail
        {
            get { return _showFail; }
            set { SetNotifyValue(ref _showFail, value, "ShowFail"); }
        }

        /// <summary>
        /// An exception of the background worker is always shown to the user; when this is true it
        /// is also rethrown on the UI thread afterwards, where the application's handler logs it.
        /// </summary>
        public bool ReThrowErrors { get; set; }
        #endregion

        #region localized strings
        /// <summary>
        /// Writes the text of the resource strid into the property propertyName, now and on every
        /// language change.
        /// </summary>
        public void AddLocalizedString(string strid, string propertyName)
        {
            _localizedStrings.Add(new CultureAwareString(strid, this, propertyName));
        }

        /// <summary>
        /// Also sets the size property named propertyName + "Size", e.g. Header and HeaderSize.
        /// </summary>
        public void AddLocalizedString(string strid, string propertyName, int size)
        {
            AddLocalizedString(strid, propertyName);
            GetType().GetProperty(propertyName + "Size").SetValue(this, (double)size, null);
        }

        /// <summary>
        /// deviceSpecific looks the resource up in the package of the model's device first (the
        /// strid comes from the device's form).
        /// </summary>
        public void AddLocalizedString(string strid, string propertyName, bool deviceSpecific)
        {
            string productId = (deviceSpecific && Device != null) ? Device.ProductId : null;
            _localizedStrings.Add(new CultureAwareString(strid, this, propertyName, productId));
        }
        #endregion

        #region form configuration
        /// <summary>
        /// Reads the element's own attributes and children; stdnavi is the element, rootNavigator
        /// the root element of the form. False rejects the element, and no control is shown.
        /// </summary>
        public virtual bool ParseXmlConfig(XPathNavigator stdnavi, XPathNavigator rootNavigator)
        {
            return true;
        }

        /// <summary>
        /// A new factory of this element type, used to build another control for this model.
        /// </summary>
        public virtual ACustomControlFactory GetNewFactory()
        {
            return null;
        }

        /// <summary>
        /// The global measurand class of the form: the MVClass attribute of its root element, parsed
        /// by the device. False when the attribute is missing or names no class.
        /// </summary>
        public static bool GetGlobalMVClass(XPathNavigator rootNavigator, out MVClass mvClass, QuaviTra.CommProt.Device commProtDevice)
        {
            mvClass = MVClass.NoClass;
            string value = rootNavigator == null ? null : rootNavigator.GetAttribute("MVClass", string.Empty);
            if (string.IsNullOrWhiteSpace(value))
                return false;

            mvClass = commProtDevice != null ? commProtDevice.ParseMVClass(value) : MVClassHelper.ParseSafe(value);
            return mvClass != MVClass.NoClass;
        }
        #endregion

        #region validation
        /// <summary>
        /// Parses a number typed by the user in the selected language (or invariant); null when it
        /// is valid, otherwise the error text.
        /// </summary>
        public static CultureAwareString ValidateValue(string value, out double typedValue)
        {
            if (TryGetValidatedValue(value, out typedValue))
                return null;
            return new CultureAwareString("error.entered.value.invalid");
        }

        /// <summary>
        /// True when value is a finite number in the selected language or invariant culture.
        /// </summary>
        public static bool TryGetValidatedValue(string value, out double typedValue)
        {
            typedValue = 0;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            CultureInfo culture;
            try
            {
                culture = new CultureInfo(CultureLoader.Instance.SelectedLocale);
            }
            catch (Exception)
            {
                culture = CultureInfo.CurrentCulture;
            }

            if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, culture, out typedValue)
                && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out typedValue))
                return false;

            return !double.IsNaN(typedValue) && !double.IsInfinity(typedValue);
        }
        #endregion

        #region background worker
        /// <summary>
        /// Runs _bgw_DoWork with arg on a worker thread. The worker is started on the UI thread, so
        /// _bgw_ProgressChanged and _bgw_RunWorkerCompleted run there. Ignored while it runs.
        /// </summary>
        protected void startBackgroundWorker(object arg = null)
        {
            UiDispatcherHolder.Instance.BlockingUiExecute(() =>
            {
                if (!_disposed && !_bgw.IsBusy)
                {
                    _bgw.RunWorkerAsync(arg);
                    CommandManager.InvalidateRequerySuggested();
                }
                return true;
            });
        }

        protected bool isBgwRunning()
        {
            return _bgw.IsBusy;
        }

        /// <summary>
        /// Called from _bgw_DoWork; userState reaches _bgw_ProgressChanged on the UI thread.
        /// </summary>
        protected void reportProgress(int percentProgress, object userState)
        {
            _bgw.ReportProgress(percentProgress, userState);
        }

        /// <summary>
        /// Work of the background worker (worker thread).
        /// </summary>
        protected virtual void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        protected virtual void _bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Called after the error of the worker, if any, has been handled.
        /// </summary>
        protected virtual void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            _bgw_DoWork(sender, e);
        }

        private void bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!_disposed)
                _bgw_ProgressChanged(sender, e);
        }

        private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_disposed)
                return;
            try
            {
                if (e.Error != null)
                    handleError(e.Error);
                _bgw_RunWorkerCompleted(sender, e);
            }
            finally
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// A lost, replaced or failing device opens the device problem view; any other error is put
        /// into the ErrorCollector, which shows it, and is rethrown if ReThrowErrors is set.
        /// </summary>
        private void handleError(Exception exc)
        {
            if (exc is QuaviTra.CommProt.CommProtExceptionDeviceReplaced
                || exc is QuaviTra.CommProt.CommProtExceptionDeviceDead
                || exc is QuaviTra.CommProt.CommProtExceptionDeviceErrorList)
            {
                EENavBarModel.Instance.ShowDeviceProblemView(exc);
                return;
            }

            if (_error != null)
                ErrorCollector.Instance.Remove(_error);
            _error = new Error(exc) { Focus = this };
            ErrorCollector.Instance.Put(_error);

            if (ReThrowErrors)
                ExceptionDispatchInfo.Capture(exc).Throw();
        }
        #endregion

        #region events
        public void ThrowControlReadyEvent(object sender, EventArgs e)
        {
            EventHandler handler = ControlReady;
            if (handler != null)
                handler(sender, e);
        }

        public void ThrowExecutionFinishedEvent(object sender, EventArgs e)
        {
            EventHandler handler = ExecutionFinished;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Handler for ControlReady of the element named in WaitsFor.
        /// </summary>
        public void DependencyModelIsReady(object sender, EventArgs e)
        {
            DependencyFinished = true;
        }

        /// <summary>
        /// Runs the model's action (e.g. on a wizard page); without one it finishes at once.
        /// </summary>
        public virtual void ExecuteAction()
        {
            ThrowExecutionFinishedEvent(this, EventArgs.Empty);
        }
        #endregion

        #region dispose
        /// <summary>
        /// Called when the page is left: stops reacting to the worker and releases what the model
        /// holds (dispose). Later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                dispose();
            }
            finally
            {
                _bgw.DoWork -= bgw_DoWork;
                _bgw.ProgressChanged -= bgw_ProgressChanged;
                _bgw.RunWorkerCompleted -= bgw_RunWorkerCompleted;
                _bgw.Dispose();
                _localizedStrings.Clear();
                if (_error != null)
                {
                    ErrorCollector.Instance.Remove(_error);
                    _error = null;
                }
                ControlReady = null;
                ExecutionFinished = null;
            }
        }

        /// <summary>
        /// Releases what the model holds: timers, event handlers of the device, ...
        /// </summary>
        protected virtual void dispose()
        {
        }
        #endregion
    }
}
