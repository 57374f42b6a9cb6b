/*
 * Shows a detail panel for one worker. Assigning the worker property fills the text fields from
 * game text and dialog lookups, rebuilds the discipline entries, and starts an async load of the
 * worker's detail-card body, which is parented under a holder once loaded. While a skeleton is
 * present, Update switches it to "idle2" after a random delay, and a Complete handler returns it
 * to "idle". Exiting destroys the body, hides the panel and fires onClosing, and OnDestroy unloads
 * the reference and removes the button listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using Spine.Unity;
using Spine;  

namespace Bellanor
{
    public class WorkerDescriptionControl : Control
    {
        // Exposed in Inspector
        public RectTransform workerDescriptionPanel;
        public RectTransform disciplinesContent;
        public TextMeshProUGUI workerName;
        public TextMeshProUGUI workerProfession;
        public TextMeshProUGUI workerDescription;
        public TextMeshProUGUI workerDisciplines;
        public TextMeshProUGUI workerPointsPerLevel;
        public TextMeshProUGUI pointsPerLevel;

        public RectTransform workerPrefabHolder;
        
        public ButtonController exitButton;
        public ButtonController clickCatcher;

        public WorkerDisciplineControl workerDisciplinePrefab;

        public Action onClosing;
        
        
        private Worker _worker;
        private SkeletonAnimation _skeletonAnim;
        private float _idleTimerAnim;
        private float _randomAnimTimerInterval;

        private LoadingReference _bodyReference;

        /// <summary>
        /// Each assignment rebuilds text, disciplines and body from the new value, so assigning the
        /// same worker again repeats the async load.
        /// </summary>
        public Worker worker { 
            get { return _worker; } 
            set
            { 
                this._worker = value;
                UpdateWorkerDescription ();
                UpdateWorkerDisciplines ();
                UpdateWorkerChibi ();
            }
        }

        protected override void Start()
        {
            base.Start ();
            // Integer Random.Range excludes its maximum, so the first switch waits 5 to 9 seconds
            // and later ones wait 8 to 14.
            _randomAnimTimerInterval = UnityEngine.Random.Range (5, 10);
            clickCatcher.onClick.AddListener(OnExit);
            exitButton.onClick.AddListener (OnExit);
        }

        protected override void OnDestroy ()
        {
            base.OnDestroy ();
            UnloadBody ();
            clickCatcher.onClick.RemoveListener(OnExit);
            exitButton.onClick.RemoveListener (OnExit);
        }

        private void Update()
        {
            if (_skeletonAnim != null) {
                _idleTimerAnim += Time.deltaTime;
                // The timer resets only when a switch happens, so while "idle2" is current it
                // keeps growing without effect.
                if (_idleTimerAnim > _randomAnimTimerInterval) {
                    if (_skeletonAnim.AnimationName != "idle2") {
                        _skeletonAnim.AnimationName = "idle2";
                        _skeletonAnim.Reset ();
                        // AnimComplete removes itself once it has switched back to "idle".
                        _skeletonAnim.state.Complete += AnimComplete;
                        _randomAnimTimerInterval = UnityEngine.Random.Range(8, 15);
                        _idleTimerAnim = 0;
                    }
                }
            }
        }

        void UpdateWorkerDescription()
        {
            workerName.text = worker.data.name;
            workerProfession.text = Game.instance.text.GetText ("worker");
            // The dialog key is the worker Uid plus a suffix, e.g. Uid "w1" gives
            // "w1_description".
            workerDescription.text = Game.instance.data.GetDialog (worker.Uid + "_description");
            workerDisciplines.text = Game.instance.text.GetText ("starting_disciplines");
            workerPointsPerLevel.text = Game.instance.text.GetText ("points_per_level");
            pointsPerLevel.text = worker.data.pointsPerLevel.ToString();
        }

        void UpdateWorkerDisciplines()
        {
            // Only disciplines with a level above zero get an entry; existing entries are cleared
            // before the clones for this worker are added.
            Utils.DestroyChildren (disciplinesContent);
            foreach (var d in worker.Disciplines) 
            {
                if (d.Value > 0)
                {
                    WorkerDisciplineControl disciplineControl = Control.Clone(workerDisciplinePrefab);
                    disciplineControl.disciplineImage.sprite = Game.instance.assets.GetTexture (d.Key);
                    disciplineControl.disciplineLevel.text = d.Value.ToString ();
                    disciplineControl.SetParent (disciplinesContent);
                    // Entries are named from the worker Uid followed by the discipline key.
                    disciplineControl.gameObject.name = worker.Uid + d.Key;
                }
            }
        }

        void UpdateWorkerChibi()
        {
            // The asset key is the Uid plus "DetailCard", e.g. "w1DetailCard".
            var workerSkeleton = worker.Uid + "DetailCard";
            // Unloading first detaches OnLoadBody from any previous reference, so a result from an
            // earlier load cannot attach a second body.
            UnloadBody ();
            _bodyReference = new LoadingReference ();
            _bodyReference.OnAsyncResult += OnLoadBody;
            _bodyReference.LoadAsync(workerSkeleton, typeof(GameObject));
        }

        void OnLoadBody(LoadResult result)
        {
            if (result == LoadResult.OK) {
                GameObject bodyObject = _bodyReference.Instanciate<GameObject>();
                // The skeleton is searched in the children of the instantiated body, and Update
                // only runs its timer once this is set.
                _skeletonAnim = bodyObject.GetComponentInChildren<SkeletonAnimation>();
                if (bodyObject != null) {
                    // Passing false keeps the prefab's local position, rotation and scale under
                    // the holder.
                    bodyObject.transform.SetParent( this.workerPrefabHolder.transform, false);
                    bodyObject.name = _bodyReference.name;
                }
            }
        }

        void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            // Reset follows the name change, as in Update, so the new animation starts.
            _skeletonAnim.AnimationName = "idle";
            _skeletonAnim.Reset ();
            state.Complete -= AnimComplete;
        }

        private void UnloadBody()
        {
            // After the first call the reference is null, so repeated calls do nothing.
            if (_bodyReference != null)
            {
                _bodyReference.OnAsyncResult -= OnLoadBody;
                _bodyReference.Unload ();
                _bodyReference = null;
            }
        }

        private void OnExit()
        {
            Utils.DestroyChildren (workerPrefabHolder);
            // Clearing the skeleton stops Update from driving the body that was just destroyed.
            _skeletonAnim = null;
            workerDescriptionPanel.gameObject.SetActive (false);
            Utils.Fire (this.onClosing);
        }
    }
}
