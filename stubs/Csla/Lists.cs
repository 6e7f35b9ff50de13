// Stand-in for the CSLA list base classes (not served by NuGet): lists that are read-only to
// their callers while IsReadOnly is set.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Csla.Core
{
    public interface IReportTotalRowCount
    {
        int TotalRowCount { get; }
    }

    [Serializable]
    public abstract class ReadOnlyBindingList<C> : BindingList<C>
    {
        public bool IsReadOnly { get; protected set; } = true;

        protected override void InsertItem(int index, C item)
        {
            CheckReadOnly();
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, C item)
        {
            CheckReadOnly();
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            CheckReadOnly();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            CheckReadOnly();
            base.ClearItems();
        }

        private void CheckReadOnly()
        {
            if (IsReadOnly)
                throw new NotSupportedException("A lista é somente leitura.");
        }
    }
}

namespace Csla
{
    [Serializable]
    public abstract class ReadOnlyListBase<T, C> : Core.ReadOnlyBindingList<C> where T : ReadOnlyListBase<T, C>
    {
    }

    [Serializable]
    public abstract class NameValueListBase<K, V> : Core.ReadOnlyBindingList<NameValueListBase<K, V>.NameValuePair>
    {
        [Serializable]
        public class NameValuePair
        {
            public NameValuePair(K key, V value)
            {
                Key = key;
                Value = value;
            }

            public K Key { get; }

            public V Value { get; }
        }
    }

    /// <summary>A view over the given list.</summary>
    public class SortedBindingList<T> : Collection<T>
    {
        /// <summary>
        /// This stub keeps the list's own order and offers no sorting, unlike CSLA's
        /// SortedBindingList, whose ApplySort orders the view.
        /// </summary>
        public SortedBindingList(IList<T> list) : base(list)
        {
        }
    }
}
