/*
 * Builds and edits the list of a device's physical outputs as view models for a list control. The
 * ViewModel getter creates a TorvivanBindingList once and starts a background worker. Its DoWork
 * wraps each output, sorted by OutputId, in an analog, relay or pulse view model, and its progress
 * handler appends each one to that list. Every view model is hooked to one PropertyChanging
 * handler, which sends a new set of possible units to unit selection, a new selected unit to
 * propagation across outputs, and a new type to replacement of the output and its row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.XPath;
using QuaviTra;
using QuaviTra.CommProt;
using QuaviTra.Measurement;
using System.Collections.ObjectModel;

using milador.evvodor.controls.model;
using milador.evvodor.connection.model;
using milador.core;
using milador.evvodor.wrapper;
using milador.evvodor.core;
using milador.evvodor.loaddata.customcontrolfactories;

using AnalogOutput = milador.evvodor.connection.model.AnalogOutput;
using RelaisOutput = milador.evvodor.connection.model.RelaisOutput;
using PulseOutput = milador.evvodor.connection.model.PulseOutput;
using PhysOutput = milador.evvodor.connection.model.PhysOutput;
using Device = milador.evvodor.connection.model.Device;
using PhysOutputType = milador.evvodor.wrapper.PhysOutputType;



namespace milador.evvodor.controls.custom.model
{
    public class PhysOutputListControlModel : ACustomControlModel
    {
        private string _labelControltypeAnalog;


        /// <summary>
        /// Reads the ShowProbeId and SharedUnits attributes from the control's XML node, passing
        /// false as the default for both.
        /// </summary>
        public PhysOutputListControlModel(XPathNavigator stdnavi, string name, bool baseVisibility)
            : this(name, stdnavi.GetAttributeAsBool("ShowProbeId", false), stdnavi.GetAttributeAsBool("SharedUnits", false), baseVisibility)
        {
        } 

        /// <summary>
        /// True only while selectedMvUnitChanged pushes a unit to other rows, so those assignments
        /// are not handled again as user changes.
        /// </summary>
        private bool _ignoreFurtherChanges = false;
        private readonly object __lock_viewmodel = new object();

        public PhysOutputListControlModel(string name, bool probeIdColumnVisible, bool sharedUnits, bool baseVisibility)
            : base(name, baseVisibility)
        {
            // Each call pairs a translation key with the name of one of the label properties
            // below.
            AddLocalizedString("physoutput.controltype.analog", "LabelControltypeAnalog"); 
            AddLocalizedString("physoutput.controltype.relais", "LabelControltypeRelais");
            AddLocalizedString("physoutput.controltype.pulse", "LabelControltypePulse");
            AddLocalizedString("physoutput.resetbutton", "LabelResetButton");
            AddLocalizedString("physoutput.savebutton", "LabelSaveButton");
            _probeIdColumnVisible = probeIdColumnVisible;
            _sharedUnits = sharedUnits;
        }

        public string LabelControltypeAnalog
        {
            get { return _labelControltypeAnalog; }
            set { SetNotifyValue(ref _labelControltypeAnalog, value); }
        }

        private string _labelControltypeRelais;

        public string LabelControltypeRelais
        {
            get { return _labelControltypeRelais; }
            set { SetNotifyValue(ref _labelControltypeRelais, value); }
        }

        private string _labelControltypePulse;

        public string LabelControltypePulse
        {
            get { return _labelControltypePulse; }
            set { SetNotifyValue(ref _labelControltypePulse, value); }
        }

        private string _labelResetButton;

        public string LabelResetButton
        {
            get { return _labelResetButton; }
            set { SetNotifyValue(ref _labelResetButton, value); }
        }

        private string _labelSaveButton;

        public string LabelSaveButton
        {
            get { return _labelSaveButton; }
            set { SetNotifyValue(ref _labelSaveButton, value); }
        }

        protected override void dispose()
        {
            
        }


        public override ACustomControlFactory GetNewFactory()
        {
            return new PhysOutputList();
        }


        private void save(PhysOutputViewModel povm)
        {

        }




        /// <summary>
        /// Created once by readOutputs and handed to the view model as PhysOutputViewModels; reset
        /// clears this same instance instead of replacing it.
        /// </summary>
        TorvivanBindingList<PhysOutputViewModel> _physOutputList;
        private readonly bool _probeIdColumnVisible;
        /// <summary>
        /// From the SharedUnits attribute; when false, a changed SelectedMvUnit is never propagated
        /// to other rows.
        /// </summary>
        private readonly bool _sharedUnits;
        private PhysOutputListViewModel _viewModel;

        /// <summary>
        /// Runs on the worker and only builds view models; rows are added to the bound list in
        /// _bgw_ProgressChanged.
        /// </summary>
        protected override void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (null == Device) return;
            if (null == Device.PhysicalOutputs) return;
            // Sorting here makes rows arrive in ascending OutputId order, for example outputs 3,
            // 1, 2 are reported as 1, 2, 3.
            var outputs = Device.PhysicalOutputs.OrderBy(x => x.OutputId).ToList().AsReadOnly();

            foreach (PhysOutput output in outputs)
            {
                // Any non-null output that is neither analog nor relay is cast to PulseOutput.
                PhysOutputViewModel povm;
                if (output is AnalogOutput) povm = new AnalogOutputViewModel((output as AnalogOutput));
                else if (output is RelaisOutput) povm = new RelaisOutputViewModel((output as RelaisOutput));
                else if (null != output) povm = new PulseOutputViewModel((PulseOutput)output);
                else throw new NotSupportedException(TranslationKeyHolder.ERROR_UNKNOWN_PHYS_OUTPUT_TYPE + output.GetType().Name);
                // The handler is attached before the row is reported, so every row in the list
                // already routes its changes.
                povm.PropertyChanging += PhysOutputViewModelPropertyChanging;
                reportProgress(output.OutputId, povm);
            }
        }
        protected override void _bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The row built in DoWork comes back here as the event's UserState.
            PhysOutputViewModel povm = e.UserState as PhysOutputViewModel;
            _physOutputList.Add(povm);
        }
        protected override void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _physOutputList.OrderBy(po => po.OutputId);
        }




        private void readOutputs()
        {
            // The list is created only on the first call; later calls reuse it and just start
            // another load.
            if (null == _physOutputList) _physOutputList = new TorvivanBindingList<PhysOutputViewModel>();
            startBackgroundWorker();
        }



        /// <summary>
        /// Chooses a selected unit from the new unit list in the event args, trying to keep a
        /// consistent unit system.
        /// </summary>
        private void possibleMvUnitsChanged(PhysOutputViewModel origin, ReadOnlyCollection<MVUnit> newValue)
        {
            // No list clears the selection, and a list with exactly one unit selects that unit.
            if (null == newValue) origin.SelectedMvUnit = null;
            else if (1 == newValue.Count) origin.SelectedMvUnit = newValue.First();
            else
            {
                MVUnit mvUnit;
                // A missing selection counts as neutral, so the row then follows other rows.
                SIUSUnit currentUnitSystem = null == origin.SelectedMvUnit ? SIUSUnit.UnitSystemNeutral : MVEnumerator.GetUnitSystem(origin.SelectedMvUnit.Code);
                if (SIUSUnit.UnitSystemNeutral != currentUnitSystem)
                {
                    // Keeps the row's own system if possible, otherwise falls back to a neutral
                    // unit, otherwise to the first unit in the list.
                    mvUnit = newValue.FirstOrDefault(mvU => MVEnumerator.GetUnitSystem(mvU.Code) == currentUnitSystem);
                    if (null == mvUnit) mvUnit = newValue.FirstOrDefault(mvU => MVEnumerator.GetUnitSystem(mvU.Code) == SIUSUnit.UnitSystemNeutral);
                    if (null == mvUnit) mvUnit = newValue.FirstOrDefault();
                    origin.SelectedMvUnit = mvUnit;
                }
                else
                {
                    // With no system of its own, this output follows the first output that has a
                    // non-neutral unit, so shared outputs start in the same system. Rows without
                    // a SelectedMvUnit are skipped.
                    var sharedUnits = _viewModel.PhysOutputViewModels.Where(povm => null != povm.SelectedMvUnit && SIUSUnit.UnitSystemNeutral != MVEnumerator.GetUnitSystem(povm.SelectedMvUnit.Code)).Select(povm => povm.SelectedMvUnit);
                    MVUnit sharedUnit = sharedUnits.FirstOrDefault();
                    if (null != sharedUnit)
                    {
                        SIUSUnit siUnit = MVEnumerator.GetUnitSystem(sharedUnit.Code);
                        mvUnit = newValue.FirstOrDefault(mvU => MVEnumerator.GetUnitSystem(mvU.Code) == siUnit);
                        if (null == mvUnit) mvUnit = newValue.FirstOrDefault(mvU => MVEnumerator.GetUnitSystem(mvU.Code) == SIUSUnit.UnitSystemNeutral);
                        if (null == mvUnit) mvUnit = newValue.FirstOrDefault();
                        origin.SelectedMvUnit = mvUnit;
                    }
                    else origin.SelectedMvUnit = newValue.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Applies a newly selected unit to every row that, like the origin, has ShareSIUSSetting
        /// set.
        /// </summary>
        private void selectedMvUnitChanged(PhysOutputViewModel origin, MVUnit oldValue, MVUnit newValue)
        {
            if (null == newValue) return;
            // The flag is reset in finally, so an exception while assigning units cannot leave
            // propagation switched off.
            _ignoreFurtherChanges = true;
            try
            {
                foreach (PhysOutputViewModel povm in _viewModel.PhysOutputViewModels)
                {
                    if (origin.PhysOutput.CommProtOutput.ShareSIUSSetting && povm.PhysOutput.CommProtOutput.ShareSIUSSetting)
                    {
                        // Rows of the same measured-value class get the identical unit. Rows of
                        // other classes change only when nothing was selected before, or when the
                        // new unit moves to a different, non-neutral system.
                        if (povm.SelectedMvClass == origin.SelectedMvClass) povm.SelectedMvUnit = newValue;
                        else if (null == oldValue || (MVEnumerator.IsDifferentUnitSystem(newValue.Code, oldValue.Code) && !MVEnumerator.IsUnitSystemNeutral(newValue.Code)))
                        {
                            // For example, after a switch from a unit of system A to one of system
                            // B, each other sharing row takes its first unit of system B, else a
                            // neutral one, else its first unit.
                            SIUSUnit targetUnitSystem = MVEnumerator.GetUnitSystem(newValue.Code);
                            MVUnit mvUnit = povm.PossibleMvUnits.FirstOrDefault(mvU => MVEnumerator.GetUnitSystem(mvU.Code) == targetUnitSystem);
                            if (null == mvUnit) mvUnit = povm.PossibleMvUnits.FirstOrDefault(mvU => MVEnumerator.GetUnitSystem(mvU.Code) == SIUSUnit.UnitSystemNeutral);
                            if (null == mvUnit) mvUnit = povm.PossibleMvUnits.FirstOrDefault();
                            povm.SelectedMvUnit = mvUnit;
                        }
                    }
                }
            }
            finally
            {
                _ignoreFurtherChanges = false;
            }
        }



        /// <summary>
        /// Replaces an output whose type changed with a new output and view model of that type,
        /// keeping its OutputId, selected unit code, source probe, possible types and original
        /// output.
        /// </summary>
        private void typeChanged(PhysOutputViewModel origin, PhysOutputType oldType, PhysOutputType newType)
        {
            // Does nothing for an unchanged type, or when the row has no output or the output has
            // no device.
            if (oldType == newType) return;
            if (null == origin || null == origin.PhysOutput || null == origin.PhysOutput.Device) return;

            Device device = origin.PhysOutput.Device;



            PhysOutput newPhysOutput = null;
            PhysOutputViewModel povm = null;
            switch (newType.Type)
            {
                case QuaviTra.CommProt.PhysOutputType.U:
                case QuaviTra.CommProt.PhysOutputType.I:
                    QuaviTra.CommProt.AnalogOutput oldCommProtOutput = null;
                    MinMax<double> physRangeAo = new MinMax<double>(0, 0);
                    MinMax<double> mvRangeAo = new MinMax<double>(0, 0);
                    // PhysRange and MVRange are carried over only from an analog output; any other
                    // previous type starts at 0 to 0.
                    if (origin.PhysOutput.CommProtOutput is QuaviTra.CommProt.AnalogOutput)
                    {
                        oldCommProtOutput = origin.PhysOutput.CommProtOutput as QuaviTra.CommProt.AnalogOutput;
                        physRangeAo = oldCommProtOutput.PhysRange;
                        mvRangeAo = oldCommProtOutput.MVRange;
                    }


                    QuaviTra.CommProt.AnalogOutput newCommProtAo = new QuaviTra.CommProt.AnalogOutput(device.CommProtDevice, newType.Type, origin.OutputId,
                        origin.SelectedMvUnit.Code, origin.SourceProbeId, physRangeAo, mvRangeAo);

                    // Copies the remaining fixed properties only when the old output was analog as
                    // well.
                    if (null != oldCommProtOutput) newCommProtAo.SetConstantOutputProperties(oldCommProtOutput);


                    newPhysOutput = new AnalogOutput(device, newCommProtAo, origin.PhysOutput.PossibleTypes);
                    povm = new AnalogOutputViewModel((newPhysOutput as AnalogOutput), origin.PhysOutputOriginal);

                    break;

                case QuaviTra.CommProt.PhysOutputType.Relais:


                    // A new relay starts normally open, in the default mode of the device
                    // description (DefaultRelaisMode), with both switch points at 0.
                    QuaviTra.CommProt.RelaisOutput newCommProtRo = new QuaviTra.CommProt.RelaisOutput(device.CommProtDevice, newType.Type, origin.OutputId,
                        origin.SelectedMvUnit.Code, origin.SourceProbeId, QuaviTra.CommProt.RelaisNormalState.NormallyOpen, null) { SwitchPoint1 = 0, SwitchPoint2 = 0 };

                    newPhysOutput = new RelaisOutput(device, newCommProtRo, origin.PhysOutput.PossibleTypes);

                    povm = new RelaisOutputViewModel(newPhysOutput as RelaisOutput, origin.PhysOutputOriginal);
                    break;

                case QuaviTra.CommProt.PhysOutputType.Pulse:


                    // A new pulse output starts with pulse width and pulse weight at 0.
                    QuaviTra.CommProt.PulseOutput newCommProtPo = new QuaviTra.CommProt.PulseOutput(device.CommProtDevice, newType.Type, origin.OutputId,
                        origin.SelectedMvUnit.Code, origin.SourceProbeId, null) { PulseWidth = 0, PulseWeight = 0 };

                    newPhysOutput = new PulseOutput(device, newCommProtPo, origin.PhysOutput.PossibleTypes);

                    povm = new PulseOutputViewModel(newPhysOutput as PulseOutput, origin.PhysOutputOriginal);
                    break;

                // Frequency and unknown types throw, so the device and the list stay unchanged.
                case QuaviTra.CommProt.PhysOutputType.f:
                    throw new NotSupportedException("Frequency is not supported as output type yet.");


                default:
                    throw new NotSupportedException("Unknown Outputtype: " + newType);
            }
            // The replacement row gets the same handler as rows loaded in DoWork.
            povm.PropertyChanging += PhysOutputViewModelPropertyChanging;

            // The new output is added to the device before the old one is removed.
            device.PhysicalOutputs.Add(newPhysOutput);

            // The index is read before the removal, so the new row takes the same place: a row at
            // index 2 of 4 is removed and its replacement inserted at 2.
            int oldIdx = _physOutputList.IndexOf(origin);
            device.PhysicalOutputs.Remove(origin.PhysOutput);
            _physOutputList.Remove(origin);
            _physOutputList.Insert(oldIdx, povm);


        }
        /// <summary>
        /// Routes the view model's PropertyChanging events by property name; PossibleMvUnits and
        /// Type are handled even while _ignoreFurtherChanges is set.
        /// </summary>
        private void PhysOutputViewModelPropertyChanging(object sender, CancelPropertyNotificationEventArgs e)
        {
            PhysOutputViewModel povm;
            // The new unit list is read from e.NewValue rather than from the row's property.
            if (e.PropertyName == "PossibleMvUnits")
            {
                povm = sender as PhysOutputViewModel;
                ReadOnlyCollection<MVUnit> possibleUnits = e.NewValue as ReadOnlyCollection<MVUnit>;
                possibleMvUnitsChanged(povm, possibleUnits);
            }
            else if (!_ignoreFurtherChanges && _sharedUnits && e.PropertyName == "SelectedMvUnit")
            {
                MVUnit newSelectedMvUnit = e.NewValue as MVUnit;
                MVUnit oldSelectedMvUnit = e.OldValue as MVUnit;
                povm = sender as PhysOutputViewModel;
                selectedMvUnitChanged(povm, oldSelectedMvUnit, newSelectedMvUnit);
            }
            else if (e.PropertyName == "Type")
            {
                PhysOutputType oldType = e.OldValue as PhysOutputType;
                PhysOutputType newType = e.NewValue as PhysOutputType;
                povm = sender as PhysOutputViewModel;
                typeChanged(povm, oldType, newType);
            }
        }


        /// <summary>
        /// Bound to the view model's ResetCommand; it empties the shared list and loads it again
        /// from the device.
        /// </summary>
        void reset()
        {
            _physOutputList.Clear();
            readOutputs();
        }



        public PhysOutputListViewModel ViewModel
        {
            get
            {
                // The lock lets only one caller build the view model and start the first load.
                lock (__lock_viewmodel)
                {
                    if (null == _viewModel)
                    {
                        // The load starts before the view model exists; the list is empty at first
                        // and fills as the worker reports rows.
                        readOutputs();
                        // The reset command can always execute, since its second lambda always
                        // returns true.
                        _viewModel = new PhysOutputListViewModel { ProbeIdColumnVisible = _probeIdColumnVisible, ResetCommand = new RelayCommand(a => reset(), b => true), PhysOutputViewModels = _physOutputList };
                    }
                }
                return _viewModel;
            }
        }
    }
}
