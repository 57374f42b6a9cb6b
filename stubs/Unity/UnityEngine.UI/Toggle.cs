// Stand-in for Unity's UnityEngine.UI.Toggle: isOn fires onValueChanged when it changes; a click flips it.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleGroup m_Group;

        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>An enabled toggle belongs to its group's list, as in Unity.</summary>
        public ToggleGroup group
        {
            get { return m_Group; }
            set
            {
                if (m_Group != null)
                {
                    m_Group.UnregisterToggle(this);
                }
                m_Group = value;
                JoinGroup();
            }
        }

        /// <summary>
        /// A change fires onValueChanged. In a group that may not be left empty, the last toggle on
        /// stays on; turning one on turns the others off.
        /// </summary>
        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (!value && m_IsOn && m_Group != null && !m_Group.allowSwitchOff && !m_Group.AnyOtherToggleOn(this))
                {
                    return;
                }
                if (m_IsOn == value)
                {
                    return;
                }
                m_IsOn = value;
                if (m_IsOn && m_Group != null)
                {
                    m_Group.NotifyToggleOn(this);
                }
                onValueChanged.Invoke(m_IsOn);
            }
        }

        /// <summary>A left click (or a click with no data) on an active, interactable toggle flips isOn.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            isOn = !isOn;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            JoinGroup();
        }

        protected override void OnDisable()
        {
            if (m_Group != null)
            {
                m_Group.UnregisterToggle(this);
            }
            base.OnDisable();
        }

        private void JoinGroup()
        {
            if (m_Group != null && IsActive())
            {
                m_Group.RegisterToggle(this);
                if (m_IsOn)
                {
                    m_Group.NotifyToggleOn(this);
                }
            }
        }
    }
}
