/*
 * Singleton view model for a device-problem panel. Assigning SourceException decides which of four
 * protocol exception kinds arrived and tries to find the matching device among the engine's ports.
 * It then sets the headline, description, command availability and firmware choices from that.
 * Four relay commands (requery, firmware update, new scan, extended scan) can run only while
 * IsIdle is true, and each clears it when it starts work. Scans and reloads are sent to the UI
 * dispatcher, while a firmware update runs on a BackgroundWorker that reports through the progress
 * properties. The last exception and the device resolved from it are the state every command
 * reads, so SourceException must be assigned before the commands do anything.
 */
using System;
using System.Linq;

using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using milador.core;

using milador.evvodor.connection;
using milador.evvodor.viewTypes;
using milador.evvodor.connection.model;
using milador.evvodor.controls.connection;
using System.Collections;
using milador.framework;
using QuaviTra.CommProt;

namespace milador.evvodor.controls.model
{
	/// <summary>
	/// A single lazily created instance; every bindable property raises its change notification
	/// through SetNotifyValue from the base class.
	/// </summary>
	public class DeviceProblemControlViewModel : PropertyNotificationObject
	{
		#region create the one and only instance
		private static DeviceProblemControlViewModel _instance = null;
		private static readonly object _lock_instance = new object();
		public static DeviceProblemControlViewModel Instance
		{
			get
			{
				// The lock keeps two threads from each creating an instance, since properties are
				// also written from the firmware worker thread.
				lock (_lock_instance)
				{
					if (_instance == null)
						_instance = new DeviceProblemControlViewModel();
				}
				return _instance;
			}
		}
#endregion create the one and only instance

		#region define visuals of problem change commands
		#region round 2, define the control elements as is if inside a static context
		/// <summary>
		/// Availability flags that the view reads to decide which commands to offer; all four are
		/// reset on every SourceException assignment and then enabled per exception kind.
		/// </summary>
		private bool _RequeryDeviceCmdAvailable;
		private bool _FirmwareUpdateCmdAvailable;
		private bool _NewScanCmdAvailable;
		private bool _NewExtendedScanCmdAvailable;

		private bool _ItemsToSelectAvailable;
		/// <summary>
		/// Holds the suitable firmware list only in the firmware-update case; otherwise it is null.
		/// </summary>
		private IEnumerable _ItemsToSelect;

		#region FW Update selector support
		private object _CurrentItem;
		#endregion FW Update selector support
		#region IF HWCodeOverride support
		/// <summary>
		/// Prefilled from the update info and, when UseHWCodeOverrideOption is on, written back
		/// into that info just before an update starts.
		/// </summary>
		private string _HWCodeOverrideValue;
		private bool _UseHWCodeOverrideOption;
		#endregion

		#region HtmlContentToDisplay
		private string _HtmlContentToDisplay;
		#endregion HtmlContentToDisplay

		#region visualisation of progress
		/// <summary>
		/// Progress fields are written from the BackgroundWorker thread during a firmware update.
		/// </summary>
		private bool _ShowProgressCtrls;

		private double _ProgressValue;
		private string _ProgressText;
		#endregion visualisation of progress

		private string _headline;
		private string _problemDescription;

		/// <summary>
		/// Cleared on every SourceException assignment; nothing in this class adds entries.
		/// </summary>
		private BindingList<EnumerationTopic> _topics = new BindingList<EnumerationTopic>();
		#endregion round 2, define the control elements as if inside a static context
		/// <summary>
		/// Starts true; every command's can-execute predicate returns this value, so clearing it
		/// disables all four commands at once.
		/// </summary>
		private bool _IsIdle = true;
		public bool IsIdle
		{
			get { return _IsIdle; }
			set
			{
                SetNotifyValue<bool>(ref _IsIdle, value, "IsIdle");
			}
		}
		public BindingList<EnumerationTopic> Topics { get { return _topics; } }

