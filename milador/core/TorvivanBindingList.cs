using System;
using System.ComponentModel;

namespace milador.core
{
    public delegate void ItemRemovingEventHandler(object sender, ItemRemovingEventArgs args);

    /// <summary>
    /// Arguments of ItemRemoving: the item that is about to leave the list.
    /// </summary>
    public class ItemRemovingEventArgs : EventArgs
    {
        public ItemRemovingEventArgs(object removedItem)
        {
            RemovedItem = removedItem;
        }

        public object RemovedItem { get; private set; }
    }

    /// <summary>
    /// BindingList that also raises ItemRemoving before an item is removed, because ListChanged
    /// with ItemDeleted no longer carries the removed item. Clear raises it for every item.
    /// </summary>
    public class TorvivanBindingList<T> : BindingList<T>
    {
        public event ItemRemovingEventHandler ItemRemoving;

        /// <summary>
        /// With AllowRemove false, BindingList refuses the removal, so no event is raised for it.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            if (AllowRemove)
                OnItemRemoving(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            if (ItemRemoving != null)
            {
                T[] items = new T[Count];
                CopyTo(items, 0);
                foreach (T item in items)
                    OnItemRemoving(item);
            }
            base.ClearItems();
        }

        protected virtual void OnItemRemoving(T item)
        {
            ItemRemovingEventHandler handler = ItemRemoving;
            if (handler != null)
                handler(this, new ItemRemovingEventArgs(item));
        }
    }
}
