namespace Bellanor
{
    /// <summary>
    /// A control that shows one data object. Setting data calls OnDataChanged, then redraws through
    /// UpdateUI (OnUpdateUI). A control made with Clone is initialized already, so it redraws at
    /// once. Until Initialize has run, UpdateUI only marks a redraw as due, made in the first
    /// LateUpdate after Start; once the control is shut down, UpdateUI does nothing.
    /// </summary>
    public class ObjectControl : Control
    {
        object _data;
        bool _updatePending;

        public virtual object data
        {
            get
            {
                return _data;
            }
            set
            {
                var oldValue = _data;
                _data = value;
                OnDataChanged(oldValue, value);
                UpdateUI();
            }
        }

        public void UpdateUI()
        {
            if (isShutDown)
            {
                return;
            }

            if (!initialized)
            {
                _updatePending = true;
                return;
            }

            _updatePending = false;
            OnUpdateUI();
        }

        protected virtual void OnDataChanged(object oldValue, object newValue)
        {
        }

        protected virtual void OnUpdateUI()
        {
        }

        void LateUpdate()
        {
            if (_updatePending)
            {
                UpdateUI();
            }
        }
    }
}