		public bool RequeryDeviceCmdAvailable
		{
			get { return _RequeryDeviceCmdAvailable; }
			set { SetNotifyValue<bool>(ref _RequeryDeviceCmdAvailable, value, "RequeryDeviceCmdAvailable"); }
        }
        public bool FirmwareUpdateCmdAvailable
		{
			get { return _FirmwareUpdateCmdAvailable; }
			set { SetNotifyValue<bool>(ref _FirmwareUpdateCmdAvailable, value, "FirmwareUpdateCmdAvailable"); }
        }
        public bool NewScanCmdAvailable
		{
			get { return _NewScanCmdAvailable; }
			set { SetNotifyValue<bool>(ref _NewScanCmdAvailable, value, "NewScanCmdAvailable"); }
        }
        public bool NewExtendedScanCmdAvailable
		{
			get { return _NewExtendedScanCmdAvailable; }
			set { SetNotifyValue<bool>(ref _NewExtendedScanCmdAvailable, value, "NewExtendedScanCmdAvailable"); }
        }
        public bool ItemsToSelectAvailable
		{
			get { return _ItemsToSelectAvailable; }
			set { SetNotifyValue<bool>(ref _ItemsToSelectAvailable, value, "ItemsToSelectAvailable"); }
		}
        public IEnumerable ItemsToSelect
		{
			get { return _ItemsToSelect; }
			set { SetNotifyValue<IEnumerable>(ref _ItemsToSelect, value, "ItemsToSelect"); }
        }
        #region FW Update selector support
        public object CurrentItem
		{
			get { return _CurrentItem; }
			set {
				SetNotifyValue<object>(ref _CurrentItem, value, "CurrentItem");
				// Selecting a FirmwareUpdateDefinition shows its release notes; null or any other
				// value leaves the previous HTML content in place.
				if (value is FirmwareUpdateDefinition)
				{
					string releaseNotes = (value as FirmwareUpdateDefinition).ReleaseNotes;
					HtmlContentToDisplay = releaseNotes;
				}
			}
		}
        #endregion FW Update selector support
        #region IF HWCodeOverride support
        public string HWCodeOverrideValue
		{
			get { return _HWCodeOverrideValue; }
			set { SetNotifyValue<string>(ref _HWCodeOverrideValue, value, "HWCodeOverrideValue"); }
        }
        public bool UseHWCodeOverrideOption
		{
			get { return _UseHWCodeOverrideOption; }
			set { SetNotifyValue<bool>(ref _UseHWCodeOverrideOption, value, "UseHWCodeOverrideOption"); }
		}
        #endregion

        #region HtmlContentToDisplay
        public string HtmlContentToDisplay
		{
			get { return _HtmlContentToDisplay; }
			set { SetNotifyValue<string>(ref _HtmlContentToDisplay, value, "HtmlContentToDisplay"); }
		}
        #endregion HtmlContentToDisplay

		#region visualisation of progress
		public bool ShowProgressCtrls
		{
			get { return _ShowProgressCtrls; }
			set { SetNotifyValue<bool>(ref _ShowProgressCtrls, value, "ShowProgressCtrls"); }
		}
		public double ProgressValue
		{
			get { return _ProgressValue; }
			set { SetNotifyValue<double>(ref _ProgressValue, value, "ProgressValue"); }
		}
		public string ProgressText
		{
			get { return _ProgressText; }
			set { SetNotifyValue<string>(ref _ProgressText, value, "ProgressText"); }
		}
		#endregion visualisation of progress
		public string Headline
        {
			get { return _headline; }
			set { SetNotifyValue<string>(ref _headline, value, "Headline"); }
		}
        public string ProblemDescription
        {
			get { return _problemDescription; }
			set { SetNotifyValue<string>(ref _problemDescription, value, "ProblemDescription"); }
		}
		#endregion define visuals of problem change commands

