/*
 * Renders one card in the worker list. The card's data is either a Worker or, for the next
 * hireable employee slot, a SlotData, and the data setter moves event subscriptions between the
 * two kinds. OnUpdateUI refreshes a worker card through a fixed sequence of panel updates:
 * portrait and name, level bar, disciplines or unlock hint, hire styling, and the "new" badge. It
 * then marks the worker as seen and sets the worker's flag once the worker is unlocked. The
 * matching employee is looked up lazily by the worker's uid and cleared whenever it changes, so
 * the next read fetches it again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class WorkerCardControl : CardControl
    {
		public RectTransform workerPrefabHolder;
		public TextMeshProControl workerName;
		public TextMeshProUGUI workerStatus;
		public TextMeshProControl workerSkills;
		public TextMeshProUGUI notificationText;
		public TextMeshProUGUI levelProgressText;
		public Slider levelProgress;
		public Image levelProgressFill;
		public RectTransform disciplinesContent;
		public GridLayoutGroup disciplinesGridLayout;
        public WorkerDisciplineControl disciplinePrefab;

		public RectTransform unavailableContent;
		public TextMeshProUGUI unavailableText;
		public ImageLoader unavailableImage;

		public TextMeshProControl goldText;

		public Image gemsImage;
		public Image goldImage;
		public Image playerLevelShieldImage;
		public TextMeshProUGUI hiredText;

		public Image backgroundImage;
		public Sprite normalCardUp;
		public Sprite normalCardDown;
		public Sprite blueCardUp;
		public Sprite blueCardDown;
		public Sprite disabledCard;


		/// <summary>
		/// These sprite states are built in Initialize and swapped onto the selection button,
		/// depending on whether the worker is hired.
		/// </summary>
		UnityEngine.UI.SpriteState normalSS;
		UnityEngine.UI.SpriteState blueSS;

		
		/// <summary>
		/// A null value means the employee has not been looked up yet or the worker is not hired,
		/// so the getter retries the lookup on every read while it stays null.
		/// </summary>
		private Employee _employee;
		public override object data 
		{
			get
			{
				return base.data;	
			}
			set
			{
				// Clearing the employee first detaches its change handler, before the card
				// switches to new data.
				employee = null;

				// Unsubscribing has to read the old data, which is why it happens before base.data
				// is replaced.
				if (worker != null) {
					worker.callbackContext.onChanges -= OnWorkerChange;
				} else if (employeeSlotData != null) {
					Game.instance.user.Employees.onChildChange -= OnEmployeeChange;
				}

				base.data = value;

				if (worker != null) {
					worker.callbackContext.onChanges += OnWorkerChange;
					gameObject.name = worker.Uid + "CardControl";
				}
				else if (employeeSlotData != null)
				{
					// A slot card listens to every employee change so that it can retarget itself
					// in OnEmployeeChange.
					Game.instance.user.Employees.onChildChange += OnEmployeeChange;
				}
			}
		}

		//props
		private Worker worker => data as Worker;
		/// <summary>
		/// The getter dereferences worker, so it must only be read while data is a Worker. The
		/// setter moves the OnEmployeChange subscription from the old employee to the new one.
		/// </summary>
		private Employee employee
		{
			get
			{
				if (_employee == null)
				{
					employee = Game.instance.user.FindEmployeeByUid(worker.Uid);
				}
				return _employee;
			}
			set
			{
				if (_employee != null)
				{
					_employee.callbackContext.onChanges -= OnEmployeChange;
				}

				_employee = value;

				if (_employee != null)
				{
					_employee.callbackContext.onChanges += OnEmployeChange;
				}
			}
		}

		//props
		private SlotData employeeSlotData => data is SlotData ? data as SlotData : null;
		
		/// <summary>
		/// This list is read from the city on first use and then kept for the rest of the card's
		/// life.
		/// </summary>
		private List<string> _nextImprovementsUid;
		private List<string> nextImprovementsUid
		{
			get
			{
				if (_nextImprovementsUid == null)
				{
					_nextImprovementsUid = Game.instance.user.City.nextImprovementsUid;
				}
				return _nextImprovementsUid;
			}
		}

		/// <summary>
		/// The body reference asynchronously loads the worker's card prefab, and OnLoadBody
		/// instantiates it under workerPrefabHolder.
		/// </summary>
		LoadingReference _bodyReference;
		MeshRenderer _bodyMeshRenderer;

		protected override void Initialize()
		{
            base.Initialize();

            // The reference is unloaded in Shutdown and before every new load in UpdateWorker.
            _bodyReference = new LoadingReference();
            _bodyReference.OnAsyncResult += OnLoadBody;
			selectionButton.onClick.AddListener(OnSelection);

			// The dispatcher delivers updates for every employee; OnEmployeeUpdateEvent keeps only
			// those for this card's worker.
			Game.instance.serverEventDispatcher.AddListener< EmployeeUpdateEvent >( OnEmployeeUpdateEvent );

			normalSS = new UnityEngine.UI.SpriteState();
			normalSS.pressedSprite = normalCardDown;
			normalSS.disabledSprite = disabledCard;

			blueSS = new UnityEngine.UI.SpriteState();
			blueSS.pressedSprite = blueCardDown;
			blueSS.disabledSprite = disabledCard;
        }

		protected override void Shutdown()
		{
			base.Shutdown();

			_bodyReference.OnAsyncResult -= OnLoadBody;
			_bodyReference.Unload();

			selectionButton.onClick.RemoveListener(OnSelection);

			Game.instance.serverEventDispatcher.RemoveListener<EmployeeUpdateEvent>(OnEmployeeUpdateEvent);

			// Assigning null runs the data setter, which removes the worker, employee or slot
			// handlers that are still attached.
			data = null;
			Utils.DestroyChildren(workerPrefabHolder);
			Utils.DestroyChildren(disciplinesContent);
		}

		private void OnWorkerChange(object sender, CallbackArgs e)
		{
			UpdateUI();
		}		

		private void OnEmployeeChange(object sender, CallbackArg e)
		{
			// The handler ignores which employee changed. It re-points the card to the slot of the
			// next employee to unlock, so after an unlock the slot card moves on to the following
			// slot; if there is none, the data stays as it was.
			Employee employee = Game.instance.user.FindNextEmployeeToUnlock();

			if (employee != null)
			{
				SlotData slotData = Game.instance.data.FindEmployeeSlot(employee.Index);
			
				if (slotData != null)
				{
					data = slotData;
				}
			}		
		}

		private void OnEmployeeUpdateEvent( object sender, NetworkEventDispatcher.EventArgs e )
		{
			EmployeeUpdateEvent evt = e.evt as EmployeeUpdateEvent;
			string uid = evt.data["uid"] as string;
			// The UI is refreshed only when the event's uid matches this card's worker.
			if (worker != null && uid == worker.Uid)
			{
				UpdateUI();
			}
		}

		private void OnSelection()
		{
			// Unlocked or hired workers and slot cards can be selected; clicks on locked, unhired
			// workers are ignored.
			if ((worker != null && (worker.isUnlocked || employee != null)) || employeeSlotData != null)
			{
				selected = true;	
			}
		}

		private void OnEmployeChange(object sender, CallbackArgs e)
		{
			// Clearing the cache makes the next read look the employee up again, which also
			// rebinds its change handler.
			employee = null;
			UpdateUI();
		}

		private void OnLoadBody(LoadResult result)
		{
			if (result == LoadResult.OK)
			{
				GameObject bodyGO = _bodyReference.Instanciate<GameObject>();

				if (bodyGO != null)
				{
					bodyGO.transform.SetParent(workerPrefabHolder.transform, false);
					bodyGO.name = _bodyReference.name;

					// The next city step is looked up only when the worker has unlock data.
					var nextUnlockImprovement = worker.unlock != null ? Game.instance.user.City.GetNextStepToUnlock(worker.unlock.improvementData) : null;

					// A worker that is still locked, of tier 2 or lower, and has a pending city
					// step to unlock gets a saturation-changing component on its mesh.
					if (!worker.isUnlocked && worker.tier <= 2 && nextUnlockImprovement != null)
					{
						_bodyMeshRenderer = bodyGO.GetComponentInChildren<MeshRenderer>();
						if (_bodyMeshRenderer != null)
						{
							_bodyMeshRenderer.gameObject.AddComponent<SpineSaturateMaterialChanger>();
						}
					}
				}	
			}
		}
		
		private void UpdateWorker()
		{
			workerStatus.text = string.Empty;

			//clean
			Utils.DestroyChildren(workerPrefabHolder);
			// The old portrait and its loaded asset are removed before any new load starts.
			_bodyReference.Unload();

			// Unlocked, hired or tier-2-and-lower workers show their name and level, but only
			// unlocked workers load the body prefab.
			if (worker.isUnlocked || employee != null || worker.tier <= 2)
			{
				string resourcePath = worker.Uid + "Card";
				
				//show
				if (worker.isUnlocked)
				{
					_bodyReference.LoadAsync(resourcePath, typeof(GameObject));
				}
				
				workerName.text = string.Format("{0}, {1}.{2}", worker.data.name, Game.instance.text.GetText("abbrevLevel").FormatTitle(), worker.Level.ToString());

			}
			else
			{	
				// The name is shown when there is no unlock data, the achievement is not hidden,
				// or the city improvement is not among the next improvements. In every other case
				// the name is blanked and the card is made non-interactive.
				if (worker.unlock == null || (worker.unlock.type == WorkerUnlockData.Type.Achievement && !worker.unlock.achievementData.hidden) ||
											 (worker.unlock.type == WorkerUnlockData.Type.City && !nextImprovementsUid.Contains(worker.unlock.improvementData.uid)))
				{	
					//no text
					workerName.text = Game.instance.text.GetWorkerText(worker.data);
				}
				else
				{
					//who ?
					selectionButton.interactable = false;
					workerName.text = string.Empty;

				}
				//no info
				workerStatus.text = Game.instance.text.GetText("quest_preparation_fight_locked");

			}
		}

		private void UpdateProgressBar()
		{
			levelProgressText.gameObject.SetActive(false);

			if (worker.isUnlocked || employee != null)
			{
				levelProgress.gameObject.SetActive(true);
				// At maximum level the bar is drawn full and gray, and its text reads
				// "capped_level" if the worker has unlock data or "max_level" if not.
				if (worker.Level >= worker.maxLevel)
				{
					if (worker.unlock != null)
					{
						levelProgressText.text = Game.instance.text.GetText("capped_level");
					}
					else
					{
						levelProgressText.text = Game.instance.text.GetText("max_level");
					}
					levelProgressFill.sprite = Game.instance.assets.GetTexture("meter_gray");
					levelProgressText.gameObject.SetActive(true);
					levelProgress.minValue = 0f;
					levelProgress.maxValue = 1f;
					levelProgress.value = 1f;
				}
				else
				{
					levelProgressFill.sprite = Game.instance.assets.GetTexture("meter_green_fill");
					levelProgress.minValue = 0f;
					// Below maximum level the bar runs from 0 to nextLevelXp. For example, 40 XP
					// out of 100 fills it to 40%.
					levelProgress.maxValue = worker.nextLevelXp;
					levelProgress.value = worker.Xp.value;
				}
			}
			else
			{
				levelProgress.gameObject.SetActive(false);
			}
		}

		private void UpdateInfoPanel()
		{
			//always reset material
			backgroundImage.material = null;
			// The material and color are reset here, while the sprite is set later in
			// UpdateHirePanel.
			backgroundImage.color = Color.white;

			if (worker.isUnlocked || employee != null || worker.tier <= 2)
			{
				// A locked worker of tier 2 or lower shows an unlock hint instead of disciplines:
				// its head image and the improvement and level still needed.
				if (!worker.isUnlocked && worker.tier <= 2)
				{
					disciplinesContent.gameObject.SetActive(false);
					unavailableContent.gameObject.SetActive(true);

					ImprovementData lastImprovement = Game.instance.user.City.GetNextStepToUnlock(worker.unlock.improvementData);
					if (lastImprovement != null)
					{
						unavailableImage.LoadAsync(worker.headTextureName);
						unavailableText.text = string.Format(Game.instance.text.GetText("worker_unlock"), Game.instance.data.FindImprovementName(lastImprovement), lastImprovement.level);
					}
				}
				else
				{
					disciplinesContent.gameObject.SetActive(true);
					unavailableContent.gameObject.SetActive(false);
				}

				// Discipline icons are rebuilt from scratch on each refresh, even when the
				// disciplines panel is hidden.
				Utils.DestroyChildren(disciplinesContent);

				int count = 0;
				foreach (var discipline in worker.Disciplines)
				{
					// Disciplines with a value of zero or less are skipped, and so is "mastery".
					if (discipline.Value > 0 && discipline.Key != "mastery")
					{
						WorkerDisciplineControl disciplineControl = Clone< WorkerDisciplineControl >(disciplinePrefab, true);
                		disciplineControl.disciplineImage.sprite = Game.instance.assets.GetTexture(discipline.Key);
                		disciplineControl.disciplineLevel.text = discipline.Value.ToString();
						disciplineControl.SetParent(disciplinesContent);
						disciplineControl.gameObject.name = worker.Uid + discipline.Key;

						count = count + 1;
					}
				}

				// More than two icons are aligned to the top; two or fewer are centered
				// vertically.
				disciplinesGridLayout.childAlignment = count > 2 ? TextAnchor.UpperCenter : TextAnchor.MiddleCenter;
			}
			else
			{
				disciplinesContent.gameObject.SetActive(false);

				// This uses the same visibility test as UpdateWorker, here choosing whether to
				// show an unlock hint.
				if (worker.unlock == null || (worker.unlock.type == WorkerUnlockData.Type.Achievement && !worker.unlock.achievementData.hidden) ||
											 (worker.unlock.type == WorkerUnlockData.Type.City && !nextImprovementsUid.Contains(worker.unlock.improvementData.uid)))
				{	
					//no text
					unavailableContent.gameObject.SetActive(false);
					selectionButton.interactable = false;
				}
				else
				{
					unavailableContent.gameObject.SetActive(true);
					if (worker.unlock.type == WorkerUnlockData.Type.City)
					{	
						unavailableImage.LoadAsync("icon_building_" + worker.unlock.improvementData.family);
						unavailableText.text = string.Format(Game.instance.text.GetText("complete_improvement"), Game.instance.data.FindImprovementName(worker.unlock.improvementData), worker.unlock.improvementData.level);
					}
					else if (worker.unlock.type == WorkerUnlockData.Type.Achievement)
					{
						unavailableImage.LoadAsync("invisible");
						unavailableText.text = string.Format(Game.instance.text.GetText("complete_achievement"), worker.unlock.achievementData.uid);
					}
				}
			}
		}

		private void UpdateHirePanel()
		{
			// Defaults are reset first so that a reused card does not keep the blue styling of a
			// hired worker shown earlier.
			backgroundImage.sprite = normalCardUp;
			selectionButton.spriteState = normalSS;

			goldImage.gameObject.SetActive(false);
			playerLevelShieldImage.gameObject.SetActive(false);
			workerName.SetMaterial("normal");
			hiredText.text = string.Empty;
			workerSkills.text = string.Empty;

			if (worker.isUnlocked || employee != null)
			{
				workerSkills.text = Game.instance.text.GetText("disciplines");
				// A hired worker gets blue styling and the "hired" label with no pay; an unlocked,
				// unhired worker shows its gold pay instead.
				if (employee != null)
				{
					goldText.text = string.Empty;
					backgroundImage.sprite = blueCardUp;
					selectionButton.spriteState = blueSS;
					workerName.SetMaterial("blue");
					hiredText.text = Game.instance.text.GetText("hired");
					workerSkills.SetMaterial("blue");
				}
				else
				{
					goldImage.gameObject.SetActive(true);
					goldText.text = worker.pay.abreviateNumber();
					workerSkills.SetMaterial("normal");				
				}
			}
			else
			{
				goldText.text = string.Empty;
			}
		}

		protected override void OnUpdateUI()
		{
			// The button is enabled first on every refresh, and the update steps below may disable
			// it again, so this order matters.
			selectionButton.interactable = true;

			if (worker != null)
			{
				// Clearing the employee forces a fresh lookup before the update steps read it.
				employee = null;

				UpdateWorker();
				UpdateProgressBar();
				UpdateInfoPanel();
				UpdateHirePanel();
				UpdateNotification();
				
				// UpdateNotification has already run above, so the "new" badge shows on this
				// refresh and clears on the next one.
				if (Game.instance.recentUnlockManager.workers.HasNotSeen(worker.data))
				{
					Game.instance.recentUnlockManager.workers.SetSeen(worker.data);
				}
				
				// The flag is set locally and sent to the server only once, the first time the
				// worker is shown as unlocked.
				if (worker.isUnlocked == true && Game.instance.user.Flags.HasFlag(worker.data.flag) == false)
				{
					Game.instance.user.Flags.SetFlag(worker.data.flag, true);
            		Game.instance.ServerSend("command", "SetFlag", "flag", worker.data.flag, "value", true);
				}
			}
		}

		private void UpdateNotification()
		{
			notificationText.text = (worker != null && Game.instance.recentUnlockManager.workers.HasNotSeen(worker.data)) ? string.Format("{0}!", Game.instance.text.GetText("new").FormatTitle()) : string.Empty;
		}

		void OnInfo()
		{	
			ViewDetail view = Game.instance.views.ViewCreate< ViewDetail >();
			view.worker =	worker;	
			view.ViewShow();
		}
	}
}
