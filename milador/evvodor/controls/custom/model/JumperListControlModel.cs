/*
 * Exposes the device's jumper states as view models for the jumper list control, with two
 * localized captions. The constructor pairs the caption keys with property names, then builds one
 * JumperViewModel for each JumperState. The list is loaded only once, and nothing here reloads it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using milador.core;
using milador.evvodor.connection.model;
using milador.evvodor.controls.model;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.custom.model {
    public class JumperListControlModel : ACustomControlModel {
        private string _labelSec;
        private string _labelButtonSave;
        private readonly List<JumperViewModel> _jumperList = new List<JumperViewModel>();

        public JumperListControlModel(string name, bool baseVisibility) : base(name, baseVisibility) {
            AddLocalizedString("jumper.label.sec", "LabelSec");
            AddLocalizedString("jumper.save", "LabelButtonSave");
            loadJumperList();
        }

        public string LabelSec {
            get { return _labelSec; }
            set { SetNotifyValue(ref _labelSec, value); }
        }

        public string LabelButtonSave {
            get { return _labelButtonSave; }
            set { SetNotifyValue(ref _labelButtonSave, value); }
        }

        protected override void dispose() {}

        public override ACustomControlFactory GetNewFactory() {
            return new JumperList();
        }

        /// <summary>
        /// Each read returns a read-only wrapper over the internal list, so callers cannot add or
        /// remove entries.
        /// </summary>
        public ReadOnlyCollection<JumperViewModel> JumperList {
            get { return _jumperList.AsReadOnly(); }
        }

        private void loadJumperList() {
            // No sorting is applied, so the view models follow the device's jumper order.
            ReadOnlyCollection<JumperState> list = Device.Jumpers;
            foreach (JumperState state in list) {
                var add = new JumperViewModel(state);
                _jumperList.Add(add);
            }
        }
    }
}