		/// <summary>
		/// These defaults last only until the first SourceException assignment, which resets the
		/// flags (for example RequeryDeviceCmdAvailable becomes false unless the exception kind
		/// enables it).
		/// </summary>
		private DeviceProblemControlViewModel()
		{
			// internal setup of control
			Headline = "Unspecified device problem";
			ProblemDescription = "Unspecified device problem description";
			RequeryDeviceCmdAvailable = true;
			FirmwareUpdateCmdAvailable = false;
			NewScanCmdAvailable = true;
			NewExtendedScanCmdAvailable = true;

			ItemsToSelectAvailable = false;
			ItemsToSelect = null;
			CurrentItem = null;

		}

		#region define device problem visuals
		private milador.evvodor.connection.model.Device _deviceOfSourceException;
		private Exception _sourceException;
		public Exception SourceException
		{
			get { return _sourceException; }
			set {
				// A null exception only clears the device link; the flag reset further down still
				// runs, but the headline, description and progress state keep their previous
				// values.
				_sourceException = value;
				if (_sourceException == null)
					_deviceOfSourceException = null;
				else
				{
					// before doing anything try to assign device and port if exception is derived exactly from device
					QuaviTra.CommProt.Device sourceDevice = null;
					_deviceOfSourceException = null;

					// Idle and progress state are reset only when a real exception arrives,
					// clearing leftovers from an earlier firmware update.
					IsIdle = true;
					ShowProgressCtrls = false;
					ProgressText = string.Empty;
					ProgressValue = 0.0;

					if (_sourceException is CommProtExceptionDeviceReplaced)
					{
						CommProtExceptionDeviceReplaced commProtExceptionDeviceReplaced = (CommProtExceptionDeviceReplaced)_sourceException;
						sourceDevice = commProtExceptionDeviceReplaced.Device;
					}
                    if (_sourceException is CommProtExceptionDeviceDead)
					{
						CommProtExceptionDeviceDead commProtExceptionDeviceDead = (CommProtExceptionDeviceDead)_sourceException;
						sourceDevice = commProtExceptionDeviceDead.Device;
					}
                    if (_sourceException is CommProtExceptionFirmwareUpdate)
					{
						CommProtExceptionFirmwareUpdate commProtExceptionForFirmwareUpdate = (CommProtExceptionFirmwareUpdate)_sourceException;
						sourceDevice = commProtExceptionForFirmwareUpdate.Device;
					}
                    if (_sourceException is CommProtExceptionDeviceErrorList)
					{
						CommProtExceptionDeviceErrorList commProtExceptionDeviceErrorList = (CommProtExceptionDeviceErrorList)_sourceException;
						sourceDevice = commProtExceptionDeviceErrorList.Device;
					}

					// Walk the engine's ports for one whose Id equals the device's port, then take
					// the first device there with the same serial number. If that port lacks the
					// serial, the search moves on to other ports with the same Id. If nothing
					// matches, the link stays null and the scan commands fall back to port-level
					// scans.
					if (sourceDevice != null)
					{
						foreach (Port port in Engine.Instance.Ports)
						{
							if (port.Id.Equals(sourceDevice.Port))
							{
								_deviceOfSourceException = port.Devices.FirstOrDefault(d => { return d.SerialNumber.Equals(sourceDevice.SerialNumber); });
								if (_deviceOfSourceException != null)
								{
									// we are done
									break;
								}
							}
						}
					}
				}
				// Second pass: baseline where only the two scan commands are offered; each
				// exception branch below enables its own extras.
				RequeryDeviceCmdAvailable = false;
				FirmwareUpdateCmdAvailable = false;
				NewScanCmdAvailable = true;
				NewExtendedScanCmdAvailable = true;

				ItemsToSelectAvailable = false;
				ItemsToSelect = null;
				CurrentItem = null;

				Topics.Clear();
				if (_sourceException is CommProtExceptionDeviceReplaced)
				{
					CommProtExceptionDeviceReplaced commProtExceptionForReplace = (CommProtExceptionDeviceReplaced)_sourceException;
					RequeryDeviceCmdAvailable = true;
					// Header and body come from localized resources; the body receives the serial
					// numbers before and after replacement as format arguments 0 and 1.
					Headline = new CultureAwareString("DeviceProblemControl.DeviceWasReplaced.Header").StringRepresentation;
					ProblemDescription = string.Format(new CultureAwareString("DeviceProblemControl.DeviceWasReplaced.Body").ToString(), commProtExceptionForReplace.SerialBefore, commProtExceptionForReplace.SerialAfter);
				}
                if (_sourceException is CommProtExceptionDeviceDead)
                {
					RequeryDeviceCmdAvailable = true;
					Headline = new CultureAwareString("DeviceProblemControl.DeviceIsDead.Header").StringRepresentation;
					ProblemDescription = new CultureAwareString("DeviceProblemControl.DeviceIsDead.Body").StringRepresentation;
                }
                if (_sourceException is CommProtExceptionFirmwareUpdate)
				{
					CommProtExceptionFirmwareUpdate commProtExceptionForFirmwareUpdate = (CommProtExceptionFirmwareUpdate)_sourceException;
					FirmwareUpdateCmdAvailable = true;
					ItemsToSelectAvailable = true;

					// The override field prefers a non-blank explicit override and otherwise shows
					// the device's HW code. For example, an override of " " with HWCode "A1" shows
					// "A1". When the option is off, the previous override value is left unchanged.
					if (commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.UseHWCodeOverrideOption)
					{
						if (!string.IsNullOrWhiteSpace(commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.HWCodeOverrideValue))
							HWCodeOverrideValue = commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.HWCodeOverrideValue;
                        else
							HWCodeOverrideValue = commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.HWCode;
						UseHWCodeOverrideOption = true;
                    }
                    else
                    {
						UseHWCodeOverrideOption = false;
                    }

					// Mandatory and optional updates differ only in the localized header and body
					// texts.
					if (commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.IsUpdateMandatory)
					{
						Headline = new CultureAwareString("DeviceProblemControl.FirmwareUpdateNeeded.Header").StringRepresentation;
						ProblemDescription = new CultureAwareString("DeviceProblemControl.FirmwareUpdateNeeded.Body").StringRepresentation;
					}
					else
                    {
						Headline = new CultureAwareString("DeviceProblemControl.FirmwareUpdateOptional.Header").StringRepresentation;
						ProblemDescription = new CultureAwareString("DeviceProblemControl.FirmwareUpdateOptional.Body").StringRepresentation;
					}

					// The list is published only when it has entries, and its first entry is
					// preselected, which through CurrentItem shows that firmware's release notes.
					// With an empty list, ItemsToSelectAvailable is still true but ItemsToSelect
					// stays null.
					if ((commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.SuitableFirmwares != null) && (commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.SuitableFirmwares.Count > 0))
					{
						ItemsToSelect = commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.SuitableFirmwares;
						CurrentItem = commProtExceptionForFirmwareUpdate.FirmwareUpdateInfo.SuitableFirmwares[0];
					}

					FWUpdateWarningText = new CultureAwareString("fw.update.warning", this, "FWUpdateWarningText", null).StringRepresentation;
				}
				if (_sourceException is CommProtExceptionDeviceErrorList)
				{
					// Only the requery command is enabled beyond the scans, and fixed placeholder
					// texts are shown instead of localized ones.
					CommProtExceptionDeviceErrorList commProtExceptionDeviceErrorList = (CommProtExceptionDeviceErrorList)_sourceException;
					// not handled yet
					RequeryDeviceCmdAvailable = true;

					Headline = "* Device error list *";
					ProblemDescription = "* Device error description *";
				}
			}
		}
		#endregion define device problem visuals

