using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Control that holds 6 containers for all quest slots.
    /// </summary>
    public class QuestersControl : Control
    {
        /// <summary>
        /// Array of six quester controls.
        /// </summary>
        private QuesterControl[] _questers = new QuesterControl[6];
        /// <summary>
        /// Data for quest sessions.
        /// </summary>
        private QuestInfo _questInfo;
        /// <summary>
        /// Containig gameobject that holds all questers.
        /// </summary>
        public RectTransform questersContent;
        /// <summary>
        /// Prefab to be instantiated.
        /// </summary>
        public QuesterControl questerPrefab;
        /// <summary>
        /// Gets the questers array.
        /// </summary>
        public QuesterControl[] questers
        {
            get
            {
                return _questers;
            }
        }
        /// <summary>
        /// Gets or sets the quest info data.
        /// </summary>
        public QuestInfo questInfo
        {
            get
            {
                return _questInfo;
            }
            set
            {
                _questInfo = value;
                UpdateUI();
            }
        }

        /// <summary>
        /// Start this instance.
        /// </summary>
        protected override void Start()
        {
            base.Start();
        }
     
        /// <summary>
        /// Updates the UI.
        /// </summary>
        private void UpdateUI()
        {
            // Always fills all six slots, indexed 0 to 5. Slots are created once and reused on
            // later updates.
            for (int i = 0; i <= 5; i++)
            {
                if (_questers[i] == null)
                {
                    _questers[i] = Control.Clone<QuesterControl>(questerPrefab, false);
                    _questers[i].SetParent(questersContent);
                    _questers[i].questerIndex = i;
                }
                // A new slot gets the data assigned. An existing slot is only told to refresh, so
                // its data is not replaced here.
                if(_questers[i].data == null)
                {
                    _questers[i].data = questInfo;
                }
                else
                {
                    _questers[i].UpdateUI();
                }
            }
        }    
        /// <summary>
        /// Raises the destroy event.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
