/*
 * Lists the discipline rows of one worker and keeps the pool of free points that all rows draw on.
 * Assigning a worker as data copies its free count, subscribes to its changes and rebuilds one row
 * per discipline in OnUpdateUI. Each staged add or remove on a row moves one point in or out of
 * the pool and redraws every row. Pending changes go to the server as a SetWorkerDisciplines
 * command when the data is replaced. The reset button asks for confirmation with a cash or gem
 * price and then sends ResetWorkerDisciplines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class DetailWorkerDisciplinesControl : ObjectControl
    {
        public System.Action onUpdate { get; set; }

        public DetailWorkerDisciplineControl disciplinePrefab;
        public RectTransform content;

        public ButtonController resetSkills;
        public Image resetSkillsBackground;

        public TextMeshProUGUI skillsPts;
        /// <summary>
        /// Working copy of the worker's free points, changed locally by staged adds and removes
        /// until the worker reports a change.
        /// </summary>
        private long _freeDisciplines;
        public long freeDisciplines
        {
            get
            {
                return _freeDisciplines;
            }
        }

        private Worker worker { get { return data as Worker; } }

        /// <summary>
        /// Before switching workers, the current worker's pending changes are sent and its change
        /// event is released, so staged points are not lost when another worker is shown.
        /// </summary>
        public override object data
        {
            get
            {
                return base.data;
            }
            set
            {
                if (worker != null)
                {
                    Apply();
                    worker.callbackContext.onChanges -= OnWorkerChange;
                }

                if (value != null)
                {
                    _freeDisciplines = (value as Worker).free;
                }

                base.data = value;
                if (worker != null)
                {
                    worker.callbackContext.onChanges += OnWorkerChange;
                }
               
                if(base.data != null)
                {
                    UpdateResetButton();
                }
            }
        }

        private List<DetailWorkerDisciplineControl> disciplineControls = new List<DetailWorkerDisciplineControl>();
        private ServerCommand _command = new ServerCommand();

        /// <summary>
        /// True when any row's pending level differs from its saved level; rows that are null are
        /// skipped.
        /// </summary>
        private bool hasChanges
        {
            get
            {
                foreach (DetailWorkerDisciplineControl dwDisciplineControl in disciplineControls)
                {
                    if (dwDisciplineControl != null && dwDisciplineControl.currentDiscipline != dwDisciplineControl.startingDiscipline)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        protected override void Start()
        {
            base.Start();

            resetSkills.onClick.AddListener(ResetWorkerDisciplines);
            resetSkills.text = Game.instance.text.GetText("reset_disciplines", true);

            UpdateResetButton();
        }

        /// <summary>
        /// The row list is cleared before data is set to null, so the Apply run by the data setter
        /// finds no rows and sends nothing.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            UnregisterDisciplineSelectors();

			resetSkills.onClick.RemoveListener(ResetWorkerDisciplines);

            data = null;
        }

		#region ObjectControl
		/// <summary>
		/// Rows are destroyed and rebuilt from scratch on every refresh.
		/// </summary>
		protected override void OnUpdateUI()
		{
			UnregisterDisciplineSelectors();
			Utils.DestroyChildren(content);
			if (worker != null)
			{
                skillsPts.text = _freeDisciplines.ToString();
				foreach (KeyValuePair<string, long> kvp in worker.Disciplines)
				{
                    DetailWorkerDisciplineControl disciplineSelector = Clone<DetailWorkerDisciplineControl>(disciplinePrefab);

                    // disciplinesControl is set before worker because the worker setter draws the
                    // row, which reads the free pool and the highest level from this panel.
                    disciplineSelector.disciplinesControl = this;                    
					disciplineSelector.discipline = kvp.Key;
					disciplineSelector.worker = worker;

					disciplineSelector.onDisciplineAdd += OnDisciplineAdd;
					disciplineSelector.onDisciplineRemove += OnDisciplineRemove;

					disciplineSelector.SetParent(content);
                    disciplineControls.Add(disciplineSelector);
				}
			}
		}
		#endregion

		/// <summary>
		/// Unregisters the selectors.
		/// </summary>
		private void UnregisterDisciplineSelectors()
		{
			// Lets go of the callbacks of every row and empties the list; it is called before rows
			// are rebuilt and on destroy.
			foreach (DetailWorkerDisciplineControl disciplineSelector in disciplineControls)
			{
				disciplineSelector.onDisciplineAdd -= OnDisciplineAdd;
				disciplineSelector.onDisciplineRemove -= OnDisciplineRemove;
			}
            disciplineControls.Clear();
		}

        /// <summary>
        /// A change reported by the worker resets the free pool to the worker's own value, matching
        /// how each row drops its pending change.
        /// </summary>
        private void OnWorkerChange(System.Object sender, CallbackArgs e)
        {
            _freeDisciplines = worker.free;
            skillsPts.text = _freeDisciplines.ToString();
            if (onUpdate != null)
            {
                Utils.Fire(onUpdate);
            }

            UpdateResetButton();
        }

        //points updates//
        private void OnDisciplineAdd()
        {
            _freeDisciplines--;
            skillsPts.text = _freeDisciplines.ToString();

			foreach(var discipline in disciplineControls)
			{
				discipline.ForceUpdate();
			}

            if (onUpdate != null)
            {
                Utils.Fire(onUpdate);
            }

            UpdateResetButton();
        }

        private void OnDisciplineRemove()
        {
            _freeDisciplines++;
			skillsPts.text = _freeDisciplines.ToString();

			foreach(var discipline in disciplineControls)
			{
				discipline.ForceUpdate();
			}

			if (onUpdate != null)
			{
				Utils.Fire(onUpdate);
			}

            UpdateResetButton();
        }

        //buttons updates//
        private void UpdateResetButton()
        {
            if(Game.instance.user.CanResetEmployeeSkills() == false)
            {
                resetSkills.gameObject.SetActive(false);

                return;
            }
            
            if (worker != null && worker.HasDisciplinesBeenChanged == true)
            {
                resetSkills.interactable = true;
                resetSkillsBackground.material = null;
            }
            else
            {
                resetSkills.interactable = false;
            }
        }
        //command//
        /// <summary>
        /// Apply new disciplines settings.
        /// </summary>
        public void Apply()
        {
            if (hasChanges == true)
            {
                Dictionary<string, long> disciplines = new Dictionary<string, long>();
                foreach (DetailWorkerDisciplineControl dwDisciplineControl in disciplineControls)
                {
                    disciplines.Add(dwDisciplineControl.discipline, dwDisciplineControl.currentDiscipline);
                }

                foreach (string discipline in StaticData.DISCIPLINES)
                {
                    if (disciplines.ContainsKey(discipline) == false)
                    {
                        disciplines.Add(discipline, 0);
                    }
                }

                _command.Send(new object[] { "command", "SetWorkerDisciplines", "worker", worker.Uid, "disciplines", disciplines });
            }
        }

        /// <summary>
        /// The reset's cash cost is turned into gems through the gold curve, rounded up and never
        /// less than 1: 2.3 gives 3 gems and 0.4 gives 1.
        /// </summary>
        public void ResetWorkerDisciplines()
        {
            long cashCost = worker.resetCost;
            float cost = (float)Utils.applySegmentedCurve(Game.instance.data.goldCurves, cashCost);
            long gems = (long)Mathf.Max(1f, Mathf.Ceil(cost));

            PopupUtils.GoldOrGemsPopupShow(Game.instance.text.GetText("reset_worker_skill_title", true),
	            Game.instance.text.GetText("reset_worker_skill_confirmation", true),
	            cashCost,
	            gems,
	            () =>
	            {
		            // The cash choice sends useGems false; the gem choice below logs the purchase
		            // and sends the predicted gem count.
		            resetSkills.interactable = false;
		            _command.onServerResponseEvent += OnServerResponse;
		            _command.Send(new object[] {"command", "ResetWorkerDisciplines", "worker", this.worker.Uid, "useGems", false, "gemsPrediction", 0});
	            },
				() =>
				{
	                Analytics.LogEvent(string.Format("Gems:Purchase:ResetWorkerDisciplines:{0}:{1}",  worker.Uid, cost));
	                resetSkills.interactable = false;
	                _command.onServerResponseEvent += OnServerResponse;
	                _command.Send(new object[] {"command", "ResetWorkerDisciplines", "worker", this.worker.Uid, "useGems", true, "gemsPrediction", gems});
	            });
        }

        /// <summary>
        /// The handler removes itself, so each reset request is answered once, and the panel is
        /// then refreshed.
        /// </summary>
        private void OnServerResponse()
        {
            _command.onServerResponseEvent -= OnServerResponse;

            resetSkills.interactable = false;

            UpdateUI();
        }

        /// <summary>
        /// Returns the highest pending level among the rows, or 0 when there are none; the mastery
        /// row uses it as its cap.
        /// </summary>
        public long GetHighestDisciplinePoints()
        {
            long high = 0;
            foreach (DetailWorkerDisciplineControl dwDisciplineControl in disciplineControls)
            {
                if (dwDisciplineControl.currentDiscipline > high)
                {
                    high = dwDisciplineControl.currentDiscipline;
                }
            }

            return high;
        }
    }
}
