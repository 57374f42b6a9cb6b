/*
 * Shows one discipline row of a worker and lets the player stage point changes for it before they
 * are sent. The row keeps two values: the worker's saved level and a pending level that the add
 * and remove buttons move. Every add or remove fires a callback, so the parent panel can adjust
 * the shared pool of free points that this row reads back through freeDiscipline. Holding a button
 * instead of tapping it repeats the step from Update at a fixed rate. A change reported by the
 * worker drops any pending change and reloads the saved level.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class DetailWorkerDisciplineControl : Control
    {
        /// <summary>
        /// Raised after each staged point is added or removed; the parent panel uses these to move
        /// points between its free pool and this row.
        /// </summary>
        public System.Action onDisciplineAdd { get; set; }
        public System.Action onDisciplineRemove { get; set; }

        public string description { get; set; }

        public Button addButton;
        public LongPress addLongPress;
        public Button removeButton;
        public LongPress removeLongPress;
        public Image addBackground;
        public Image removeBackground;

        public ImageLoader disciplineImage;
        public TextMeshProUGUI disciplineLevel;
        public TextMeshProUGUI disciplineName;

        public Material desaturate;
        private Material _desaturate;
        public Color disabledColor;

        public Material positiveMat;
        public Material normalMat;

        public Image background;
        public Material UI_Med;
        public Material UI_Light;

        public TooltipControl tooltipPrefab;
        public Button tooltipButton;
        public Button disciplineImageTooltipButton;

        private Worker _worker;
        /// <summary>
        /// The worker and discipline setters each load the saved level only once the other one is
        /// already set, so they can be assigned in either order; the level is loaded and the row
        /// drawn when the second one arrives.
        /// </summary>
        public Worker worker
        {
            get
            {
                return _worker;
            }
            set
            {
                _worker = value;
                if (!string.IsNullOrEmpty(discipline))
                {
                    _startingDiscipline = worker.GetDiscipline(discipline);
                    _currentDiscipline = _startingDiscipline;
                    UpdateUI();
                }
            }
        }

        private string _discipline;
        public string discipline
        {
            get
            {
                return _discipline;
            }
            set
            {
                _discipline = value;
                if (worker != null)
                {
                    _startingDiscipline = worker.GetDiscipline(_discipline);
                    _currentDiscipline = _startingDiscipline;
                    UpdateUI();
                }
            }
        }

        /// <summary>
        /// Saved level read from the worker; only a worker change or a new worker or discipline
        /// resets it.
        /// </summary>
        private long _startingDiscipline;
        public long startingDiscipline
        {
            get
            {
                return _startingDiscipline;
            }
        }

        /// <summary>
        /// Pending level; it stays at or above the saved level because removal stops at that floor.
        /// </summary>
        private long _currentDiscipline;
        public long currentDiscipline
        {
            get
            {
                return _currentDiscipline;
            }
        }

        public DetailWorkerDisciplinesControl disciplinesControl { get; set; }
        /// <summary>
        /// Read from the parent on every use, so disciplinesControl must be set before the first
        /// UpdateUI.
        /// </summary>
        public long freeDiscipline
        {
            get
            {
                return disciplinesControl.freeDisciplines;
            }
        }

        /// <summary>
        /// Long-press timing: _timer counts seconds held and _lastTimer marks how much of that time
        /// has already been turned into points.
        /// </summary>
        private float _timer = 0f;
        private float _lastTimer = 0f;
        private bool _addLongPress = false;
        private bool _removeLongPress = false;
        private float _pointsPerSeconds = 10;

        /// <summary>
        /// worker must be assigned before Start runs, since its callback context is used here
        /// without a null check.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            worker.callbackContext.onChanges += OnWorkerChange;

            addButton.onClick.AddListener(OnAddDiscipline);
            addLongPress.onLongPressStart += OnAddLongPressStart;
            addLongPress.onLongPressEnd += OnAddLongPressEnd;

            removeLongPress.onLongPressStart += OnRemoveLongPressStart;
            removeLongPress.onLongPressEnd += OnRemoveLongPressEnd;
            removeButton.onClick.AddListener(OnRemoveDiscipline);

            tooltipButton.onClick.AddListener(OnTooltip);
            disciplineImageTooltipButton.onClick.AddListener(OnTooltip);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _desaturate = null;

            worker.callbackContext.onChanges -= OnWorkerChange;

            addButton.onClick.RemoveListener(OnAddDiscipline);
            addLongPress.onLongPressStart -= OnAddLongPressStart;
            addLongPress.onLongPressEnd -= OnAddLongPressEnd;

            removeLongPress.onLongPressStart -= OnRemoveLongPressStart;
            removeLongPress.onLongPressEnd -= OnRemoveLongPressEnd;
            removeButton.onClick.RemoveListener(OnRemoveDiscipline);

            tooltipButton.onClick.RemoveListener(OnTooltip);
            disciplineImageTooltipButton.onClick.RemoveListener(OnTooltip);
        }

        public void ForceUpdate()
        {
            UpdateUI();
        }
        /// <summary>
        /// Redraws the row from the saved and pending levels, the player's modifiers and the
        /// parent's free points.
        /// </summary>
        private void UpdateUI()
        {
            description = Game.instance.text.GetText(discipline + "_tooltip", true);

            // The desaturate material is instanced once per row and tinted, so the shared asset is
            // not changed.
            if (_desaturate == null)
            {
                _desaturate = Instantiate(desaturate) as Material;
                _desaturate.SetColor("_Color", disabledColor);
            }
            disciplineImage.LoadAsync(discipline);

            long disciplineCapacity = (long)Game.instance.user.Modifier.value[discipline + "_capacity"];
            // Pending points are added to the modifier value; for example a modifier of 3 with a
            // saved level of 2 and a pending level of 4 shows 5.
            long disciplinePoints = (long)Game.instance.user.Modifier.value[discipline] + (currentDiscipline - _startingDiscipline);

            disciplineName.text = Utils.FormatTitle(Game.instance.data.GetText(discipline));
            // The name gets a "(points/capacity)" suffix, such as "(5/10)", only when a capacity
            // exists and the discipline is not mastery.
            if (disciplineCapacity > 0 && discipline != "mastery")
            {
                disciplineName.text = string.Format("{0} ({1}/{2})", disciplineName.text, disciplinePoints, disciplineCapacity);
            }
            // A discipline the worker has no saved points in is drawn dimmed with no buttons, so
            // it cannot be raised from this row.
            if (startingDiscipline > 0)
            {
                background.material = UI_Med;

                disciplineLevel.text = Utils.FormatNumber(currentDiscipline);
                // The level stays highlighted when the worker reports this discipline as changed,
                // even with no pending change.
                disciplineLevel.fontSharedMaterial = (currentDiscipline > startingDiscipline || worker.HasDisciplineBeenChanged(discipline)) ? positiveMat : normalMat;

                disciplineImage.SetMaterial(null);

                // The remove button and the discipline image swap places: remove appears only
                // while a change is pending.
                removeButton.gameObject.SetActive(currentDiscipline != _startingDiscipline);
				disciplineImage.gameObject.SetActive(currentDiscipline == _startingDiscipline);
				addButton.gameObject.SetActive(freeDiscipline > 0);

                // Mastery can only be raised while its pending level is below the highest pending
                // level among all rows, a value that includes this row.
                if (discipline == "mastery")
                {
                    addButton.gameObject.SetActive(currentDiscipline < disciplinesControl.GetHighestDisciplinePoints() && freeDiscipline > 0);
                }
            }
            else
            {
                background.material = UI_Light;

                disciplineLevel.text = "<#999999>-</color>";

                disciplineImage.SetMaterial(_desaturate);

                removeButton.gameObject.SetActive(false);
                addButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The level only moves while the parent still has free points; the row is redrawn either
        /// way.
        /// </summary>
        private void OnAddDiscipline()
        {
            if (freeDiscipline > 0)
            {
                _currentDiscipline++;
                // The parent lowers its free count in this callback, so the next call during a
                // long press sees the reduced pool.
                Utils.Fire(onDisciplineAdd);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);

            }
            UpdateUI();
        }
        /// <summary>
        /// Removal stops at the saved level, so points already saved on the worker cannot be taken
        /// back here.
        /// </summary>
        private void OnRemoveDiscipline()
        {
            if (currentDiscipline > _startingDiscipline)
            {
                _currentDiscipline--;
                Utils.Fire(onDisciplineRemove);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
            }
            UpdateUI();
        }

        /// <summary>
        /// Any change reported by the worker throws away the pending change and reloads the saved
        /// level.
        /// </summary>
        private void OnWorkerChange(System.Object sender, CallbackArgs e)
        {
            _startingDiscipline = worker.GetDiscipline(discipline);
            _currentDiscipline = _startingDiscipline;
            UpdateUI();
        }

        private void OnTooltip()
        {
            TooltipControl tooltip = Clone<TooltipControl>(tooltipPrefab);
            tooltip.Init(rectTransform, description);
        }

        /// <summary>
        /// The click listener is taken off while the button is held, so letting go does not add one
        /// more point on top of the repeated ones.
        /// </summary>
        private void OnAddLongPressStart()
        {
            _addLongPress = true;
            addButton.onClick.RemoveListener(OnAddDiscipline);
        }
        private void OnAddLongPressEnd()
        {
            _addLongPress = false;
            // Both presses share the timer fields, so ending either press resets them.
            _timer = 0f;
            _lastTimer = 0f;
            addButton.onClick.AddListener(OnAddDiscipline);
        }

        private void OnRemoveLongPressStart()
        {
            _removeLongPress = true;
            removeButton.onClick.RemoveListener(OnRemoveDiscipline);
        }
        private void OnRemoveLongPressEnd()
        {
            _removeLongPress = false;
            _timer = 0f;
            _lastTimer = 0f;
            removeButton.onClick.AddListener(OnRemoveDiscipline);
        }

        /// <summary>
        /// Turns the hold time into whole steps at _pointsPerSeconds (10 per second, so 0.1 s per
        /// step).
        /// </summary>
        private void Update()
        {
            if (_addLongPress)
            {
                _timer += Time.deltaTime;
                float secPerPoint = 1 / _pointsPerSeconds;
                // The step count is rounded to the nearest whole number: 0.23 s not yet counted
                // gives 2 steps, and 0.17 s also gives 2.
                long addPoints = Convert.ToInt64((_timer - _lastTimer) / secPerPoint);
                for (int i = 0; i < addPoints; i++)
                {
                    OnAddDiscipline();
                }
                if (addPoints > 0)
                {
                    // Only the time used by the steps taken is marked as counted: after 2 steps
                    // _lastTimer moves ahead by 0.2 s, and the rest carries into the next frame.
                    _lastTimer += addPoints * secPerPoint;
                }
            }
            else if (_removeLongPress)
            {
                _timer += Time.deltaTime;
                float secPerPoint = 1 / _pointsPerSeconds;
                long removePoints = Convert.ToInt64((_timer - _lastTimer) / secPerPoint);
                for (int i = 0; i < removePoints; i++)
                {
                    OnRemoveDiscipline();
                }
                if (removePoints > 0)
                {
                    _lastTimer += removePoints * secPerPoint;
                }
            }
        }
    }
}
