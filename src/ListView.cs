using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// A scrolling list with one item control per data object. Each item is cloned from itemPrefab
    /// and parented under content, in list order. One item at most is selected; onObjectSelected
    /// fires whenever an item is selected (again or anew) and whenever the selection is cleared.
    /// </summary>
    public class ListView : Control
    {
        public SelectableObjectControl itemPrefab;
        public RectTransform content;
        public ScrollRect scrollRect;

        public event Action onObjectSelected;

        List<SelectableObjectControl> _items = new List<SelectableObjectControl>();
        SelectableObjectControl _selectedItem;

        /// <summary>
        /// The data of every item, in list order. It reads the live list, so the list must not be
        /// changed while this is enumerated.
        /// </summary>
        public IEnumerable<object> Items
        {
            get
            {
                foreach (var item in _items)
                {
                    yield return item.data;
                }
            }
        }

        public int ItemCount
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Data of the selected item, or null. Setting it selects the item holding that data, or
        /// clears the selection when no item holds it.
        /// </summary>
        public object SelectedObject
        {
            get
            {
                return _selectedItem != null ? _selectedItem.data : null;
            }
            set
            {
                var item = FindItem(value);
                if (item == _selectedItem)
                {
                    return;
                }

                if (item != null)
                {
                    item.selected = true;
                }
                else
                {
                    var old = _selectedItem;
                    _selectedItem = null;
                    old.selected = false;
                    FireObjectSelected();
                }
            }
        }

        RectTransform itemParent
        {
            get
            {
                if (content != null) return content;
                if (scrollRect != null && scrollRect.content != null) return scrollRect.content;
                return rectTransform;
            }
        }

        public void AddItem(object data)
        {
            _items.Add(CreateItem(data));
        }

        public void InsertItem(object data, int index)
        {
            _items.Insert(Mathf.Clamp(index, 0, _items.Count), CreateItem(data));
            ReorderChildren();
        }

        public void DeleteItem(object data)
        {
            var item = FindItem(data);
            if (item != null)
            {
                _items.Remove(item);
                RemoveItem(item);
            }
        }

        public void DeleteAll()
        {
            foreach (var item in _items)
            {
                RemoveItem(item);
            }
            _items.Clear();
        }

        public bool HasItem(Predicate<object> match)
        {
            return _items.Exists(i => match(i.data));
        }

        /// <summary>
        /// Sorts the items by their data (ties keep their order) and reorders the children to match.
        /// </summary>
        public void SortItems(Comparison<object> comparison)
        {
            _items = _items.OrderBy(i => i.data, Comparer<object>.Create(comparison)).ToList();
            ReorderChildren();
        }

        /// <summary>
        /// Redraws every item.
        /// </summary>
        public void UpdateList()
        {
            foreach (var item in _items)
            {
                item.UpdateUI();
            }
        }

        /// <summary>
        /// Scrolls so the item holding data comes into view.
        /// </summary>
        public void FocusOnItem(object data)
        {
            var item = FindItem(data);
            if (item == null || scrollRect == null)
            {
                return;
            }

            float position = _items.Count > 1 ? (float)_items.IndexOf(item) / (_items.Count - 1) : 0f;
            if (scrollRect.horizontal)
            {
                scrollRect.horizontalNormalizedPosition = position;
            }
            if (scrollRect.vertical)
            {
                scrollRect.verticalNormalizedPosition = 1f - position;
            }
        }

        public void DisableScroll()
        {
            if (scrollRect != null)
            {
                scrollRect.horizontal = false;
                scrollRect.vertical = false;
            }
        }

        SelectableObjectControl FindItem(object data)
        {
            if (data == null)
            {
                return null;
            }
            return _items.Find(i => Equals(i.data, data));
        }

        SelectableObjectControl CreateItem(object data)
        {
            var item = Clone(itemPrefab);
            item.SetParent(itemParent);
            item.data = data;
            item.onSelectionSet += OnItemSelectionSet;
            return item;
        }

        void RemoveItem(SelectableObjectControl item)
        {
            item.onSelectionSet -= OnItemSelectionSet;
            if (item == _selectedItem)
            {
                _selectedItem = null;
            }
            Destroy(item);
        }

        void ReorderChildren()
        {
            foreach (var item in _items)
            {
                item.transform.SetAsLastSibling();
            }
        }

        void OnItemSelectionSet(SelectableObjectControl item)
        {
            if (item.selected)
            {
                if (_selectedItem != item)
                {
                    var old = _selectedItem;
                    _selectedItem = item;
                    if (old != null)
                    {
                        old.selected = false;
                    }
                }
                FireObjectSelected();
            }
            else if (item == _selectedItem)
            {
                _selectedItem = null;
                FireObjectSelected();
            }
        }

        void FireObjectSelected()
        {
            if (onObjectSelected != null)
            {
                onObjectSelected();
            }
        }
    }
}
