/*
 * Shows the device's external transmitters as a bindable list for a custom control, together with
 * its localized captions. The constructor pairs six localization keys with the names of caption
 * properties, then fills the list from Device.ExternalTransmitters, wrapping each one in a view
 * model and sorting by protocol transmitter Id. The Reset command empties the list, asks the
 * device to reread its transmitters, and refills it through the same routine. GetNewFactory
 * supplies the factory for the matching control.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.controls.model;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.custom.model {
    public class ExternalTransmittersControlModel : ACustomControlModel {
        private string _textListHeader;
        private string _textSourceLow;
        private string _textSourceHigh;
        private string _textTargetLow;
        private string _textTargetHigh;
        private string _labelButtonSave;
        private RelayCommand _reset;
        /// <summary>
        /// The list instance never changes, and reset clears and refills this same object, so
        /// anything bound to TransmitterList stays attached to it.
        /// </summary>
        private readonly TorvivanBindingList<ExternalTransmitterViewModel> _transmitterList = new TorvivanBindingList<ExternalTransmitterViewModel>();

        public ExternalTransmittersControlModel(string name, bool baseVisibility) : base(name, baseVisibility) {
            AddLocalizedString("exttransm.list.header", "TextListHeader");
            AddLocalizedString("exttransm.source.low", "TextSourceLow");
            AddLocalizedString("exttransm.source.high", "TextSourceHigh");
            AddLocalizedString("exttransm.target.low", "TextTargetLow");
            AddLocalizedString("exttransm.target.high", "TextTargetHigh");
            AddLocalizedString("exttransm.button.save", "LabelButtonSave");
            // Loaded at construction so the list has entries before any reset.
            readInputs();
        }

        public string TextListHeader {
            get { return _textListHeader; }
            set { SetNotifyValue(ref _textListHeader, value); }
        }

        public string TextSourceLow {
            get { return _textSourceLow; }
            set { SetNotifyValue(ref _textSourceLow, value); }
        }

        public string TextSourceHigh {
            get { return _textSourceHigh; }
            set { SetNotifyValue(ref _textSourceHigh, value); }
        }

        public string TextTargetLow {
            get { return _textTargetLow; }
            set { SetNotifyValue(ref _textTargetLow, value); }
        }

        public string TextTargetHigh {
            get { return _textTargetHigh; }
            set { SetNotifyValue(ref _textTargetHigh, value); }
        }

        public string LabelButtonSave {
            get { return _labelButtonSave; }
            set { SetNotifyValue(ref _labelButtonSave, value); }
        }

        /// <summary>
        /// No resources are held, so there is nothing to release.
        /// </summary>
        protected override void dispose() {
        }

        public override ACustomControlFactory GetNewFactory() {
            return new ExternalTransmitterList();
        }

        private void readInputs() {
            ReadOnlyCollection<ExternalTransmitter> list = Device.ExternalTransmitters;
            // Sorted by ascending CommProtTransmitter.Id, not by device order: Ids 5, 2, 9 appear
            // as 2, 5, 9, and because OrderBy is stable, equal Ids keep their device order.
            foreach (ExternalTransmitterViewModel viewModel in list.Select(item => new ExternalTransmitterViewModel(item)).OrderBy(tr => tr.Transmitter.CommProtTransmitter.Id)) {
                TransmitterList.Add(viewModel);
            }
        }

        public TorvivanBindingList<ExternalTransmitterViewModel> TransmitterList {
            get { return _transmitterList; }
        }

        public ICommand Reset {
            get {
                // Created on first access and cached, so every caller gets the same command
                // instance.
                if (_reset == null)
                    _reset = new RelayCommand(a => reset(), (b) => canReset());
                return _reset;
            }
        }

        private void reset() {
            // Must run before readInputs, which only appends; without it every transmitter would
            // appear twice after a reset.
            TransmitterList.Clear();
            // The reread happens only when a device is present, and the refill then reads the
            // updated collection.
            if (null != Device) Device.RereadExternalTransmitters();
            readInputs();
        }

        /// <summary>
        /// Returning true keeps the Reset command enabled at all times.
        /// </summary>
        private bool canReset() {
            return true;
        }
    }
}
