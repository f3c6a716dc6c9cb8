/*
 * ObservableCollection that can add many items with a single change notification. AddRange writes
 * straight to the underlying Items list, which raises nothing per item. It then raises the Count
 * property event, the indexer property event and one Reset event. Reset(range) clears the list and
 * refills it the same way.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BinderApp.Helpers
{
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        public ObservableRangeCollection()
            : base()
        { }

        public ObservableRangeCollection(IEnumerable<T> collection)
            : base(collection)
        { }

        public ObservableRangeCollection(List<T> list)
            : base(list)
        { }

        /// <summary>
        /// Raises Reset so that bound views re-read the whole list, for example after the data
        /// inside an item has changed.
        /// </summary>
        public void NotifyItemChanged()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range)
            {
                Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // This Reset event is raised even when range is empty.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Reset(IEnumerable<T> range)
        {
            Items.Clear();
            AddRange(range);
        }
    }
}
