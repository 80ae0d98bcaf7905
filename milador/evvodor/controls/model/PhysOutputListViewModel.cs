using System.Windows.Input;
using milador.core;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// What PhysOutputListControl shows: one row per output of the device, the probe column
    /// switch (ShowProbeId attribute) and the command that reads the outputs again.
    /// </summary>
    public class PhysOutputListViewModel : PropertyNotificationObject
    {
        public bool ProbeIdColumnVisible { get; set; }

        public ICommand ResetCommand { get; set; }

        public TorvivanBindingList<PhysOutputViewModel> PhysOutputViewModels { get; set; }
    }
}