		#region define command button binding for RequeryDeviceCmd
		private RelayCommand _RequeryDeviceCmd;
		public ICommand RequeryDeviceCmd
		{
			get
			{
				if (_RequeryDeviceCmd == null)
				{
					// Created on first access; the firmware worker later raises CanExecuteChanged
					// on this field directly.
					_RequeryDeviceCmd = new RelayCommand(a => this.doRequeryDeviceCmd(), b => this.canRequeryDeviceCmd());
				}
				return _RequeryDeviceCmd;
			}
		}
		protected bool canRequeryDeviceCmd()
		{
			return IsIdle;
		}
		/// <summary>
		/// For a replaced or dead device that was found, reload it on the UI thread and leave
		/// IsIdle false, since this method does not restore it. Every other case, including an
		/// unresolved device, falls through to a new scan.
		/// </summary>
		protected void doRequeryDeviceCmd()
		{
			if ((_sourceException is CommProtExceptionDeviceReplaced) || (_sourceException is CommProtExceptionDeviceDead))
			{
				if (_deviceOfSourceException != null)
				{
					IsIdle = false;
					UiDispatcherHolder.Instance.UiExecute(new Action(() => _deviceOfSourceException.Reload()));
					return;
				}
			}
			doNewScanCmd();
		}
		#endregion define command button binding for RequeryDeviceCmd

