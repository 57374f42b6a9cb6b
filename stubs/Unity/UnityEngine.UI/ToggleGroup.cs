// Stand-in for Unity's UnityEngine.UI.ToggleGroup: at most one of its toggles is on.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> m_Toggles = new List<Toggle>();

        [field: SerializeField] public bool allowSwitchOff { get; set; }

        public void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
            {
                m_Toggles.Add(toggle);
            }
        }

        public void UnregisterToggle(Toggle toggle)
        {
            m_Toggles.Remove(toggle);
        }

        /// <summary>Turns every other toggle of the group off.</summary>
        public void NotifyToggleOn(Toggle toggle)
        {
            // Unity throws for a toggle that is not in the group. This stub turns the others off
            // for any toggle passed.
            foreach (Toggle other in m_Toggles.ToArray())
            {
                if (other != toggle && other.isOn)
                {
                    other.isOn = false;
                }
            }
        }

        internal bool AnyOtherToggleOn(Toggle toggle)
        {
            return m_Toggles.Exists(t => t != toggle && t.isOn);
        }
    }
}
