using System.Collections.ObjectModel;
using milador.evvodor.viewTypes;

namespace milador.evvodor.controls.connection
{
    /// <summary>
    /// Tree item of a location: a named group of devices on one port. The name lives only in the
    /// application (and in a saved topology); it is edited in place in the tree.
    /// </summary>
    public class LocationViewModel : TopologyItemViewModel
    {
        private const string _defaultNameKey = "location.default.name";

        private readonly ObservableCollection<DeviceViewModel> _devices = new ObservableCollection<DeviceViewModel>();
        private string _locationName;
        private bool _isEditingLocationName;

        public LocationViewModel(string locationName)
        {
            _locationName = locationName;
        }

        /// <summary>
        /// Name of a location a scan creates: the translation of "location.default.name", or
        /// "Location" without one.
        /// </summary>
        public static string DefaultLocationName
        {
            get
            {
                string name = new CultureAwareString(_defaultNameKey).StringRepresentation;
                return string.IsNullOrEmpty(name) || name == _defaultNameKey ? "Location" : name;
            }
        }

        public string LocationName
        {
            get { return _locationName; }
            set { SetNotifyValue(ref _locationName, value); }
        }

        public ObservableCollection<DeviceViewModel> Devices
        {
            get { return _devices; }
        }

        /// <summary>
        /// True while the name is edited in place: the tree shows the edit box instead of the
        /// text. Set by the view to start editing; CommitNameChange and LockLocationName end it.
        /// </summary>
        public bool IsEditingLocationName
        {
            get { return _isEditingLocationName; }
            set { SetNotifyValue(ref _isEditingLocationName, value); }
        }

        /// <summary>
        /// Takes the typed name (trimmed; a blank name keeps the old one) and ends editing.
        /// </summary>
        public void CommitNameChange(string newName)
        {
            string name = newName == null ? null : newName.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                LocationName = name;
            }
            LockLocationName();
        }

        /// <summary>
        /// Ends editing without taking any input.
        /// </summary>
        public void LockLocationName()
        {
            IsEditingLocationName = false;
        }
    }
}