		#region define command button binding for FirmwareUpdateCmd
		private RelayCommand _FirmwareUpdateCmd;
		public ICommand FirmwareUpdateCmd
		{
			get
			{
				if (_FirmwareUpdateCmd == null)
				{
					_FirmwareUpdateCmd = new RelayCommand(a => this.doFirmwareUpdateCmd(), b => this.canFirmwareUpdateCmd());
				}
				return _FirmwareUpdateCmd;
			}
		}
		protected bool canFirmwareUpdateCmd()
		{
			return IsIdle;
		}
		protected void doFirmwareUpdateCmd()
		{
			if (_sourceException is CommProtExceptionFirmwareUpdate)
			{
				CommProtExceptionFirmwareUpdate commProtExceptionFirmwareUpdate = (CommProtExceptionFirmwareUpdate)_sourceException;
				FirmwareUpdateDefinition firmwareUpdateDefinition = CurrentItem as FirmwareUpdateDefinition;

				// SelectPort must run before SelectedPort is read, because the port used for the
				// update is the one the topology model selects for this id.
				string portById = commProtExceptionFirmwareUpdate.FirmwareUpdateInfo.ComPortSettingsWithPort.Port;
				ComputerTopologyViewModel.Instance.SelectPort(portById);
				Port port = ComputerTopologyViewModel.Instance.SelectedPort.Port;

				// Without a selected firmware nothing starts, but the topology port selection
				// above has already changed.
				if (firmwareUpdateDefinition != null)
				{
					IsIdle = false;
					// The override is stored in the exception's shared FirmwareUpdateInfo, which
					// is also handed to the worker, so the update call sees the edited value.
					if (UseHWCodeOverrideOption)
						commProtExceptionFirmwareUpdate.FirmwareUpdateInfo.HWCodeOverrideValue = HWCodeOverrideValue;

					BackgroundWorker bgw = new BackgroundWorker();
					bgw.DoWork += bgw_DoFirmwareUpdate;
					// Arguments are packed as port, exception, definition; bgw_DoFirmwareUpdate
					// unpacks them by these same indices.
					bgw.RunWorkerAsync(new object[] { port, commProtExceptionFirmwareUpdate, firmwareUpdateDefinition });
				}
			}
		}
		#endregion define command button binding for FirmwareUpdateCmd


