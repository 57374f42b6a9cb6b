using System;

namespace Bellanor
{
    /// <summary>
    /// An ObjectControl that can be selected, as a list item. Subclasses select themselves from
    /// their own button (selected = true). OnSelectedChange runs when the state changes; the owning
    /// ListView hears every selection, also a repeated one, and every change.
    /// </summary>
    public class SelectableObjectControl : ObjectControl
    {
        bool _selected;

        /// <summary>
        /// Raised when selected is set to true, or changes to false.
        /// </summary>
        internal event Action<SelectableObjectControl> onSelectionSet;

        public bool selected
        {
            get
            {
                return _selected;
            }
            set
            {
                bool changed = _selected != value;
                _selected = value;

                if (changed)
                {
                    OnSelectedChange();
                }

                if ((changed || value) && onSelectionSet != null)
                {
                    onSelectionSet(this);
                }
            }
        }

        protected virtual void OnSelectedChange()
        {
        }
    }
}
