/*
 * Keeps a title that raises change notification through SetNotifyValue and a single entry
 * collection filled through Add; the collection instance never changes, so a binding to Entries
 * stays valid and sees each added entry.
 */
using System.Collections.ObjectModel;
using milador.core;

namespace milador.evvodor.controls.model
{
    /// <summary>
    /// A titled list of entries shown by the device problem panel (DeviceProblemControlViewModel.Topics).
    /// </summary>
    public class EnumerationTopic : PropertyNotificationObject
    {
        private string _title;
        private readonly ObservableCollection<string> _entries = new ObservableCollection<string>();

        /// <summary>
        /// Leaves the title null until Title is set.
        /// </summary>
        public EnumerationTopic()
        {
        }

        public EnumerationTopic(string title)
        {
            _title = title;
        }

        public string Title
        {
            get { return _title; }
            set { SetNotifyValue(ref _title, value); }
        }

        public ObservableCollection<string> Entries
        {
            get { return _entries; }
        }

        public void Add(string entry)
        {
            _entries.Add(entry);
        }
    }
}
