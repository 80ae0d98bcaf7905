using System;

namespace milador.evvodor.connection
{
    /// <summary>
    /// This class contains the event args for an event.
    /// The event-occurrence is that the selected item of a list has been changed.
    /// This event-occurrence can be cause outside, if the user selected an other
    /// item of the list. 
    /// </summary>
    public class SelectedItemChangedArgs : EventArgs
    {
        /// <summary>
        /// The items are stored as plain objects, so handlers must cast them to the list's element
        /// type and be ready for null when nothing was or is selected.
        /// </summary>
        private readonly object _oldItem;
        private readonly object _newItem;

        /// <summary>
        /// Constructor of the SelectedItemChangedArgs class.
        /// sets the private fields from the given arguments.
        /// </summary>
        /// <param name="oldItem">
        /// The item which was the selected element in the list before the selection has been changed
        /// </param>
        /// <param name="newItem">
        /// The item which was the selected element in the list after the selection has been changed
        /// </param>
        public SelectedItemChangedArgs(object oldItem, object newItem)
        {
            // Both values are fixed at construction; the args cannot be changed after the event is
            // raised.
            _oldItem = oldItem;
            _newItem = newItem;
        }

        /// <summary>
        /// gets the old item, which bean the selected element in the list before the 
        /// selection has been changed.
        /// </summary>
        public object OldItem
        {
            get { return _oldItem; }
        }

        /// <summary>
        /// gets the new item, which is the selected element in the list after the selection has been changed.
        /// </summary>
        public object NewItem
        {
            get { return _newItem; }
        }
    }
}