		#region define thread procedure for firmware update of dragonfly devices (simple background worker)
		/// <summary>
		/// Runs on a worker thread, so the progress properties and IsIdle are set from off the UI
		/// thread here.
		/// </summary>
		private void bgw_DoFirmwareUpdate(object sender, DoWorkEventArgs e)
		{
			object[] pars = (object[])e.Argument;
			Port port = (Port)pars[0];
			CommProtExceptionFirmwareUpdate commProtExceptionFirmwareUpdate = (CommProtExceptionFirmwareUpdate)pars[1];
			FirmwareUpdateDefinition firmwareUpdateDefinition = (FirmwareUpdateDefinition)pars[2];

			bool updateSuccessful = false;
			ProgressText = string.Empty;
			ProgressValue = 0.0;
			ShowProgressCtrls = true;
			ACommProtBase prot = null;
			// Without a port or protocol object no update is tried, and the text asks the user to
			// rescan.
			if ((port != null) && (port.Protocol != null))
				prot = (ACommProtBase)port.Protocol.CommProtBase;
			if (prot == null)
                ProgressText = new CultureAwareString("fw.update.fatalerror.need.rescan").StringRepresentation;
            else
            {
				try
				{
					// The handler is attached just before the update so progress reaches the
					// panel. It is detached in finally so a repeated update does not add a second
					// handler, and any failure while detaching is swallowed.
					prot.FirmwareUpdateProgress += prot_FirmwareUpdateProgress;
					prot.FirmwareUpdate(firmwareUpdateDefinition, commProtExceptionFirmwareUpdate.FirmwareUpdateInfo);
					// Success means only that FirmwareUpdate returned without throwing; a thrown
					// exception shows its message with an "ERROR: " prefix.
					updateSuccessful = true;
				}
				catch (Exception ex)
				{
					ProgressText = "ERROR: " + ex.Message;
				}
                finally
                {
                    try
                    {
						prot.FirmwareUpdateProgress -= prot_FirmwareUpdateProgress;
					}
                    catch
                    {
                    }
                }
			}
			// After a successful update, wait briefly and then rescan synchronously on this
			// thread, limited to the update's own port settings, so the updated device is found
			// again.
			if (updateSuccessful)
			{
				System.Threading.Thread.Sleep(100);
				ProgressText = (new CultureAwareString("fw.update.trying.to.find.device")).StringRepresentation;
				IList<ComPortSettings> cpsList = new List<ComPortSettings>();
				cpsList.Add(commProtExceptionFirmwareUpdate.FirmwareUpdateInfo.ComPortSettingsWithPort);
				port.Scan(cpsList, true, prot.ComPortSettingsForScan);
			}

			// IsIdle is restored on every path, and the commands are re-queried on the GUI
			// dispatcher. Invoke blocks this worker until that has run.
			IsIdle = true;
			UiDispatcherHolder.GuiDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
			{
				_RequeryDeviceCmd.RaiseCanExecuteChanged();
				_FirmwareUpdateCmd.RaiseCanExecuteChanged();
				_NewScanCmd.RaiseCanExecuteChanged();
				_NewExtendedScanCmd.RaiseCanExecuteChanged();
			}));
		}
		private void prot_FirmwareUpdateProgress(QuaviTra.CommProt.ACommProtBase prot, QuaviTra.CommProt.ACommProtBase.FirmwareUpdateProgressEventArgs args)
		{
			// Null arguments are ignored; otherwise percent done and the action text are copied
			// straight into the progress properties.
			if (args == null)
				return;
			ProgressValue = args.PercentDone;
			ProgressText = args.CurrentActionText;
		}
		#endregion define thread procedure for firmware update of dragonfly devices (simple background worker)

		#region define command button binding for NewScanCmd
		RelayCommand _NewScanCmd;
		public ICommand NewScanCmd
		{
			get
			{
				if (_NewScanCmd == null)
				{
					_NewScanCmd = new RelayCommand(a => this.doNewScanCmd(), b => this.canNewScanCmd());
				}
				return _NewScanCmd;
			}
		}
		protected bool canNewScanCmd()
		{
			return IsIdle;
		}
		protected void doNewScanCmd()
		{
			// Acts only when one of the four exception kinds is set; with no exception, nothing
			// happens and IsIdle is left unchanged.
			if ((_sourceException is CommProtExceptionDeviceReplaced)
				|| (_sourceException is CommProtExceptionDeviceDead)
				|| (_sourceException is CommProtExceptionFirmwareUpdate)
				|| (_sourceException is CommProtExceptionDeviceErrorList))
			{
				IsIdle = false;
				if (_deviceOfSourceException != null)
				{
					// A resolved device is rescanned directly through the topology model on the UI
					// thread.
					UiDispatcherHolder.Instance.UiExecute(new Action(() => ComputerTopologyViewModel.Instance.DoScan(_deviceOfSourceException, false)));
				}
				else
				{
					if (ComputerTopologyViewModel.Instance.SelectedPort != null)
					{
						// The currently selected port is selected again by its own id before
						// scanning it.
						string portById = ComputerTopologyViewModel.Instance.SelectedPortId;
						ComputerTopologyViewModel.Instance.SelectPort(portById);
						IList<ComPortSettings> cpsList = new List<ComPortSettings>();
						// Only in the firmware case is the scan limited to a copy of the update's
						// port settings; otherwise the settings list passed to DoScan is empty.
						if (_sourceException is CommProtExceptionFirmwareUpdate)
						{
							CommProtExceptionFirmwareUpdate commProtExceptionFirmwareUpdate = (CommProtExceptionFirmwareUpdate)_sourceException;
							cpsList.Add(new ComPortSettings(commProtExceptionFirmwareUpdate.FirmwareUpdateInfo.ComPortSettingsWithPort));
						}
						// BeginInvoke at Background priority queues the scan behind pending UI
						// work and returns at once.
						UiDispatcherHolder.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => ComputerTopologyViewModel.Instance.SelectedPort.DoScan(cpsList, null)));
					}
					else
						IsIdle = true;
				}
			}
		}
		#endregion define command button binding for NewScanCmd

		#region define command button for NewExtendedScanCmd
		RelayCommand _NewExtendedScanCmd;
		public ICommand NewExtendedScanCmd
		{
			get
			{
				if (_NewExtendedScanCmd == null)
				{
					_NewExtendedScanCmd = new RelayCommand(a => this.doNewExtendedScanCmd(), b => this.canNewExtendedScanCmd());
				}
				return _NewExtendedScanCmd;
			}
		}
		protected bool canNewExtendedScanCmd()
		{
			return IsIdle;
		}
		protected void doNewExtendedScanCmd()
		{
			// Mirrors doNewScanCmd but starts a bus scan, either for the resolved device or for
			// the reselected port, and does not build a settings list.
			if ((_sourceException is CommProtExceptionDeviceReplaced)
				|| (_sourceException is CommProtExceptionDeviceDead)
				|| (_sourceException is CommProtExceptionFirmwareUpdate)
				|| (_sourceException is CommProtExceptionDeviceErrorList))
			{
				IsIdle = false;
				if (_deviceOfSourceException != null)
				{
					UiDispatcherHolder.Instance.UiExecute(new Action(() => ComputerTopologyViewModel.Instance.DoBusScan(_deviceOfSourceException)));
				}
				else
				{
					if (ComputerTopologyViewModel.Instance.SelectedPort != null)
					{
						string portById = ComputerTopologyViewModel.Instance.SelectedPortId;
						ComputerTopologyViewModel.Instance.SelectPort(portById);
						UiDispatcherHolder.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => ComputerTopologyViewModel.Instance.SelectedPort.DoBusScan()));
					}
					else
						IsIdle = true;
				}
			}
		}
		#endregion define command button for NewExtendedScanCmd

        #region have the FW Update finding links

		/// <summary>
		/// Set only in the firmware-update branch of SourceException, so other problem kinds leave
		/// the last warning text in place.
		/// </summary>
		public string FWUpdateWarningText
        {
            get { return _FWUpdateWarningText; }
            set { SetNotifyValue<string>(ref _FWUpdateWarningText, value, "FWUpdateWarningText"); }
        }
		private string _FWUpdateWarningText;

		#endregion
	}
}
