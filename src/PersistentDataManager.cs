/*
 * Keeps hero and tavern-customer AI state and camera positions so they can be restored onto newly
 * created AI objects and cameras. Saves copy the given dictionary. Each hero or customer load
 * hands the saved state to the new AI and removes it, so one entry restores only once. Init must
 * run first: it records the tavern's prefab level and subscribes to modifier changes, and when
 * that level changes all saved data is dropped. With enable off, saves and LoadCamera do nothing,
 * and LoadHero and LoadTavernCustomer return false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    public class PersistentDataManager : MonoBehaviour
    {
        /// <summary>
        /// A snapshot of one camera's local position, scale and target zoom.
        /// </summary>
        private class CameraState
        {
            public Vector3 localPos;
            public Vector3 localScale;
            public float size;
        }
        private Dictionary<string, HeroQuestAI> _heroes;
        private Dictionary<string, TavernCustomerAI> _tavernCustomers;
        private Dictionary<string, CameraState> _camStates = new Dictionary<string, CameraState>();
        private long _tavernLvl;
        /// <summary>
        /// Caching is on by default. When it is off, loads find nothing, so callers build fresh
        /// state.
        /// </summary>
        private bool _enable = true;   // disabling caching will reload ai
        
        public bool enable
        {
            get { return _enable; }
            set { _enable = value; }
        }

        public Dictionary<string, TavernCustomerAI> SavedTavernCustomers
        {
            get { return _tavernCustomers; }
        }

        /// <summary>
        /// Requires Game.instance.user and its City to exist. The tavern level recorded here is the
        /// baseline OnModifierChange compares against.
        /// </summary>
        public void Init()
        {
            // track changes to tavern
            _tavernLvl = GetPrefabLevel(Game.instance.user.City.GetImprovementData("tavern"));

            Game.instance.user.Modifier.onChange += OnModifierChange;
        }

        /// <summary>
        /// Unsubscribes so the modifier's event doesn't keep calling a destroyed component. The
        /// checks cover the game or user being gone first.
        /// </summary>
        private void OnDestroy()
        {
            if (Game.instance != null && Game.instance.user != null)
            {
                Game.instance.user.Modifier.onChange -= OnModifierChange;
            }
        }

        private void OnModifierChange(object sender, CallbackArg e)
        {
            var tavern = Game.instance.user.City.GetImprovementData("tavern");

            // if tavern has been upgraded we need to reload objects, clear all saved data
            if (_tavernLvl != GetPrefabLevel(tavern))
            {
                // The new level becomes the baseline, so data is cleared only once per level
                // change.
                _tavernLvl = GetPrefabLevel(tavern);
                if (_heroes != null)
                {
                    _heroes.Clear();
                }
                if (_tavernCustomers != null)
                {
                    _tavernCustomers.Clear();
                }
                if (_camStates != null)
                {
                    _camStates.Clear();
                }
            }
        }

        private int GetPrefabLevel(ImprovementData tavern)
        {
            // Integer division groups tavern levels by fourteen: levels 0–13 give 1, and 14–27
            // give 2.
            return ((tavern.level / 14) + 1);
        }

        public void SaveTavernCustomers(Dictionary<string, TavernCustomerAI> tavernCustomers)
        {
            if (!_enable)
                return;

            // The dictionary is copied, so later changes to the caller's dictionary don't alter
            // the saved set. The AI objects inside are shared, not copied.
            _tavernCustomers = new Dictionary<string, TavernCustomerAI>(tavernCustomers);
        }

        public void SaveHeroes(Dictionary<string, HeroQuestAI> heroes)
        {
            if (!_enable)
                return;
            
            _heroes = new Dictionary<string, HeroQuestAI>(heroes);
        }

        /// <summary>
        /// Returns true only when a saved state existed and was applied.
        /// </summary>
        public bool LoadHero(string name, HeroQuestAI heroAi)
        {
            if (!_enable)
                return false;

            // return loaded prefab
            if (_heroes == null || !_heroes.ContainsKey(name))
                return false;
            
            // The entry is removed after loading, so a second load of the same name returns false.
            heroAi.Load(_heroes[name]);
            _heroes.Remove(name);
            return true;
        }

        public bool LoadTavernCustomer(string name, TavernCustomerAI tavernCustomer)
        {
            if (!_enable)
                return false;

            // return loaded prefab
            if (_tavernCustomers == null ||
                !_tavernCustomers.ContainsKey(name))
                return false;

            tavernCustomer.Load(_tavernCustomers[name]);
            _tavernCustomers.Remove(name);
            return true;
        }

        public void SaveCamera(string id, IsoCamera cam)
        {
            if (!_enable)
                return;

            // Replaces any earlier state saved under this id.
            _camStates[id] = new CameraState();
            var state = _camStates[id];
            state.localPos = cam.transform.localPosition;
            state.localScale = cam.transform.localScale;
            // Stores the camera's wanted zoom rather than its current orthographic size.
            state.size = cam.wantedZoom;
        }

        public void LoadCamera(string id, IsoCamera cam)
        {
            if (!_enable)
                return;

            if (!_camStates.ContainsKey(id))
                return;

            var state = _camStates[id];
            cam.transform.localPosition = state.localPos;
            cam.transform.localScale = state.localScale;
            cam.camera.orthographicSize = state.size;
            // Sets the orthographic size directly, then passes the same zoom and the saved x and y
            // as the camera's wanted zoom and position.
            cam.SetWantedZoomAndPosition(state.size, state.localPos.x, state.localPos.y);
        }
    }
}
