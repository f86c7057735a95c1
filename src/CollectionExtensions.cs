using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LantaDor
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Makes a bound collection equal to the new list in place: only the items that differ are
        /// replaced, added or removed, so views keep their collection.
        /// </summary>
        public static void UpdateData<T>(this ObservableCollection<T> collection, IList<T> newItems)
        {
            for (int i = 0; i < newItems.Count; i++)
            {
                if (i >= collection.Count)
                    collection.Add(newItems[i]);
                else if (!Equals(collection[i], newItems[i]))
                    collection[i] = newItems[i];
            }
            while (collection.Count > newItems.Count)
                collection.RemoveAt(collection.Count - 1);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
