/*
 * Wraps the protocol engine of one communication port for the configuration UI. It holds the
 * current Protocol, the bound list of Device wrappers found on the port, and one method per device
 * operation that forwards to _protocol.CommProtBase. Most operations put their call in a lambda
 * under __lock_instance and pass it to ExecCommProtMethod, which raises the start, end and failure
 * events and lets throwMethodFailedEvent decide whether an exception reaches the caller or becomes
 * a default result. Scans try each protocol of Engine.Instance.Protocols, add devices not yet
 * listed and select the last one added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.XPath;
using milador.core;
using milador.evvodor.controls.model;
using QuaviTra.CommProt;
using milador.evvodor.loaddata;
using milador.evvodor.connection.model;
using milador.evvodor.core;
using milador.evvodor.wrapper;
using milador.framework;
using QuaviTra.Measurement;
using Device = milador.evvodor.connection.model.Device;
using PhysOutput = milador.evvodor.connection.model.PhysOutput;
using ExternalTransmitter = milador.evvodor.connection.model.ExternalTransmitter;
using Jumper = QuaviTra.CommProt.Jumper;
using MVCode = milador.evvodor.wrapper.MVCode;
using MVClass = milador.evvodor.wrapper.MVClass;
using MeasValue = QuaviTra.Measurement.MeasValue;
using TimeSpanObj = QuaviTra.CommProt.TimeSpanObj;
using PipeDiameterOption = QuaviTra.CommProt.PipeDiameterOption;

namespace milador.evvodor.connection
{
    /// <summary>
    /// Represents a serial port.
    /// </summary>
    /// <remarks>
    /// This class provides an intermediate layer between the serial port interface class and the eeconfig UI. It takes
    ///  care of appropriate handling of errors during and after serial port interactions, see method ExecCommProtMethod().
    /// </remarks>
    public class Port : IDisposable
    {
        /// <summary>
        /// Serializes calls from this port's methods into _protocol.CommProtBase, so a scan, query,
        /// read or write for one device does not interleave with another on the same port. Lambdas
        /// take it after ExecCommProtMethod has raised the start event. Monitor locks are
        /// reentrant, so a method that already holds it can call another that takes it again on the
        /// same thread.
        /// </summary>
        private readonly Object __lock_instance = new Object();

        /// <summary>
        /// Runs the registered finalize delegates and disposes the current CommProtBase through
        /// disconnectProtocol, then drops the protocol reference. Any exception is caught and
        /// discarded, so Dispose does not throw. If disconnectProtocol throws, the assignment to
        /// null is skipped and _protocol stays set.
        /// </summary>
        public void Dispose()
        {
            try
            {
                disconnectProtocol();
                _protocol = null;
            }
            catch { }
        }

        /// <summary>
        /// Registers a delegate for later call-back to inform the CommProt instance of this port about necessary cleanup operations. 
        /// This is intended to be used when a device is removed from the port (merged into complex device) and the CommProt instance cannot decide 
        /// by itself whether a cleanup operation on this finalize is required.
        /// </summary>
        /// <param name="identifier">The identifier for this delegate. Later use from RemoveDelegateByIdent must refer to this.</param>
        /// <param name="deleg">The delegate to be called from FinalizeDelegates.</param>
        public void RegisterDelegateForFinalize(object identifier, FinalizeDelegate deleg, object[] parameters)
        {
            // The identifier is a dictionary key, so duplicates are decided by the key's Equals
            // and GetHashCode. CalibrationInit uses the MultiPtCalData instance it got back as the
            // key. A second registration under an equal key throws a plain Exception and does not
            // replace the first entry.
            lock (__lock_cleanUpDict)
            {
                if (_cleanupDelegates.ContainsKey(identifier)) { throw new Exception(string.Format("identifier {0} already registered.", identifier)); }
                // Stores the delegate and its argument array together, and disconnectProtocol
                // later calls Deleg(Parameters) with exactly these values.
                _cleanupDelegates.Add(identifier, new SimpleMethodCall{Deleg = deleg, Parameters= parameters});
            }
        }
        /// <summary>
        /// Removing an unknown identifier does nothing, so FinalizeCalibration can call this
        /// whether or not its data is still registered.
        /// </summary>
        public void RemoveDelegateByIdent(object identifier)
        {
            lock (__lock_cleanUpDict)
            {
                if (_cleanupDelegates.ContainsKey(identifier)) { _cleanupDelegates.Remove(identifier); }
            }
        }
        /// <summary>
        /// Guards _cleanupDelegates for register and remove. CalibrationInit takes it while already
        /// holding __lock_instance, so that lock is taken first and this one second.
        /// </summary>
        private readonly System.Object __lock_cleanUpDict = new System.Object();
        /// <summary>
        /// Holds the pending finalize actions, keyed by the identifier given to
        /// RegisterDelegateForFinalize. Entries stay until RemoveDelegateByIdent removes them, and
        /// disconnectProtocol calls every entry present when it runs.
        /// </summary>
        private readonly Dictionary<object, SimpleMethodCall> _cleanupDelegates = new Dictionary<object, SimpleMethodCall>();

        /// <summary>
        /// Receives the object array stored at registration; the delegate that CalibrationInit
        /// registers reads its MultiPtCalData from index 0.
        /// </summary>
        public delegate void FinalizeDelegate(object[] parameters);

        /// <summary>
        /// Because this is a struct, the dictionary keeps its own copy of the delegate and array
        /// references, and the ToList in disconnectProtocol copies the pairs before any of them is
        /// invoked.
        /// </summary>
        private struct SimpleMethodCall
        {
            public FinalizeDelegate Deleg;
            public object[] Parameters;
        }


        #region --- port action events -----------------------

        /// <summary>
        /// Event data naming a port action. MethodName is filled by the CallerMemberName default of
        /// the raising helper, so it holds the name of the member that called
        /// throwMethodStartEvent, throwMethodEndEvent or throwMethodFailedEvent.
        /// </summary>
        public class PortActionEventArgs : EventArgs
        {
            public readonly string MethodName;

            public PortActionEventArgs(string methodName) 
            {
                this.MethodName = methodName;
            }
        }

        public delegate void ActionEventHandler(object sender, PortActionEventArgs e);
        /// <summary>
        /// Raised on every entry into ExecCommProtMethod, including nested ones, while
        /// PortActionEnded is raised only when the nesting count returns to zero. Example: Scan
        /// enters (count 1, Started). Switching to a different protocol makes the setter call
        /// ClearDevices, which enters (count 2, Started again) and leaves (count 1, no Ended). When
        /// Scan leaves, the count reaches 0 and a single Ended follows.
        /// </summary>
        public event ActionEventHandler PortActionStarted;
        public event ActionEventHandler PortActionEnded;


        /// <summary>
        /// Adds the caught exception to the event data. It is raised before throwMethodFailedEvent
        /// decides whether the exception is shown, swallowed or rethrown.
        /// </summary>
        public class PortActionFailedEventArgs : PortActionEventArgs
        {
            public readonly Exception InnerException;

            public PortActionFailedEventArgs(string methodName, Exception reason) : base(methodName) 
            {
                InnerException = reason;
            }
        }

        public delegate void ActionFailedEventhandler(object sender, PortActionFailedEventArgs e);
        /// <summary>
        /// Raised for every exception that ExecCommProtMethod catches, whether or not it is later
        /// rethrown to the caller.
        /// </summary>
        public event ActionFailedEventhandler PortActionFailed;

        #endregion

        #region--- members --------------------------
#pragma warning disable 649
        /// <summary>
        /// Devices found on this port. The list is created with AllowNew, AllowRemove and AllowEdit
        /// turned off, so code that adds or removes turns the matching flag on just around the
        /// change and off again right after.
        /// </summary>
        private readonly TorvivanBindingList<Device> _devices;
        public TorvivanBindingList<Device> Devices
        {
            get { return _devices; }
        }
#pragma warning restore 649

        /// <summary>
        /// Port identifier passed to the Scan, BusScan and QueryDevice calls of CommProtBase, and
        /// stored under the LastScannedPort registry key after a Scan finds a device.
        /// </summary>
        private readonly string _id;
        public string Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Port info passed to every scan and device query. It may be null, and then Description is
        /// null as well.
        /// </summary>
        private readonly ComPortInfoBase _comPortInfo;

        public ComPortInfoBase ComPortInfo
        {
            get { return _comPortInfo; }
        }

        public string Description
        {
            get { return _comPortInfo?.Description; }
        }

        /// <summary>
        /// Current protocol. It stays null until Scan, BusScan, ManualAddDevice or the setter
        /// assigns one. Most device methods dereference it without a null check, so a protocol has
        /// to be set before they are called.
        /// </summary>
        private Protocol _protocol;

        public Protocol Protocol
        {
            get { return _protocol; }
            set
            {
                // Only a different instance triggers the teardown. Devices are cleared and the old
                // protocol is disconnected (finalize delegates run, then its CommProtBase is
                // disposed) before the new reference is stored, so disconnectProtocol still works
                // on the old protocol. Assigning the same instance keeps both the device list and
                // the connection.
                if (!ReferenceEquals(_protocol, value))
                {
                    ClearDevices();
                    disconnectProtocol();
                }
                _protocol = value;
            }
        }
#endregion

        #region --- public methods ------------------------------


        /// <summary>
        /// The protocol is left unset here; the device list starts empty and locked against edits.
        /// </summary>
        public Port(string id, ComPortInfoBase cpi)
        {
            _id = id;
            _comPortInfo = cpi;
            _devices = new TorvivanBindingList<Device> { AllowEdit = false, AllowNew = false, AllowRemove = false };
        }

        /// <summary>
        /// Order matters here. The finalize delegates run first, while _protocol and its
        /// CommProtBase are still usable, because FinalizeCalibration sends through them. Only then
        /// is the CommProtBase disposed. The values are copied with ToList first because
        /// FinalizeCalibration calls RemoveDelegateByIdent, which changes the dictionary while the
        /// delegates are being called.
        /// </summary>
        private void disconnectProtocol()
        {
            // call each registered 'finalize' delegate
            _cleanupDelegates.Values.ToList().ForEach(a=>a.Deleg(a.Parameters));

            // If there is no protocol, or it has no CommProtBase, there is nothing to dispose.
            if(_protocol != null && _protocol.CommProtBase != null)
            {
                _protocol.CommProtBase.Dispose();
            }
        }

        /// <summary>
        /// Raises the nesting count before the event. Copying the event into a local means the null
        /// check and the call see the same delegate even if a handler is removed between them.
        /// </summary>
        private void throwMethodStartEvent([CallerMemberName] string memberName = "") {
            _concurrentMethods++;

            var a = PortActionStarted;
            if (a != null) { a(this, new PortActionEventArgs(memberName)); }
        }

        /// <summary>
        /// The count never drops below zero. Ended is raised only when this call brings the count
        /// to zero, so PortActionEnded fires once per outermost action.
        /// </summary>
        private void throwMethodEndEvent([CallerMemberName] string memberName = "") {
            if (_concurrentMethods > 0) { _concurrentMethods--; }

            var a = PortActionEnded;
            if (a != null && _concurrentMethods == 0) { a(this, new PortActionEventArgs(memberName)); }
        }

        /// <summary>
        /// Decides what a failure means for the caller and returns true when ExecCommProtMethod has
        /// to rethrow. The type tests run in this order and the first match wins. A replaced
        /// device, a dead device, a firmware update or a device error list each opens the device
        /// problem view on the UI thread and is rethrown. Any other CommProtException shows its
        /// message in a box and is swallowed. Every other exception type is rethrown without any
        /// UI.
        /// </summary>
        private bool throwMethodFailedEvent(Exception exc, [CallerMemberName] string memberName = "")
        {
            var a = PortActionFailed;
            if (a != null) a(this, new PortActionFailedEventArgs(memberName, exc));

            bool _rethrow = true;            // shall the origin exception been rethrown to the caller ? Default: yes.

            // Here we handle any exception thrown by the eeconfig library.
            if (exc is CommProtExceptionDeviceReplaced)
            {
                // This event will only be thrown after a device has been located with a different productId or serialnumber as expected.
                // The user will be notified by a popup control that belongs to the EENavBarModel; appropriate handling of further events
                // (such as button clicks) WILL NOT BE DONE here but in the panel itself.
                UiDispatcherHolder.Instance.UiExecute(() => EENavBarModel.Instance.ShowDeviceProblemView(exc));
            }
            else if (exc is CommProtExceptionDeviceDead)
            {
                // This event is thrown when the device was identified by the expected productId and serialnumber, but it doesn't respond (anymore). This 
                // can i.e. happen if the device was updated and is really dead, or if there is a temporary error condition that the MD software didn't handle
                // correctly. In the latter case, probably a new scan will help...
                UiDispatcherHolder.Instance.UiExecute(() => EENavBarModel.Instance.ShowDeviceProblemView(exc));
            }
            else if(exc is CommProtExceptionFirmwareUpdate)
            {
                // This event will be thrown when a firmware update has ended or failed. The user will be notified by a popup control that belongs
                // to the EENavBarModel; appropriate handling of further events (such as button clicks) WILL NOT BE DONE here but in the panel itself.
                UiDispatcherHolder.Instance.UiExecute(() => EENavBarModel.Instance.ShowDeviceProblemView(exc));
            }
            else if(exc is CommProtExceptionDeviceErrorList)
            {
                // This event will be thrown when the device has active problems (for example sensor error).
                // The user will be notified by a popup control that belongs to the EENavBarModel; appropriate handling of further events (such as button clicks) WILL NOT BE DONE here but in the panel itself.
                UiDispatcherHolder.Instance.UiExecute(() => EENavBarModel.Instance.ShowDeviceProblemView(exc));
            }
            else if(exc is CommProtException)
            {
                // This event will be thrown when any error event is thrown by the MD process (usually serial comm errors).
                // The user will be notified by a popup control that belongs to this class here.
                CustomMessageBox.ShowError(exc.Message, MessageBoxButton.OK);
                // Swallowing makes the ExecCommProtMethod overload return its default: false or
                // the given defaultValue for bool, null for object, and for the array overloads
                // the slot values as they stood.
                _rethrow = false;
            }

            return _rethrow;
        }

        /// <summary>
        /// Handler attached to ConfigLoaded of the devices added by Scan, BusScan and
        /// ManualAddDevice. For each pending update the device reports, it shows an info box and,
        /// on OK, writes the value through the device's port. The pending flag is cleared only when
        /// the write returns true, so a failed write leaves it pending for the next ConfigLoaded.
        /// </summary>
        private void newDevice_ConfigLoaded(object sender, EventArgs e)
        {
            Device device = sender as Device;
            if(device != null)
            {
                if(device.CommProtDevice.UpdateHeatOutputNeeded.HasValue)
                {
                    var res = CustomMessageBox.ShowInfo("#CAW:heatingmode.heatoutputupdate.text", MessageBoxButton.OK);
                    if(res == MessageBoxResult.OK)
                    {
                        // Writes the pending heat output value into the mode configuration. A
                        // swallowed CommProtException makes SetModeConfiguration return false, so
                        // the flag stays set.
                        if (device.Port.SetModeConfiguration(device, EE31ModeConfig.Index.ModeHeatOutput, device.CommProtDevice.UpdateHeatOutputNeeded.Value))
                        {
                            device.CommProtDevice.UpdateHeatOutputNeeded = null;
                        }
                    }
                }

                // Independent of the heat output check, so one call may ask for both updates, heat
                // output first.
                if (device.CommProtDevice.UpdateProductionStepNeeded.HasValue)
                {
                    var res = CustomMessageBox.ShowInfo("#CAW:device.config.updateneeded", MessageBoxButton.OK);
                    if (res == MessageBoxResult.OK)
                    {
                        if (device.Port.SetProductionStep(device, device.CommProtDevice.UpdateProductionStepNeeded.Value))
                        {
                            device.CommProtDevice.UpdateProductionStepNeeded = null;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Runs func between the start and end events. If func throws, throwMethodFailedEvent
        /// decides what happens. True means the exception is rethrown with a bare throw, which
        /// keeps its original stack trace. False means it is swallowed and the method returns
        /// normally.
        /// </summary>
        protected void ExecCommProtMethod(Action func)
        {
            throwMethodStartEvent();
            try
            {
                func();
            }
            catch (Exception exc)
            {
                if (throwMethodFailedEvent(exc)) { 
                    throwMethodEndEvent(); 
                    throw; 
                }
            }
            finally { throwMethodEndEvent(); }
        }

        /// <summary>
        /// Same wrapping for a bool result; a swallowed failure returns defaultValue.
        /// MayShowUIControl passes true, so a swallowed CommProtException still lets the control be
        /// shown. Most other callers pass false.
        /// </summary>
        protected bool ExecCommProtMethod(Func<bool> func, bool defaultValue = false)
        {
            throwMethodStartEvent();
            try { return func(); }
            catch (Exception exc) { if (throwMethodFailedEvent(exc)) { throwMethodEndEvent(); throw; } }
            finally { throwMethodEndEvent(); }
            return defaultValue;
        }

        /// <summary>
        /// Variant that returns a result. Lambdas typed Func&lt;T&gt; for a reference type T, such
        /// as Func&lt;IList&lt;Probe&gt;&gt;, convert to Func&lt;object&gt; through delegate
        /// covariance, and callers cast the result back. A swallowed failure returns null.
        /// </summary>
        protected object ExecCommProtMethod(Func<object> func)
        {
            throwMethodStartEvent();
            try { return func(); }
            catch (Exception exc) { if (throwMethodFailedEvent(exc)){ throwMethodEndEvent(); throw; } }
            finally { throwMethodEndEvent(); }
            return null;
        }

        // for this function with one parameter, the first method parameter is the return value.
        protected object ExecCommProtMethod(Func<Object[],object> func, Object[] param)
        {
            throwMethodStartEvent();
            try { return func(param); }
            catch (Exception exc) { if (throwMethodFailedEvent(exc)) { throwMethodEndEvent(); throw; } }
            finally { throwMethodEndEvent(); }
            return null;
        }

        // for this function with one parameter, the first method parameter is the return value.
        protected bool ExecCommProtMethod(Func<Object[], bool> func, Object[] param, bool defaultValue = false)
        {
            throwMethodStartEvent();
            try
            {
                return func(param);
            }
            catch (Exception exc)
            {
                if (throwMethodFailedEvent(exc))
                {
                    throwMethodEndEvent();
                    throw;
                }
            }
            finally
            {
                throwMethodEndEvent();
            }
            return defaultValue;
        }

        /// <summary>
        /// Nesting depth of ExecCommProtMethod on this port; throwMethodStartEvent raises it and
        /// throwMethodEndEvent lowers it.
        /// </summary>
        private int _concurrentMethods;

        /// <summary>
        /// Null when no protocol is set; otherwise the id of the current protocol.
        /// </summary>
        public int? ProtocolId
        {
            get { if (_protocol != null) return _protocol.ProtocolId; else return null; }
        }


        /// <summary>
        /// Calls CommProtBase directly, outside ExecCommProtMethod and without __lock_instance. No
        /// port events are raised, and every exception reaches the caller unchanged. A protocol has
        /// to be set.
        /// </summary>
        public bool ChangeCommParameter(Device device, int busAddress, ComPortSettingsWithValidItems commPortSettings)
        {
            return _protocol.CommProtBase.ChangeCommParameters(device.CommProtDevice, busAddress, commPortSettings);
        }

        /// <summary>
        /// Whether the customer interface field fieldId ("busaddress", "baudrate", "databits",
        /// "parity", "stopbits") may change, with its choices (busaddress: [min, max]). Reads only
        /// the device description; false when no protocol is connected.
        /// </summary>
        public bool MayChangeCommParameters(Device device, string fieldId, out IList<object> validItems)
        {
            // Assigned up front because an out parameter must be set on every path, including the
            // short-circuit when _protocol is null.
            validItems = null;
            return _protocol != null && _protocol.CommProtBase.MayChangeCommParameters(device.CommProtDevice, fieldId, out validItems);
        }

        /// <summary>
        /// Scan with the protocols' own settings, offering only newer firmware (AppModel's autoconnect).
        /// </summary>
        public void Scan() { Scan(null, true); }

        /// <summary>
        /// Finds devices on this port by trying each protocol of Engine.Instance.Protocols in
        /// order. The first pass scans with cpsl, or with each protocol's own settings when cpsl is
        /// null. The first protocol that yields a device not yet listed stays set, and the method
        /// returns. The second pass, with cpslFallback, runs only when no protocol added a device.
        /// Since the Protocol setter is used, a scan that finds nothing leaves the last protocol in
        /// the list set.
        /// </summary>
        public void Scan(IList<ComPortSettings> cpsl, bool offerOnlyNewerFirmwareUpdates, IList<ComPortSettings> cpslFallback = null)
        {
            Action func = () =>
                {
                    // Makes the problem-view reset below happen once per Scan call, on the first
                    // new device, across both passes.
                    bool receive = false;

                    foreach (Protocol protocol_iter in Engine.Instance.Protocols)
                    {
                        // Goes through the setter, so a protocol different from the current one
                        // clears the device list and disconnects the previous protocol before the
                        // scan.
                        this.Protocol = protocol_iter;
                        if (this._protocol != null)
                        {
                            IList<QuaviTra.CommProt.Device> devs;
                            FirmwareUpdateProcessInfo pi;

                            lock (__lock_instance)
                            {
                                IList<ComPortSettings> oldList;
                                ACommProtBase commProtBase = (ACommProtBase)this._protocol.CommProtBase;

                                // The protocol's scan settings are replaced by cpsl only for this
                                // scan call. The catch and the finally both put the saved list
                                // back, so afterwards ComPortSettingsForScan is the list it was
                                // before.
                                oldList = commProtBase.ComPortSettingsForScan;
                                if (cpsl != null)
                                {
                                    commProtBase.ComPortSettingsForScan = cpsl;
                                }

                                try
                                {
                                    // This option stays set on the protocol after the scan; it is
                                    // not restored along with the settings list.
                                    commProtBase.OfferOnlyNewerFirmwareUpdates = offerOnlyNewerFirmwareUpdates;
                                    devs = commProtBase.Scan(this.Id, out pi, 0, _comPortInfo);
                                }
                                catch
                                {
                                    commProtBase.ComPortSettingsForScan = oldList;
                                    throw;
                                }
                                finally
                                {
                                    commProtBase.ComPortSettingsForScan = oldList;
                                }
                                // if an update has ended or failed the scan process may not continue
                                if (pi != null)
                                {
                                    // Thrown while still inside the lock and before devs is
                                    // examined, so no devices from this scan result are added.
                                    // throwMethodFailedEvent opens the problem view, and the
                                    // exception reaches the caller of Scan.
                                    throw new CommProtExceptionFirmwareUpdate(commProtBase, pi);
                                }
                            }

                            // A null or empty result moves on to the next protocol.
                            if (devs != null && devs.Count > 0)
                            {
                                Device bean = null;
                                foreach (QuaviTra.CommProt.Device device in devs)
                                {
                                    // A device counts as already listed when both ProductId and
                                    // SerialNumber match. Only new devices get a wrapper, and bean
                                    // ends up as the last new one. Example: with the same protocol
                                    // instance set, the setter kept D, and the scan returns D and
                                    // E; D is skipped, and E is added and selected. If every
                                    // returned device is already listed, bean stays null and the
                                    // loop tries the next protocol.
                                    if (!_devices.Any(d => d.ProductId == device.ProductId && d.SerialNumber == device.SerialNumber))
                                    {
                                        // remember connected port is a POWERFULL peace of ship!
                                        _devices.AllowNew = true;
                                        bean = new Device(device, this);
                                        if (bean != null)
                                        {
                                            if(!receive)
                                            {
                                                // Clears the problem view's source exception on the
                                                // UI thread, where DeviceProblemControlViewModel
                                                // lives. This happens once, when the first new
                                                // device is seen.
                                                UiDispatcherHolder.Instance.UiExecute(() => DeviceProblemControlViewModel.Instance.SourceException = null);
    
                                                receive = true;
                                            }

                                            // Connects this device's ConfigLoaded to the
                                            // pending-update prompts in newDevice_ConfigLoaded
                                            // before the device is listed.
                                            bean.ConfigLoaded += this.newDevice_ConfigLoaded;
                                            _devices.Add(bean);
                                        }
                                        _devices.AllowNew = false;
                                    }

                                }

                                // if we haven't found a selected device item yet, take the bean
                                if (bean != null)
                                {
                                    lock (__lock_instance)
                                    {
                                        ACommProtBase commProtBase = (ACommProtBase)this._protocol.CommProtBase;

                                        // Works on the protocol's own list, which was restored
                                        // above, so the settings the new device answered with are
                                        // put at the front of that list for later scans of this
                                        // protocol. Contains prevents them from being inserted
                                        // twice.
                                        if (!commProtBase.ComPortSettingsForScan.Contains(bean.CommProtDevice.ComPortSettingsActive))
                                        {
                                            commProtBase.ComPortSettingsForScan.Insert(0,
                                                bean.CommProtDevice.ComPortSettingsActive);
                                        }
                                    }

                                    // Records this port as the last one where Scan found a device;
                                    // BusScan and ManualAddDevice do not write this key.
                                    RegistryAccessor.Instance.SetKey("LastScannedPort", this.Id);

                                    // Selection is handed to a BackgroundWorker whose DoWork posts
                                    // it to the UI dispatcher, so Engine.Instance.SelectedDevice
                                    // may change after Scan has returned.
                                    BackgroundWorker bgwSelectDevice = new BackgroundWorker();
                                    bgwSelectDevice.DoWork += bgwSelectDevice_DoWork;
                                    bgwSelectDevice.RunWorkerAsync(bean);
                                    // Returning ends the lambda, which skips the remaining
                                    // protocols and the fallback pass and keeps this protocol set.
                                    return;
                                }
                            }
                        }
                    }
                    // Second pass, reached only when the first one added no device. It uses the
                    // same steps with cpslFallback as the scan settings. The active settings of a
                    // found device are not inserted into the protocol's list, and break leaves the
                    // loop instead of return.
                    if (cpslFallback != null)
                    {
                        foreach (Protocol protocol_iter in Engine.Instance.Protocols)
                        {
                            this.Protocol = protocol_iter;
                            if (this.Protocol != null)
                            {
                                IList<QuaviTra.CommProt.Device> devs;
                                FirmwareUpdateProcessInfo pi;

                                lock (__lock_instance)
                                {
                                    ACommProtBase commProtBase = (ACommProtBase)this._protocol.CommProtBase;

                                    IList<ComPortSettings> oldList;
                                    oldList = commProtBase.ComPortSettingsForScan;

                                    if (cpslFallback != null)
                                    {
                                        // The fallback list replaces the protocol's settings only
                                        // for this call and is put back by the catch or the
                                        // finally below.
                                        commProtBase.ComPortSettingsForScan = cpslFallback;
                                    }

                                    try
                                    {
                                        commProtBase.OfferOnlyNewerFirmwareUpdates = offerOnlyNewerFirmwareUpdates;
                                        devs = commProtBase.Scan(this.Id, out pi, 0, _comPortInfo);
                                    }
                                    catch
                                    {
                                        commProtBase.ComPortSettingsForScan = oldList;
                                        throw;
                                    }
                                    finally
                                    {
                                        commProtBase.ComPortSettingsForScan = oldList;
                                    }
                                    // if an update has ended or failed the scan process may not continue
                                    if (pi != null)
                                    {
                                        // As in the first pass, an update process reported by the
                                        // scan aborts the whole Scan before any device is added.
                                        throw new CommProtExceptionFirmwareUpdate(commProtBase, pi);
                                    }
                                }

                                if (devs != null && devs.Count > 0)
                                {
                                    Device bean = null;
                                    foreach (QuaviTra.CommProt.Device device in devs)
                                    {
                                        // Same ProductId and SerialNumber duplicate test as in the
                                        // first pass.
                                        if (!_devices.Any(d => d.ProductId == device.ProductId && d.SerialNumber == device.SerialNumber))
                                        {
                                            // remember connected port is a POWERFULL peace of ship!
                                            _devices.AllowNew = true;
                                            bean = new Device(device, this);
                                            if (bean != null)
                                            {
                                                if(!receive)
                                                {
                                                    UiDispatcherHolder.Instance.UiExecute(() => DeviceProblemControlViewModel.Instance.SourceException = null);
    
                                                    receive = true;
                                                }

                                                bean.ConfigLoaded += this.newDevice_ConfigLoaded;
                                                _devices.Add(bean);
                                            }
                                            _devices.AllowNew = false;
                                        }

                                    }

                                    // if we haven't found a selected device item yet, take the bean
                                    if (bean != null)
                                    {
                                        // As in the first pass, the port is remembered and the
                                        // last new device is selected in the background; break
                                        // keeps this protocol set.
                                        RegistryAccessor.Instance.SetKey("LastScannedPort", this.Id);
                                        BackgroundWorker bgwSelectDevice = new BackgroundWorker();
                                        bgwSelectDevice.DoWork += bgwSelectDevice_DoWork;
                                        bgwSelectDevice.RunWorkerAsync(bean);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                };

            // The whole search runs as one wrapped action. A swallowed CommProtException ends it
            // without an error for the caller, while exceptions that throwMethodFailedEvent
            // rethrows reach the caller after the UI has been told.
            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Works like the first pass of Scan, but calls the protocol's BusScan for bus addresses
        /// from to to. It does not insert the found device's settings into the scan list, does not
        /// write LastScannedPort and has no fallback pass. The first protocol that adds a device
        /// stays set through break.
        /// </summary>
        public void BusScan(int from, int to, IList<ComPortSettings> cpsl, bool offerOnlyNewerFirmwareUpdates)
        {
            Action func = () =>
            {
                bool receive = false;

                foreach (Protocol protocol_iter in Engine.Instance.Protocols)
                {
                    this.Protocol = protocol_iter;
                    if (this._protocol != null)
                    {
                        IList<QuaviTra.CommProt.Device> devs;
                        FirmwareUpdateProcessInfo pi;

                        lock (__lock_instance)
                        {
                            ACommProtBase commProtBase = (ACommProtBase)this._protocol.CommProtBase;

                            IList<ComPortSettings> oldList;
                            oldList = commProtBase.ComPortSettingsForScan;

                            if (cpsl != null)
                            {
                                commProtBase.ComPortSettingsForScan = cpsl;
                            }
                            try
                            {
                                commProtBase.OfferOnlyNewerFirmwareUpdates = offerOnlyNewerFirmwareUpdates;
                                devs = commProtBase.BusScan(this.Id, from, to, out pi, 0, _comPortInfo);
                            }
                            catch
                            {
                                commProtBase.ComPortSettingsForScan = oldList;
                                throw;
                            }

                            // Restores the settings on the normal path; the catch above restores
                            // them when BusScan throws.
                            commProtBase.ComPortSettingsForScan = oldList;
                            // if an update has ended or failed the scan process may not continue
                            if (pi != null)
                            {
                                // Aborts the bus scan as in Scan, before any device from this
                                // result is added.
                                throw new CommProtExceptionFirmwareUpdate(commProtBase, pi);
                            }
                        }

                        if (devs != null && devs.Count > 0)
                        {
                            Device bean = null;
                            foreach (QuaviTra.CommProt.Device device in devs)
                            {
                                // Same ProductId and SerialNumber duplicate test as the scans
                                // above.
                                if (!_devices.Any(d => d.ProductId == device.ProductId && d.SerialNumber == device.SerialNumber))
                                {
                                    // remember connected port is a POWERFULL peace of ship!
                                    _devices.AllowNew = true;
                                    bean = new Device(device, this);
                                    if (bean != null)
                                    {
                                        if(!receive)
                                        {
                                            UiDispatcherHolder.Instance.UiExecute(() => DeviceProblemControlViewModel.Instance.SourceException = null);

                                            receive = true;
                                        }

                                        bean.ConfigLoaded += this.newDevice_ConfigLoaded;
                                        _devices.Add(bean);
                                    }
                                    _devices.AllowNew = false;
                                }

                            }

                            // if we haven't found a selected device item yet, take the bean
                            if (bean != null)
                            {
                                BackgroundWorker bgwSelectDevice = new BackgroundWorker();
                                bgwSelectDevice.DoWork += bgwSelectDevice_DoWork;
                                bgwSelectDevice.RunWorkerAsync(bean);
                                break;
                            }
                        }
                    }
                }
            };

            ExecCommProtMethod(func);
        }

        // framework call on ports and devices changes -> search for correct port -> search within range
        public void ManualAddDevice(Protocol protocol, int busAddress, string productId, string variationId, ComPortSettings cps, bool offerOnlyNewerFirmwareUpdates)
        {
            if (protocol == null)
            {
                return;
            }

            Action func = () =>
                {
                    QuaviTra.CommProt.Device newDevice;
                    bool check = false;

                    // For a different protocol instance, the devices are cleared and the setter
                    // disconnects the old protocol before the query uses the new one.
                    if (!ReferenceEquals(this._protocol, protocol))
                    {
                        ClearDevices();
                        this.Protocol = protocol;
                    }

                    // Sets the firmware option and runs the query under one lock, so the option is
                    // in place when QueryDevice runs.
                    lock (__lock_instance)
                    {
                        ((ACommProtBase) this._protocol.CommProtBase).OfferOnlyNewerFirmwareUpdates =
                            offerOnlyNewerFirmwareUpdates;
                        newDevice = _protocol.CommProtBase.QueryDevice(Id, busAddress, productId, variationId, cps, _comPortInfo);
                    }

                    if (newDevice != null)
                    {
                        // if device already found automatically, we delete it here an re-add it later - for an up-to-date device
                        Device oldDevice =
                            _devices.FirstOrDefault(
                                de => de.SerialNumber == newDevice.SerialNumber);
                        // Matched by SerialNumber alone, unlike the ProductId and SerialNumber
                        // test of the scans. The first match is removed so that the newly queried
                        // wrapper takes its place.
                        if (oldDevice != null)
                        {
                            // remember connected port is a POWERFULL peace of ship!
                            _devices.AllowRemove = true;
                            _devices.Remove(oldDevice);
                            _devices.AllowRemove = false;
                        }

                        // remember connected port is a POWERFULL peace of ship!
                        _devices.AllowNew = true;
                        Device dev = new Device(newDevice, this);
                        if (dev != null)
                        {
                            // check is local to this lambda, so the problem view is reset on every
                            // successful manual add.
                            if(!check)
                            {
                                UiDispatcherHolder.Instance.UiExecute(() => DeviceProblemControlViewModel.Instance.SourceException = null);

                                check = true;
                            }

                            dev.ConfigLoaded += this.newDevice_ConfigLoaded;
                            _devices.Add(dev);
                        }
                        _devices.AllowNew = false;

                        if (dev != null)
                        {
                            // Selects the new device in the background, the same way the scans do.
                            BackgroundWorker bgwSelectDevice = new BackgroundWorker();
                            bgwSelectDevice.DoWork += this.bgwSelectDevice_DoWork;
                            bgwSelectDevice.RunWorkerAsync(dev);
                        }
                    }
                };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Runs on a worker thread and only forwards the selection to the UI dispatcher, where
        /// Engine.Instance.SelectedDevice is set.
        /// </summary>
        private void bgwSelectDevice_DoWork(object sender, DoWorkEventArgs e)
        {
            Device newDevice = (Device) e.Argument;

            UiDispatcherHolder.Instance.UiExecute(() => { Engine.Instance.SelectedDevice = newDevice;});
        }


        /// <summary>
        /// Removes every listed device through ExecCommProtMethod, so it raises the port events and
        /// nests inside a caller's action such as Scan. ToList iterates a copy, so Remove can
        /// change _devices during the loop.
        /// </summary>
        public void ClearDevices()
        {
            Action func = () =>
            {
                // remember connected port is a POWERFULL peace of ship!
                _devices.AllowRemove = true;
                _devices.ToList().ForEach(dev => { _devices.Remove(dev); });
                _devices.AllowRemove = false;
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Recreates a device from a stored topology entry by querying its bus address, product,
        /// variation and port settings on the current protocol. Returns true and lists the wrapper
        /// when the device is found. Returns false when QueryDevice gives null or a
        /// CommProtException was swallowed. Unlike the scans, it neither connects ConfigLoaded nor
        /// selects the device, and it needs a protocol to be set.
        /// </summary>
        public bool Load(milador.evvodor.loaddata.topology.Device device)
        {
            Func<bool> func = () =>
            {
                QuaviTra.CommProt.Device bean;
                lock (__lock_instance)
                {
                    bean = _protocol.CommProtBase.QueryDevice(Id, device.BusAddr, device.ProductId, device.ProductVariationId, device.ComPortSettings, _comPortInfo);
                }

                if (bean != null)
                {
                    Device _device = new Device(bean, this);

                    _devices.Add(_device);
                    return true;
                }
                return false;
            };

            return ExecCommProtMethod(func, false);
        }

        /// <summary>
        /// Passes the device configuration navigator and the overrides navigator to CommProtBase
        /// for the wrapped device.
        /// </summary>
        public void AttachConfig(Device device, XPathNavigator naviDeviceCfg, XPathNavigator naviOverrides)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.AttachConfig(device.CommProtDevice, naviDeviceCfg, naviOverrides);
                }
            };

            ExecCommProtMethod(func);
        }

        public bool MayShowUIControl(string tagName, IDictionary<string, string> attribs)
        {
            // Uses the device selected in the engine rather than one from this port's list.
            // Returns false when nothing is selected or the selection has no protocol device.
            Device dev = Engine.Instance.SelectedDevice;
            if(dev == null || dev.CommProtDevice == null) { return false; }

            return MayShowUIControl(dev.CommProtDevice, tagName, attribs);
        }

        public bool MayShowUIControl(QuaviTra.CommProt.Device device, string tagName, IDictionary<string, string> attribs)
        {
            // Without a protocol or a CommProtBase the answer is false and nothing is sent. A
            // swallowed failure answers true through the default passed below.
            Func<bool> func = () => _protocol != null && _protocol.CommProtBase != null ? _protocol.CommProtBase.MayShowUIControl(device, tagName, attribs) : false;

            return ExecCommProtMethod(func, true);
        }
        
        /// <summary>
        /// Returns errors and events of device.
        /// </summary>
        /// <param name="device">The device to query.</param>
        /// <returns>A list of errors an event that are currently active.</returns>
        public IList<DeviceErrorItem> GetDeviceErrorList(Device device)
        {
            Func<IList<DeviceErrorItem>> func = () =>
            {
                lock (__lock_instance)
                {
                    return _protocol.CommProtBase.GetDeviceErrorList(device.CommProtDevice);
                }
            };
            
            // Null when the wrapper swallowed a CommProtException, so callers can see null as well
            // as an empty list.
            return (IList<DeviceErrorItem>)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Acknowledges a device error.
        /// </summary>
        /// <param name="device">The device for the error.</param>
        /// <param name="errorItem">the error to acknowledge.</param>
        public void AcknowledgeDeviceError(Device device, DeviceErrorItem errorItem)
        {
            // Passes the error item back to CommProtBase for the wrapped device, with no liveness
            // check before it.
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.AcknowledgeDeviceError(device.CommProtDevice, errorItem);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Writes of this kind first call VerifyDeviceAliveAndSameId and then write, both under
        /// __lock_instance, so no other call through this port runs between the check and the
        /// write. The bool comes from CommProtBase, or is false when a failure was swallowed.
        /// </summary>
        public bool SetPhysicalOutput(Device device, QuaviTra.CommProt.PhysOutput physOutput)
        {
            Func<bool> func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    bool returnvalue = _protocol.CommProtBase.SetPhysicalOutput(device.CommProtDevice, physOutput);
                    return returnvalue;
                }
            };

            return ExecCommProtMethod(func, false);
        }

        /// <summary>
        /// Checks the device, then writes the display settings; a swallowed failure leaves the
        /// device unchanged as far as this port knows.
        /// </summary>
        public void SetDisplaySettings(Device device, DisplaySettings settings)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetDisplaySettings(device.CommProtDevice, settings);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then writes the new name as given; GetDeviceName reads it back.
        /// </summary>
        public void SetDeviceName(Device device, string name)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetDeviceName(device.CommProtDevice, name);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Converts each wrapper MVClass key to its CommProt MVClass and sends the whole list in
        /// one call, so an empty measIntv sends an empty list.
        /// </summary>
        public bool SetMeasurementInterval(Device device, IList<MeasurementPair> measIntv)
        {
            Func<bool> func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    IList<KeyValuePair<QuaviTra.Measurement.MVClass, double>> list = new List<KeyValuePair<QuaviTra.Measurement.MVClass, double>>();

                    foreach (MeasurementPair pair in measIntv)
                    {
                        list.Add(new KeyValuePair<QuaviTra.Measurement.MVClass, double>(pair.Key.CommProtMVClass, pair.Value));
                    }
                    bool returnvalue = _protocol.CommProtBase.SetMeasurementIntervals(device.CommProtDevice, list);
                    return returnvalue;
                }
            };

            return ExecCommProtMethod(func, false);
        }

        /// <summary>
        /// Checks the device, then writes the one transmitter passed in.
        /// </summary>
        public void SetExternalTransmitter(Device device, QuaviTra.CommProt.ExternalTransmitter transmitter)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetExternalTransmitter(device.CommProtDevice, transmitter);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then writes the given jumper; GetJumperList reads the current set.
        /// </summary>
        public void SetResponseTimeJumper(Device device, Jumper jumper)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetResponseTimeJumper(device.CommProtDevice, jumper);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then writes the area as given; GetCrossSection maps an area of 0 to
        /// null when reading.
        /// </summary>
        public void SetCrossSection(Device device, double newArea)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetCrossSection(device.CommProtDevice, newArea);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then writes the cable length for the given probe.
        /// </summary>
        public void SetSensorCableLength(Device device, int probeId, double cableLength)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetSensorCableLength(device.CommProtDevice, probeId, cableLength);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then passes resetGroup and resetElement through unchanged.
        /// </summary>
        public void FactoryReset(Device device, ushort resetGroup, ushort resetElement)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.FactoryReset(device.CommProtDevice, resetGroup, resetElement);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then asks CommProtBase to reboot it; the wrapper stays in the device
        /// list.
        /// </summary>
        public void Reboot(Device device)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.Reboot(device.CommProtDevice);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then resets the customer calibration for the CommProt class behind
        /// mvClass.
        /// </summary>
        public void ResetCalibration(Device device, MVClass mvClass)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.ResetCustomerCalibration(device.CommProtDevice, mvClass.CommProtMVClass);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Starts a multi-point calibration and registers a finalize delegate keyed by the returned
        /// MultiPtCalData. A protocol switch or Dispose then finalizes it through
        /// disconnectProtocol if FinalizeCalibration has not run first. Registering an equal data
        /// object twice throws a plain Exception, which is not a CommProtException and so reaches
        /// the caller. A swallowed failure returns null.
        /// </summary>
        public MultiPtCalData CalibrationInit(Device device, MVClass mvClass, MultiPtCalData.CalibrationTypeEnum calibrationtype, int numberOfPoints, bool doNotSendCondition)
        {
            Func<MultiPtCalData> func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    MultiPtCalData returnvalue = _protocol.CommProtBase.MultiPointCalibrationInit(device.CommProtDevice, mvClass.CommProtMVClass,
                        calibrationtype, numberOfPoints, doNotSendCondition);
                    // register this method for a later call from this ports' finalize methods
                    RegisterDelegateForFinalize(returnvalue, (o) => FinalizeCalibration((MultiPtCalData) o[0]), new object[]{returnvalue});

                    return returnvalue;
                }
            };

            return (MultiPtCalData)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Sends one reference point of the calibration held in device.CalibrationInitializeData.
        /// Without that data, a plain Exception is thrown and reaches the caller. A null mvCode
        /// sends nothing and returns normally. The reference value goes out as a MeasValue with
        /// origin REFERENCE, and the MeasValue argument after it is passed as null.
        /// </summary>
        public void CalibrationSetPoint(Device device, int probeId, MVCode mvCode, int currentPoint, double referenceValue, CalibrationPointType ptType)
        {
            Action func = () =>
            {
                if (device.CalibrationInitializeData == null) { throw new Exception("Device calibration not initialized."); }
                lock (__lock_instance)
                {
                    if (mvCode != null)
                    {
                        QuaviTra.Measurement.MeasValue emv = null;
                        _protocol.CommProtBase.MultiPointCalibrationSetPoint((device.CalibrationInitializeData), currentPoint, new QuaviTra.Measurement.MeasValue(mvCode.CommProtMvCode, MVOrigin.REFERENCE, referenceValue, false), emv, ptType);
                    }
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Ends the calibration on the current protocol, if there is one, then removes its finalize
        /// entry. When disconnectProtocol calls this through the delegate, the old protocol is
        /// still set, so the finalize goes to the protocol that was active when the calibration was
        /// registered.
        /// </summary>
        public void FinalizeCalibration(MultiPtCalData calibrData)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    if (_protocol != null) { _protocol.CommProtBase.MultiPointCalibrationFinalize(calibrData); }
                    // unregister method belonging to this calibration data for finalization type 'Calibration' from this port's delegate list.
                    RemoveDelegateByIdent(calibrData);
                }
            };

            ExecCommProtMethod(func);
        }


        /// <summary>
        /// Reads a measured value for one probe and code, passing allowAgeMSec to GetMeasValue
        /// unchanged. A null mvCode or a swallowed failure returns null.
        /// </summary>
        public MeasValue ReadMeasureValue(Device device, MVCode mvCode, int probeId, uint allowAgeMSec)
        {
            Func<MeasValue> func = () =>
                {
                    lock (__lock_instance)
                    {
                        if (mvCode != null)
                        {
                            return _protocol.CommProtBase.GetMeasValue(device.CommProtDevice, MVType.Measured,
                                probeId, mvCode.CommProtMvCode, MVOrigin.MEASVALUE, allowAgeMSec);
                        }

                        return null;
                    }
                };

            return (MeasValue) ExecCommProtMethod(func);
        }

        /// <summary>
        /// The date comes back through slot 0 of the array. Without a device, a protocol or a
        /// CommProtBase, the result is false and the date is null.
        /// </summary>
        public bool IsCustomerCalibrated(Device device, MVClass mvClass, out DateTime? calibrationDate)
        {
            Func<Object[], bool> func = (argsArray) => 
            {
                lock (__lock_instance)
                {
                    if (device != null && _protocol != null && _protocol.CommProtBase != null)
                    {
                        DateTime? ret;
                        bool returnvalue = _protocol.CommProtBase.IsCustomerCalibrated(device.CommProtDevice, mvClass.CommProtMVClass, out ret, true);
                        argsArray[0] = ret;
                        return returnvalue;

                    }
                    return false;
                }
            };

            calibrationDate = null;
            Object[] objs = new Object[] { calibrationDate };
            var retVal = ExecCommProtMethod(func, objs, false);

            calibrationDate = (DateTime?)objs[0];
            return retVal;
        }

        public IList<Probe> GetMeasureCapabilites(Device device, MVOrigin origin)
        {
            Func<IList<Probe>> func = () =>
            {
                lock (__lock_instance)
                {
                    return _protocol.CommProtBase.GetMeasCapabilities(device.CommProtDevice, origin);
                }
            };

            return (IList<Probe>) ExecCommProtMethod(func);
        }

        /// <summary>
        /// min and max come back through slots 0 and 1. A null mvCode skips the query and returns
        /// false with both set to NaN, because the lambda still writes its NaN starting values. A
        /// swallowed failure leaves the initial 0 and 0.
        /// </summary>
        public bool GetMeasureValueRange(Device device, int probeId, MVCode mvCode, out double min, out double max)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    double value1 = Double.NaN, value2 = Double.NaN;
                    bool retVal = false;

                    if (mvCode != null)
                    {
                        retVal = _protocol.CommProtBase.GetMeasValueRange(device.CommProtDevice, probeId,
                            mvCode.CommProtMvCode, RangeType.ANY, out value1, out value2);
                    }
                    argsArray[0] = value1;
                    argsArray[1] = value2;
                    return retVal;
                }
            };

            min = 0;
            max = 0;
            Object[] objs = new Object[] { min, max };
            var retVal = ExecCommProtMethod(func, objs, false);
            
            min = (double)objs[0];
            max = (double)objs[1];

            return retVal;
        }


        /// <summary>
        /// Checks the device, then builds a model ExternalTransmitter for each CommProt transmitter
        /// in the order CommProtBase returns them. A swallowed failure returns null.
        /// </summary>
        public IList<ExternalTransmitter> GetExternalTransmitters(Device device)
        {
            Func<IList<ExternalTransmitter>> func = () =>
                {
                    var exttrans = new List<ExternalTransmitter>();

                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    IList<QuaviTra.CommProt.ExternalTransmitter> etl;
                    lock (__lock_instance)
                    {
                        etl = _protocol.CommProtBase.GetExternalTransmitterList(device.CommProtDevice);
                    }

                    foreach (var et in etl)
                    {
                        ExternalTransmitter edt = new ExternalTransmitter(device, et);
                        exttrans.Add(edt);
                    }

                    return exttrans;
                };

            return (IList<ExternalTransmitter>) ExecCommProtMethod(func);
        }


        /// <summary>
        /// Forwards the cache invalidation for this device's physical outputs to CommProtBase.
        /// </summary>
        public void InvalidatePhysOutputCaches(Device device)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.InvalidatePhysOutputCaches(device.CommProtDevice);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Maps each CommProt output to its model type by runtime type: analog, relay and pulse
        /// outputs are wrapped. Any other type throws NotSupportedException, which is not a
        /// CommProtException and so is rethrown to the caller. includeAll is fixed to true for the
        /// query.
        /// </summary>
        public TorvivanBindingList<PhysOutput> GetPhysicalOutputs(Device device)
        {
            Func<TorvivanBindingList<PhysOutput>> func = () =>
                {
                    TorvivanBindingList<PhysOutput> outputs = new TorvivanBindingList<PhysOutput>();

                    IList<QuaviTra.CommProt.PhysOutput> pol;
                    lock (__lock_instance)
                    {
                        bool includeAll = true;
                        pol = _protocol.CommProtBase.GetPhysicalOutputs(device.CommProtDevice, includeAll);
                    }

                    foreach (var po in pol)
                    {
                        PhysOutput physOut = null;
                        if (po is QuaviTra.CommProt.AnalogOutput)
                        {
                            physOut = new milador.evvodor.connection.model.AnalogOutput(device, (QuaviTra.CommProt.AnalogOutput)po, null);
                        }
                        else if (po is QuaviTra.CommProt.RelaisOutput)
                        {
                            physOut = new milador.evvodor.connection.model.RelaisOutput(device, (QuaviTra.CommProt.RelaisOutput)po);
                        }
                        else if (po is QuaviTra.CommProt.PulseOutput)
                        {
                            physOut = new milador.evvodor.connection.model.PulseOutput(device, (QuaviTra.CommProt.PulseOutput)po);
                        }
                        else
                        {
                            throw new NotSupportedException("Unknown Physical Output type " + po.GetType().Name);
                        }

                        if (physOut != null) { outputs.Add(physOut); }
                    }

                    return outputs;
                };

            return (TorvivanBindingList<PhysOutput>)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Wraps each response-time jumper in a model JumperState bound to the device, keeping the
        /// order CommProtBase returns.
        /// </summary>
        public IList<milador.evvodor.connection.model.JumperState> GetJumperList(Device device)
        {
            Func<IList<milador.evvodor.connection.model.JumperState>> func = () =>
                {
                    var dis = new List<milador.evvodor.connection.model.JumperState>();

                    IList<QuaviTra.CommProt.Jumper> dil;
                    lock (__lock_instance)
                    {
                        dil = _protocol.CommProtBase.GetResponseTimeJumper(device.CommProtDevice);
                    }
                    foreach (var d in dil)
                    {
                        var di = new milador.evvodor.connection.model.JumperState(device, d);
                        dis.Add(di);
                    }

                    return dis;
                };

            return (IList<milador.evvodor.connection.model.JumperState>)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Reads the display settings under the lock; null after a swallowed failure.
        /// </summary>
        public DisplaySettings GetDisplaySettings(Device device)
        {
            Func<DisplaySettings> func = () =>
            {
                lock (__lock_instance)
                {
                    DisplaySettings returnvalue = _protocol.CommProtBase.GetDisplaySettings(device.CommProtDevice);
                    return returnvalue;
                }
            };

            return (DisplaySettings)ExecCommProtMethod(func);
        }

        /// <summary>
        /// A null name from CommProtBase becomes an empty string. A swallowed failure still returns
        /// null, because that is the wrapper's default.
        /// </summary>
        public string GetDeviceName(Device device)
        {
            Func<string> func = () =>
            {
                string name = String.Empty;
                lock (__lock_instance)
                {
                    name = _protocol.CommProtBase.GetDeviceName(device.CommProtDevice);
                }

                if (name == null) { return String.Empty; }
                else { return name; }
            };

            return (string)ExecCommProtMethod(func);
        }
        /// <summary>
        /// Returns a list of measured values that are supporting the autoadjustment feature.
        /// </summary>
        /// <param name="device">The device to query.</param>
        /// <returns>A list of measured values that are supporting the autoadjustment feature.</returns>
        public IList<QuaviTra.Measurement.MVClass> GetAutoAdjustment(Device device)
        {
            Func<IList<QuaviTra.Measurement.MVClass>> func = () =>
            {
                IList<QuaviTra.Measurement.MVClass> list = new List<QuaviTra.Measurement.MVClass>();
                lock (__lock_instance)
                {
                    list = _protocol.CommProtBase.GetAutoAdjustmentSupportedMVClasses(device.CommProtDevice);
                }
                return list;
            };

            return (IList<QuaviTra.Measurement.MVClass>)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Gets a flags whether the measured value that has been specified is being auto-adjusted.
        /// </summary>
        /// <param name="device">The device to query.</param>
        /// <param name="mvClass">The measured value.</param>
        /// <returns>A flag whether the measured value that has been specified is being auto-adjusted.</returns>
        public bool IsAutoAdjusting(Device device, MVClass mvClass)
        {
            Func<bool> func = () =>
            {
                lock (__lock_instance)
                {
                    return _protocol.CommProtBase.IsAutoAdjusting(device.CommProtDevice, mvClass.CommProtMVClass);
                }
            };

            return ExecCommProtMethod(func, false);
        }

        /// <summary>
        /// Starts the auto-adjustment for a measured value at a device.
        /// </summary>
        /// <param name="device">The device to query.</param>
        /// <param name="mvClass">The measured value.</param>
        /// <returns>A flag whether the operation was successfull.</returns>
        public bool StartAutoAdjustment(Device device, MVClass mvClass)
        {
            Func<bool> func = () =>
            {
                lock (__lock_instance)
                {
                    return _protocol.CommProtBase.StartAutoAdjustment(device.CommProtDevice, mvClass.CommProtMVClass);
                }
            };

            return ExecCommProtMethod(func, false);
        }

        /// <summary>
        /// Returns null when MayShowUIControl denies the getmeasurementinterval control for the
        /// device. Otherwise each interval is wrapped with its range. A failing range lookup is
        /// caught for that entry alone and leaves its range at the null given to the constructor,
        /// so the other entries are kept. The MayShowUIControl call runs its own ExecCommProtMethod
        /// nested in this one.
        /// </summary>
        public IList<MeasurementPair> GetMeasurementInterval(Device device)
        {
            Func<IList<MeasurementPair>> func = () =>
            {
                lock (__lock_instance)
                {
                    if (device.Port.MayShowUIControl(device.CommProtDevice, "getmeasurementinterval", null))
                    {
                        IList<KeyValuePair<QuaviTra.Measurement.MVClass, double>> data = _protocol.CommProtBase.GetMeasurementIntervals(device.CommProtDevice);
                        IList<MeasurementPair> measIntv = new List<MeasurementPair>();

                        foreach (KeyValuePair<QuaviTra.Measurement.MVClass, double> pair in data)
                        {
                            MeasurementPair measurementPair = new MeasurementPair(MVClass.FromCommProtMvClass(pair.Key), pair.Value, null);
                            measIntv.Add(measurementPair);
                            try
                            {
                                MinMax<double> intervalRange = _protocol.CommProtBase.GetMeasurementIntervalRange(device.CommProtDevice, pair.Key);
                                measurementPair.Range = intervalRange;
                            }
                            catch { }
                        }
                        return measIntv;
                    }
                }

                return null;
            };

            return (IList<MeasurementPair>)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Reads the allowed interval range for one class; null after a swallowed failure.
        /// </summary>
        public MinMax<double> GetMeasurementIntervalRange(Device device, MVClass mvClass)
        {
            Func<MinMax<double>> func = () =>
            {
                lock (__lock_instance)
                {
                    MinMax<double> intervalRange = _protocol.CommProtBase.GetMeasurementIntervalRange(device.CommProtDevice, mvClass.CommProtMVClass);
                    return intervalRange;
                }
            };

            return (MinMax<double>)ExecCommProtMethod(func);
        }

        /// <summary>
        /// An area of exactly 0 is returned as null, so no CrossSection object exists for it; any
        /// other value is wrapped with the device.
        /// </summary>
        public CrossSection GetCrossSection(Device device)
        {
            Func<CrossSection> func = () =>
            {
                double area;
                lock (__lock_instance)
                {
                    area = _protocol.CommProtBase.GetCrossSection(device.CommProtDevice);
                }

                if (area != 0)
                {
                    return new CrossSection(device, area);
                }

                return null;
            };

            return (CrossSection)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Reads the air pressure under the lock and returns it unchanged.
        /// </summary>
        public MeasValue GetAirPressure(Device device)
        {
            Func<MeasValue> func = () =>
            {
                MeasValue retVal;
                lock (__lock_instance)
                {
                    retVal = _protocol.CommProtBase.GetAirPressure(device.CommProtDevice);
                }
                return retVal;
            };

            return (MeasValue)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Unlike the checked setters above, this writes without calling VerifyDeviceAliveAndSameId
        /// first.
        /// </summary>
        public void SetAirPressure(Device device, MeasValue value)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetAirPressure(device.CommProtDevice, value);
                    return;
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The result travels as a boxed byte in slot 0. The lambda stores a byte, so the (byte)
        /// unboxing below matches. A swallowed failure leaves the initial 0.
        /// </summary>
        public bool GetAutoAdjustmentBehavior(Device device, out byte behavior)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    byte behav;
                    bool ret = _protocol.CommProtBase.GetAutoAdjustmentBehavior(device.CommProtDevice, out behav);
                    argsArray[0] = behav;

                    return ret;
                }
            };

            behavior = 0;
            Object[] objs = new Object[] { behavior };
            var retVal = ExecCommProtMethod(func, objs, false);
            
            behavior = (byte)objs[0];
            return retVal;
        }

        /// <summary>
        /// Writes the behavior byte unchanged and without a liveness check.
        /// </summary>
        public void SetAutoAdjustmentBehavior(Device device, byte behavior)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetAutoAdjustmentBehavior(device.CommProtDevice, behavior);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Reads the cycle time; null after a swallowed failure.
        /// </summary>
        public TimeSpanObj GetAutoAdjustmentCycleTime(Device device)
        {
            Func<TimeSpanObj> func = () =>
            {
                lock (__lock_instance)
                {
                    TimeSpanObj retVal = _protocol.CommProtBase.GetAutoAdjustmentCycleTime(device.CommProtDevice);
                    return retVal;
                }
            };

            return (TimeSpanObj)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Writes the cycle time object as given, without a liveness check.
        /// </summary>
        public void SetAutoAdjustmentCycleTime(Device device, TimeSpanObj value)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetAutoAdjustmentCycleTime(device.CommProtDevice, value);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Reads the freeze time; null after a swallowed failure.
        /// </summary>
        public TimeSpanObj GetOutputFreezeTime(Device device)
        {
            Func<TimeSpanObj> func = () =>
            {
                lock (__lock_instance)
                {
                    TimeSpanObj retVal = _protocol.CommProtBase.GetOutputFreezeTime(device.CommProtDevice);
                    return retVal;
                }
            };

            return (TimeSpanObj)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Writes the freeze time object as given, without a liveness check.
        /// </summary>
        public void SetOutputFreezeTime(Device device, TimeSpanObj value)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetOutputFreezeTime(device.CommProtDevice, value);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Uses the same out-parameter pattern with two doubles in slots 0 and 1; both stay 0 when
        /// a failure is swallowed before the lambda writes them.
        /// </summary>
        public bool GetHumiditySensorProperties(Device device, out double capacity76, out double coefficient)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    double cap;
                    double coef;
                    bool ret = _protocol.CommProtBase.GetHumiditySensorProperties(device.CommProtDevice, out cap, out coef);
                    argsArray[0] = cap;
                    argsArray[1] = coef;
                    return ret;
                }
            };

            capacity76 = 0;
            coefficient = 0;

            Object[] objs = new Object[] { capacity76, coefficient };
            var retVal = ExecCommProtMethod(func, objs, false);

            capacity76 = (double)objs[0];
            coefficient = (double)objs[1];

            return retVal;
        }

        /// <summary>
        /// Writes both values in one call, without a liveness check.
        /// </summary>
        public void SetHumiditySensorProperties(Device device, double capacity76, double coefficient)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetHumiditySensorProperties(device.CommProtDevice, capacity76, coefficient);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Offset and gain come back through slots 0 and 1 and stay 0 after a swallowed failure.
        /// </summary>
        public bool GetHumiditySensorOffsetGain(Device device, out double offset, out double gain)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    double off;
                    double gai;
                    bool ret = _protocol.CommProtBase.GetHumiditySensorOffsetGain(device.CommProtDevice, out off, out gai);
                    argsArray[0] = off;
                    argsArray[1] = gai;
                    return ret;
                }
            };

            offset = 0;
            gain = 0;

            Object[] objs = new Object[] { offset, gain };
            var retVal = ExecCommProtMethod(func, objs, false);

            offset = (double)objs[0];
            gain = (double)objs[1];

            return retVal;
        }

        /// <summary>
        /// Writes offset and gain in one call, without a liveness check.
        /// </summary>
        public void SetHumiditySensorOffsetGain(Device device, double offset, double gain)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetHumiditySensorOffsetGain(device.CommProtDevice, offset, gain);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// index is passed through unchanged; the two doubles come back through slots 0 and 1.
        /// </summary>
        public bool GetTemperatureSensorProperties(Device device, byte index, out double r0, out double coefficient)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    double re0;
                    double ki;
                    bool ret = _protocol.CommProtBase.GetTemperatureSensorProperties(device.CommProtDevice, index, out re0, out ki);
                    argsArray[0] = re0;
                    argsArray[1] = ki;
                    return ret;
                }
            };

            r0 = 0;
            coefficient = 0;

            Object[] objs = new Object[] { r0, coefficient };
            var retVal = ExecCommProtMethod(func, objs, false);

            r0 = (double)objs[0];
            coefficient = (double)objs[1];

            return retVal;
        }

        /// <summary>
        /// Writes both values for the given index in one call, without a liveness check.
        /// </summary>
        public void SetTemperatureSensorProperties(Device device, byte index, double r0, double coefficient)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetTemperatureSensorProperties(device.CommProtDevice, index, r0, coefficient);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// A single double comes back through slot 0 and stays 0 after a swallowed failure.
        /// </summary>
        public bool GetTemperatureSensorResistanceOffset(Device device, out double offset)
        {
            Func<Object[], bool> func = (argsArray) => 
            {
                lock (__lock_instance)
                {
                    double off;
                    bool ret = _protocol.CommProtBase.GetTemperatureSensorResistanceOffset(device.CommProtDevice, out off);
                    argsArray[0] = off;
                    return ret;
                }
            };

            offset = 0;

            Object[] objs = new Object[] { offset };
            var retVal = ExecCommProtMethod(func, objs, false);

            offset = (double)objs[0];

            return retVal;
        }

        public void SetTemperatureSensorResistanceOffset(Device device, double offset)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetTemperatureSensorResistanceOffset(device.CommProtDevice, offset);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The time value and the flag come back through slots 0 and 1. Slot 1 starts as a boxed
        /// false and the lambda also writes a bool, so the (bool) cast holds either way.
        /// </summary>
        public bool GetAutoRecoveryDuration(Device device, DurationType type, out TimeSpanObj value, out bool enabled)
        {
            Func<Object[], bool> func = (argsArray) => 
            {
                lock (__lock_instance)
                {
                    TimeSpanObj val;
                    bool enb;

                    bool ret = _protocol.CommProtBase.GetAutoRecoveryDuration(device.CommProtDevice, type, out val,
                        out enb);

                    argsArray[0] = val;
                    argsArray[1] = enb;
                    return ret;
                }
            };

            value = null;
            enabled = false;

            Object[] objs = new Object[] { value, enabled };
            var retVal = ExecCommProtMethod(func, objs, false);

            value = (TimeSpanObj)objs[0];
            enabled = (bool)objs[1];

            return retVal;
        }

        /// <summary>
        /// Writes duration and enabled flag together for the given type, without a liveness check.
        /// </summary>
        public void SetAutoRecoveryDuration(Device device, DurationType type, TimeSpanObj value, bool enabled)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetAutoRecoveryDuration(device.CommProtDevice, type, value, enabled);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Value and flag come back through slots 0 and 1; the value stays null after a swallowed
        /// failure.
        /// </summary>
        public bool GetAutoRecoveryHumidityTriggerValue(Device device, out MeasValue value, out bool enabled)
        {
            Func<Object[], bool> func = (argsArray) => 
            {
                lock (__lock_instance)
                {
                    MeasValue val;
                    bool enb;

                    bool ret = _protocol.CommProtBase.GetAutoRecoveryHumidityTriggerValue(device.CommProtDevice, out val,
                        out enb);

                    argsArray[0] = val;
                    argsArray[1] = enb;
                    return ret;
                }
            };

            value = null;
            enabled = false;

            Object[] objs = new Object[] { value, enabled };
            var retVal = ExecCommProtMethod(func, objs, false);

            value = (MeasValue)objs[0];
            enabled = (bool)objs[1];

            return retVal;
        }

        /// <summary>
        /// Writes the trigger value and flag together, without a liveness check.
        /// </summary>
        public void SetAutoRecoveryHumidityTriggerValue(Device device, MeasValue value, bool enabled)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetAutoRecoveryHumidityTriggerValue(device.CommProtDevice, value, enabled);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Parameters A and B come back through slots 0 and 1 and stay 0 after a swallowed failure.
        /// </summary>
        public bool GetWaterContentParametersAB(Device device, out double paramA, out double paramB)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    double param_a;
                    double param_b;

                    bool ret = _protocol.CommProtBase.GetWaterContentParametersAB(device.CommProtDevice, out param_a,
                        out param_b);

                    argsArray[0] = param_a;
                    argsArray[1] = param_b;

                    return ret;
                }
            };

            paramA = 0;
            paramB = 0;

            Object[] objs = new Object[] { paramA, paramB };
            var retVal = ExecCommProtMethod(func, objs, false);

            paramA = (double)objs[0];
            paramB = (double)objs[1];
            return retVal;
        }

        public void SetWaterContentParametersAB(Device device, double paramA, double paramB)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetWaterContentParametersAB(device.CommProtDevice, paramA, paramB);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Four doubles come back through slots 0 to 3, in C1 to C4 order.
        /// </summary>
        public bool GetWaterContentParametersC1ToC4(Device device, out double paramC1, out double paramC2,
            out double paramC3, out double paramC4)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        double param_c1;
                        double param_c2;
                        double param_c3;
                        double param_c4;

                        bool ret = _protocol.CommProtBase.GetWaterContentParametersC1ToC4(device.CommProtDevice,
                            out param_c1, out param_c2, out param_c3, out param_c4);

                        argsArray[0] = param_c1;
                        argsArray[1] = param_c2;
                        argsArray[2] = param_c3;
                        argsArray[3] = param_c4;

                        return ret;
                    }
                };

            paramC1 = 0;
            paramC2 = 0;
            paramC3 = 0;
            paramC4 = 0;

            Object[] objs = new Object[] { paramC1, paramC2, paramC3, paramC4 };
            var retVal = ExecCommProtMethod(func, objs, false);

            paramC1 = (double)objs[0];
            paramC2 = (double)objs[1];
            paramC3 = (double)objs[2];
            paramC4 = (double)objs[3];

            return retVal;
        }

        /// <summary>
        /// Writes all four parameters in one call, without a liveness check.
        /// </summary>
        public void SetWaterContentParametersC1ToC4(Device device, double paramC1, double paramC2, double paramC3,
            double paramC4)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetWaterContentParametersC1ToC4(device.CommProtDevice, paramC1, paramC2,
                        paramC3, paramC4);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Reports true whenever the read does not throw; name can still be null if CommProtBase
        /// returns null. A swallowed failure returns false with the initial empty string.
        /// </summary>
        public bool GetOilName(Device device, out string name)
        {
            Func<Object[], bool> func = (argsArray) => 
            {
                lock (__lock_instance)
                {
                    argsArray[0] = _protocol.CommProtBase.GetOilName(device.CommProtDevice);
                    return true;
                }
            };

            name = String.Empty;
            Object[] objs = new Object[] { name };
            var retVal = ExecCommProtMethod(func, objs, false);

            name = (string)objs[0];
            return retVal;
        }

        public void SetOilName(Device device, string name)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetOilName(device.CommProtDevice, name);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Five doubles and a MeasValue come back through six slots. The temperature slot starts
        /// null and the double slots start at 0.
        /// </summary>
        public bool GetSorptionIsotherm(Device device, out double a0, out double a1, out double a2, out double a3, out double a4, out MeasValue temp)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    double aa0, aa1, aa2, aa3, aa4;
                    MeasValue temperature;

                    bool ret = _protocol.CommProtBase.GetSorptionIsotherm(device.CommProtDevice, out aa0, out aa1, out aa2,
                        out aa3, out aa4, out temperature);

                    argsArray[0] = aa0;
                    argsArray[1] = aa1;
                    argsArray[2] = aa2;
                    argsArray[3] = aa3;
                    argsArray[4] = aa4;
                    argsArray[5] = temperature;

                    return ret;
                }
            };

            a0 = 0;
            a1 = 0;
            a2 = 0;
            a3 = 0;
            a4 = 0;
            temp = null;
            Object[] objs = new Object[] { a0, a1, a2, a3, a4, temp };
            var retVal = ExecCommProtMethod(func, objs, false);

            a0 = (double)objs[0];
            a1 = (double)objs[1];
            a2 = (double)objs[2];
            a3 = (double)objs[3];
            a4 = (double)objs[4];
            temp = (MeasValue)objs[5];
            return retVal;
        }

        /// <summary>
        /// Writes the five coefficients and the temperature in one call, without a liveness check.
        /// </summary>
        public void SetSorptionIsotherm(Device device, double a0, double a1, double a2, double a3, double a4, MeasValue temp)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetSorptionIsotherm(device.CommProtDevice, a0, a1, a2, a3, a4, temp);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// A length of exactly 0.0 is returned as null; any other length is wrapped with the device
        /// and probe.
        /// </summary>
        public SensorCable GetSensorCable(Device device, int probeId)
        {
            Func<SensorCable> func = () =>
            {
                double length;
                lock (__lock_instance)
                {
                    length = _protocol.CommProtBase.GetSensorCableLength(device.CommProtDevice, probeId);
                }
                if (length != 0.0)
                {
                    return new SensorCable(device, probeId, length);
                }
                return null;
            };

            return (SensorCable)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Reads the setting for one probe and code; null after a swallowed failure.
        /// </summary>
        public MinFlux GetMinFlux(Device device, int probeId, QuaviTra.Measurement.MVCode mVCode)
        {
            Func<MinFlux> func = () =>
            {
                MinFlux minFlux;
                lock (__lock_instance)
                {
                    minFlux = _protocol.CommProtBase.GetMinFlux(device.CommProtDevice, probeId, mVCode);
                }
                return minFlux;
         };

            return (MinFlux)ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then writes the setting for the given probe and code.
        /// </summary>
        public void SetMinFlux(Device device, int probeId, MinFlux minFlow, QuaviTra.Measurement.MVCode mVCode)
        {

            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetMinFlux(device.CommProtDevice, probeId, minFlow, mVCode);
                };
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Four values come back through slots 0 to 3. mcActiveType starts at the enum's default,
        /// so its unboxing cast works even when a failure is swallowed.
        /// </summary>
        public bool GetMediaCorrections(Device device, int probeId, out MediaCorrection[] mcs, out MediaCorrectionType mcActiveType, out bool maySwitch, out EFParameterSet efParams)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        MediaCorrection[] mediaCorrs;
                        MediaCorrectionType mediaCorrType;
                        EFParameterSet efParameters;
                        bool mayswi;

                        bool ret = _protocol.CommProtBase.GetMediaCorrection(device.CommProtDevice, probeId, out mediaCorrs, out mediaCorrType, out mayswi, out efParameters);

                        argsArray[0] = mediaCorrs;
                        argsArray[1] = mediaCorrType;
                        argsArray[2] = mayswi;
                        argsArray[3] = efParameters;

                        return ret;
                    }
                };

            mcs = null;
            mcActiveType = default(MediaCorrectionType);
            maySwitch = false;
            efParams = null;
            Object[] objs = new Object[] { mcs, mcActiveType, maySwitch, efParams };
            var retVal = ExecCommProtMethod(func, objs, false);
            
            mcs = (MediaCorrection[])objs[0];
            mcActiveType = (MediaCorrectionType)objs[1];
            maySwitch = (bool)objs[2];
            efParams = (EFParameterSet)objs[3];

            return retVal;
        }

        /// <summary>
        /// Checks the device, then writes the corrections. efParams defaults to null and is passed
        /// through as given.
        /// </summary>
        public void SetMediaCorrections(Device device, int probeId, MediaCorrection[] mcs, MediaCorrectionType mcActiveType, EFParameterSet efParams = null)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetMediaCorrection(device.CommProtDevice, probeId, mcs, mcActiveType, efParams);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// All four slots start null, which the MeasValue casts accept, so every out value is null
        /// after a swallowed failure. The two skip flags are passed to CommProtBase unchanged.
        /// </summary>
        public bool GetEnvSettings(Device device, int probeId, out MeasValue mvNormTemp, out MeasValue mvNormPres, out MeasValue mvProcPres, out MeasValue mvPipeDia, bool skipProcPres, bool skipPipeDia)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    MeasValue mstemp;
                    MeasValue mspres;
                    MeasValue msp_pres;
                    MeasValue msp_dia;

                    bool ret = _protocol.CommProtBase.GetEnvSettings(device.CommProtDevice, probeId, out mstemp, out mspres,
                        out msp_pres, out msp_dia, skipProcPres, skipPipeDia);

                    argsArray[0] = mstemp;
                    argsArray[1] = mspres;
                    argsArray[2] = msp_pres;
                    argsArray[3] = msp_dia;

                    return ret;
                }
            };

            Object[] objs = new Object[4];
            var _ret = ExecCommProtMethod(func, objs, false); 
            
            mvNormTemp = (MeasValue)objs[0];
            mvNormPres = (MeasValue)objs[1];
            mvProcPres = (MeasValue)objs[2];
            mvPipeDia = (MeasValue)objs[3];

            return _ret;
        }

        /// <summary>
        /// Checks the device, then writes all four environment values for the probe in one call.
        /// </summary>
        public void SetEnvSettings(Device device, int probeId, MeasValue mvNormTemp, MeasValue mvNormPres, MeasValue mvProcPres, MeasValue mvPipeDia)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetEnvSettings(device.CommProtDevice, probeId, mvNormTemp, mvNormPres, mvProcPres, mvPipeDia);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Slots start null; the possible diameters and the factory diameter come back in slots 0
        /// and 1.
        /// </summary>
        public bool GetPossiblePipeDiameters(Device device, int probeId, out IList<PipeDiameterOption> possiblePipeDias, out MeasValue mvFactoryPipeDia)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        IList<PipeDiameterOption> posPipeDias;
                        MeasValue mspFactoryPipeDia;

                        bool ret = _protocol.CommProtBase.GetPossiblePipeDiameters(device.CommProtDevice, probeId,
                            out posPipeDias, out mspFactoryPipeDia);

                        argsArray[0] = posPipeDias;
                        argsArray[1] = mspFactoryPipeDia;
                        return ret;
                    }
                };

            Object[] objs = new Object[2];
            var retVal = ExecCommProtMethod(func, objs, false);

            possiblePipeDias = (IList<PipeDiameterOption>)objs[0];
            mvFactoryPipeDia = (MeasValue)objs[1];

            return retVal;
        }

        /// <summary>
        /// The list comes back through slot 0 and is null after a swallowed failure.
        /// </summary>
        public bool GetMinMaxValues(Device device, int probeId, out IList<MeasValueMinMax> minMax)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        IList<MeasValueMinMax> mmf;
                        bool ret = _protocol.CommProtBase.GetMinMaxValues(device.CommProtDevice, probeId, out mmf);
                        argsArray[0] = mmf;
                        return ret;
                    }
                };

            Object[] objs = new Object[1];
            var retVal = ExecCommProtMethod(func, objs, false);

            minMax = (IList<QuaviTra.CommProt.MeasValueMinMax>)objs[0];

            return retVal;
        }

        /// <summary>
        /// Checks the device, then writes the list for the probe as given.
        /// </summary>
        public void SetMinMaxValues(Device device, int probeId, IList<MeasValueMinMax> minMax)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetMinMaxValues(device.CommProtDevice, probeId, minMax);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The counter value comes back through slot 0 and is null after a swallowed failure.
        /// </summary>
        public bool GetConsumptionCounter(Device device, int probeId, out MeasValue consCnt)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        MeasValue cc;

                        bool ret = _protocol.CommProtBase.GetConsumptionCounter(device.CommProtDevice, probeId, out cc);
                        argsArray[0] = cc;
                        return ret;
                    }
                };

            Object[] objs = new Object[1];
            var retVal = ExecCommProtMethod(func, objs, false);

            consCnt = (MeasValue)objs[0];

            return retVal;
        }

        /// <summary>
        /// Checks the device, then calls SetConsumptionCounter with no value beyond the probe id.
        /// </summary>
        public void SetConsumptionCounter(Device device, int probeId)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetConsumptionCounter(device.CommProtDevice, probeId);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The byte comes back boxed in slot 0 and is 0 after a swallowed failure.
        /// </summary>
        public bool GetAveragingValues(Device device, int probeId, out byte avgValues)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        byte avgv;

                        bool ret = _protocol.CommProtBase.GetAveragingValues(device.CommProtDevice, probeId, out avgv);
                        argsArray[0] = avgv;
                        return ret;
                    }
                };

            avgValues = 0;
            Object[] objs = new Object[] { avgValues };
            var retVal = ExecCommProtMethod(func, objs, false);

            avgValues = (byte)objs[0];

            return retVal;
        }

        /// <summary>
        /// Checks the device, then writes the averaging count for the probe.
        /// </summary>
        public void SetAveragingValues(Device device, int probeId, byte avgValues)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetAveragingValues(device.CommProtDevice, probeId, avgValues);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// Checks the device, then passes the probe and reset options through unchanged.
        /// </summary>
        public void FactoryResetWithOptions(Device device, int probeId, FactoryResetOption options)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.FactoryResetWithOptions(device.CommProtDevice, probeId, options);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The settings come back through slot 0 and are null after a swallowed failure.
        /// </summary>
        public bool GetLogSettings(Device device, out LogSettings logSettings)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        LogSettings logs;

                        bool ret = _protocol.CommProtBase.GetLogSettings(device.CommProtDevice, out logs);
                        argsArray[0] = logs;
                        return ret;
                    }
                };

            Object[] objs = new Object[1];
            var retVal = ExecCommProtMethod(func, objs, false);

            logSettings = (LogSettings)objs[0];

            return retVal;
        }

        /// <summary>
        /// Checks the device, then writes the log settings as given.
        /// </summary>
        public void SetLogSettings(Device device, LogSettings logSettings)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.SetLogSettings(device.CommProtDevice, logSettings);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The statistic comes back through slot 0 and is null after a swallowed failure.
        /// </summary>
        public bool GetLogStatistic(Device device, out LogStatistic logStatistic)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        LogStatistic logstats;

                        bool ret = _protocol.CommProtBase.GetLogStatistic(device.CommProtDevice, out logstats);
                        argsArray[0] = logstats;
                        return ret;
                    }
                };

            Object[] objs = new Object[1];
            var retVal = ExecCommProtMethod(func, objs, false);

            logStatistic = (LogStatistic)objs[0];

            return retVal;
        }

        /// <summary>
        /// The time bounds, stepWidth, code list and raiseBaudrate are passed through. The entries
        /// come back through slot 0 and are null after a swallowed failure.
        /// </summary>
        public bool GetLogData(Device device, DateTime fromUtc, DateTime toUtc, int stepWidth, IList<QuaviTra.Measurement.MVCode> mvCodes, out IList<LogEntry> logEntries, bool raiseBaudrate = false)
        {
            Func<Object[], bool> func = (argsArray) =>
            {
                lock (__lock_instance)
                {
                    IList<LogEntry> loge;

                    bool ret = _protocol.CommProtBase.GetLogData(device.CommProtDevice, fromUtc, toUtc, stepWidth,
                        mvCodes, out loge, raiseBaudrate);

                    argsArray[0] = loge;
                    return ret;
                }
            };

            Object[] objs = new Object[1];
            var retVal = ExecCommProtMethod(func, objs, false);

            logEntries = (IList<LogEntry>)objs[0];
            
            return retVal;
        }

        /// <summary>
        /// Checks the device, then clears its stored log data.
        /// </summary>
        public void ClearLogData(Device device)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.VerifyDeviceAliveAndSameId(device.CommProtDevice);
                    _protocol.CommProtBase.ClearLogData(device.CommProtDevice);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The configuration of the requested kind comes back through slot 0 and is null after a
        /// swallowed failure.
        /// </summary>
        public bool GetEthernetSettings(Device device, EthernetConfigurationKind kind, out EthernetConfiguration ec)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        EthernetConfiguration ecc;
                        bool ret = _protocol.CommProtBase.GetEthernetSettings(device.CommProtDevice, kind, out ecc);
                        argsArray[0] = ecc;
                        return ret;
                    }
                };

            ec = null;
            Object[] objs = new Object[] { ec };
            var retVal = ExecCommProtMethod(func, objs, false);
            
            ec = (EthernetConfiguration)objs[0];

            return retVal;
        }

        /// <summary>
        /// Writes the configuration as given, without a liveness check.
        /// </summary>
        public void SetEthernetSettings(Device device, EthernetConfiguration ec)
        {
            Action func = () =>
            {
                lock (__lock_instance)
                {
                    _protocol.CommProtBase.SetEthernetSettings(device.CommProtDevice, ec);
                }
            };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The mode byte comes back boxed in slot 0 and matches the (byte) cast; it is 0 after a
        /// swallowed failure.
        /// </summary>
        public bool GetModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, out byte modeValue)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        byte mv = 0;
                        bool ret = _protocol.CommProtBase.GetModeConfiguration(device.CommProtDevice, modeIdx, out mv);

                        argsArray[0] = mv;

                        return ret;
                    }
                };

            modeValue = 0;
            Object[] objs = new Object[] { modeValue };
            var retVal = ExecCommProtMethod(func, objs, false);
           
            modeValue = (byte)objs[0];
            return retVal;
        }

        /// <summary>
        /// newDevice_ConfigLoaded uses this for pending heat output updates. Returns the
        /// CommProtBase result, or false when a failure is swallowed, and writes without a liveness
        /// check.
        /// </summary>
        public bool SetModeConfiguration(Device device, EE31ModeConfig.Index modeIdx, byte modeValue)
        {
            Func<bool> func = () =>
            {
                lock (__lock_instance)
                {
                    bool ret = _protocol.CommProtBase.SetModeConfiguration(device.CommProtDevice, modeIdx, modeValue);
                    return ret;
                }
            };

            return ExecCommProtMethod(func, false);
        }

        /// <summary>
        /// The parameter addressing values and the raw byte payload are passed through unchanged,
        /// without a liveness check.
        /// </summary>
        public void SetProcessParameter(Device device, UInt16 paramClass, UInt16 paramCat, byte paramNr, uint paramId, byte[] paramData)
        {
            Action func = () =>
                {
                    lock (__lock_instance)
                    {
                        _protocol.CommProtBase.SetProcessParameter(device.CommProtDevice, paramClass, paramCat, paramNr, paramId, paramData);
                    }
                };

            ExecCommProtMethod(func);
        }

        /// <summary>
        /// The raw bytes come back through slot 0 and are null after a swallowed failure.
        /// </summary>
        public bool GetProcessParameter(Device device, UInt16 paramClass, UInt16 paramCat, byte paramNr, uint paramId, out byte[] paramData)
        {
            Func<Object[], bool> func = (argsArray) =>
                {
                    lock (__lock_instance)
                    {
                        byte[] param;
                        bool ret = _protocol.CommProtBase.GetProcessParameter(device.CommProtDevice, paramClass,
                            paramCat, paramNr, paramId, out param);

                        argsArray[0] = param;
                        return ret;
                    }
                };

            Object[] objs = new Object[1];
            var retVal = ExecCommProtMethod(func, objs, false);

            paramData = (byte[])objs[0];

            return retVal;
        }

        /// <summary>
        /// newDevice_ConfigLoaded uses this for a pending production step. Returns the CommProtBase
        /// result, or false when a failure is swallowed.
        /// </summary>
        public bool SetProductionStep(Device device, byte prodStep)
        {
            Func<bool> func = () =>
                {
                    lock (__lock_instance)
                    {
                        bool ret = _protocol.CommProtBase.SetProductionStep(device.CommProtDevice, prodStep);
                        return ret;
                }
                };

            return ExecCommProtMethod(func, false);
        }

        /// <summary>
        /// Forwards the invalidation of measurement availability for this device to CommProtBase.
        /// </summary>
        public void InvalidateMeasAvailability(Device device)
        {
            Action func = () =>
                {
                    lock (__lock_instance)
                    {
                        _protocol.CommProtBase.InvalidateMeasAvailability(device.CommProtDevice);
                    }
                };

            ExecCommProtMethod(func);
        }

        #endregion
    }
}
