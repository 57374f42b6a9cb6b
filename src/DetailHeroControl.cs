/*
 * Shows one hero's detail card: name, class, level bar, status and heal countdown, power score,
 * equipment set bonus, equipment slots, powers list and a Spine body loaded asynchronously under
 * hdRoot. Setting data rewires handlers on the hero's seven equipment slots, so equipment changes
 * refresh power, set bonus and powers without a full rebuild. OnUpdateUI rebuilds the card and
 * starts the body load, while Update refreshes status, the heal button and a random idle animation
 * each frame. Next and previous buttons cycle a list of unlocked heroes built in Start; healing
 * goes through a gem confirmation and one reused ServerCommand.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using TMPro;

namespace Bellanor
{
	public class DetailHeroControl : ObjectControl
	{
		public TextMeshProUGUI heroName;
		public TextMeshProUGUI heroClassType;

		public TextMeshProUGUI heroLevelText;
		public ButtonController exitButton;
		public Transform hdRoot;
		public Slider heroProgress;
		public TextMeshProUGUI progressText;
		public TextMeshProUGUI nextLevelUnlockText;

		public Image powerIcon;
		public Sprite powerIconSet;
		public Sprite powerIconCity;
		public Sprite powerIconBoth;
		public TextMeshProControl powerTitle;
		public TextMeshProControl powerText;
		public ButtonController healButton;
		public ButtonControllerCurrencyConfirm confirmHeal;
		public TextMeshProUGUI statusText;
		public Image statusIcon;
		public Sprite statusReady;
		public Sprite statusHealing;
		public Sprite statusResting;
		public Sprite statusQuesting;
		
		public ButtonToggleController equipmentsButton;
		public ButtonToggleController powersButton;
		public RectTransform equipmentsPanel;
		public RectTransform powersPanel;
		public RectTransform powersContent;
		public ListView powersList;

		public TextMeshProUGUI holdEquipmentText;
		public TextMeshProUGUI powersText;
		public DetailHeroSkillControl powerPrefab;
		
		public TextMeshProControl equipmentBottomText;
		public TextMeshProControl equipmentBottomText2;
		public Image equipmentBottomImage;
		
		public TextMeshProUGUI equipmentText;

		public RectTransform equipmentsContent;
		public DetailHeroEquipmentControl equipmentPrefab;
		public ButtonController nextHero;
		public ButtonController prevHero;

		
		/// <summary>
		/// Unlocked heroes in SortCustomerByLocked order, built once in Start; the next and
		/// previous buttons cycle through it.
		/// </summary>
		private Customer[] _heroesSortedList;
		/// <summary>
		/// Position of the shown hero in that list, or -1 when IndexOf does not find it (locked
		/// hero or null data); the first NextHero then lands on 0.
		/// </summary>
		private int _currentHeroIndex;

		private GameObject _heroBody;
		private LoadingReference _bodyReference;
		private SkeletonAnimation _skeletonAnim;

		/// <summary>
		/// Seconds of ready-state idling before idle2 plays; Random.Range with ints excludes the
		/// maximum, so this is 5 to 14.
		/// </summary>
		private float _randomAnimTimerInterval;
		/// <summary>
		/// Time accumulated toward that interval; it advances only while the hero is ready and a
		/// skeleton is loaded.
		/// </summary>
		private float _idleTimerAnim = 0f;
		/// <summary>
		/// One command reused for every heal; its isInCall state disables the heal button while a
		/// request is pending.
		/// </summary>
		private ServerCommand _command;

		public ViewDetail view { get; set; }

		/// <summary>
		/// data cast to Customer, so it is null for any other value, which every null check in this
		/// class relies on.
		/// </summary>
		private Customer hero
		{
			get { return data as Customer; }
		}

		public override object data
		{
			get { return base.data; }
			// Handlers are detached from the old hero before the value changes; otherwise
			// equipment changes on a hero no longer shown would keep refreshing this card.
			set
			{
				//Remove old events
				if (hero != null)
				{
					hero.Weapon.callbackContext.onChanges -= OnHeroEquipmentChange;
					hero.BodyArmor.callbackContext.onChanges -= OnHeroEquipmentChange;
					hero.HelmetArmor.callbackContext.onChanges -= OnHeroEquipmentChange;
					hero.GloveArmor.callbackContext.onChanges -= OnHeroEquipmentChange;
					hero.BootArmor.callbackContext.onChanges -= OnHeroEquipmentChange;
					hero.Usable.callbackContext.onChanges -= OnHeroEquipmentChange;
					hero.Jewel.callbackContext.onChanges -= OnHeroEquipmentChange;
				}

				base.data = value;
				
				//Add new events
				if (hero != null)
				{
					hero.Weapon.callbackContext.onChanges += OnHeroEquipmentChange;
					hero.BodyArmor.callbackContext.onChanges += OnHeroEquipmentChange;
					hero.HelmetArmor.callbackContext.onChanges += OnHeroEquipmentChange;
					hero.GloveArmor.callbackContext.onChanges += OnHeroEquipmentChange;
					hero.BootArmor.callbackContext.onChanges += OnHeroEquipmentChange;
					hero.Usable.callbackContext.onChanges += OnHeroEquipmentChange;
					hero.Jewel.callbackContext.onChanges += OnHeroEquipmentChange;
				}
			}
		}

		protected override void Start ()
		{
			base.Start();
			_randomAnimTimerInterval = UnityEngine.Random.Range(5,15);

			_command = new ServerCommand ();

			exitButton.onClick.AddListener(OnExit);
			healButton.onClick.AddListener(OnHeal);
			nextHero.onClick.AddListener(NextHero);
			prevHero.onClick.AddListener(PreviousHero);
			equipmentsButton.onToggled += UpdateVisibility;
			powersButton.onToggled += UpdateVisibility;

			// Equipment tab starts selected; UpdateVisibility then sets both panels and the bottom
			// texts from the two toggle states.
			equipmentsButton.isToggled = true;
			UpdateVisibility();

			// Cycling is offered only outside a quest view and when no hero is forced;
			// activeInHierarchy also reads false under an inactive parent, which would hide
			// prevHero too.
			nextHero.gameObject.SetActive(Game.instance.views.GetView<ViewQuest>() == null && Game.instance.user.ForceSelectHero == null);
			prevHero.gameObject.SetActive(nextHero.gameObject.activeInHierarchy && Game.instance.user.ForceSelectHero == null);
			
			//Prepare hero list for cycling heroes
			_heroesSortedList = (from cust in Game.instance.user.Customers where cust.isLocked == false select cust).ToArray();
			Utils.Quicksort(_heroesSortedList, SortingUtils.SortCustomerByLocked);
			_currentHeroIndex = Array.IndexOf(_heroesSortedList, hero);

			Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);

			equipmentsButton.isToggled = true;
			UpdateVisibility();
		}
		
		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			
			UnloadBody();

			exitButton.onClick.RemoveListener(OnExit);
			healButton.onClick.RemoveListener(OnHeal);
			nextHero.onClick.RemoveListener(NextHero);
			prevHero.onClick.RemoveListener(PreviousHero);
			equipmentsButton.onToggled -= UpdateVisibility;
			powersButton.onToggled -= UpdateVisibility;

			// Clearing data runs the setter, which detaches the equipment change handlers from the
			// hero.
			data = null;

			if (view != null)
			{
				view.hasBeenDestroyed = true;
				view.ViewClose();
			}
		}

		/// <summary>
		/// Refreshes only the parts that depend on equipment; slot controls and level stay as they
		/// are.
		/// </summary>
		private void OnHeroEquipmentChange(object sender, CallbackArgs e)
		{
			UpdateSurvivalScore();
			UpdateSetBonus();
			UpdatePowers();
		}

		protected override void OnUpdateUI()
		{
			if (hero != null)
			{
				// Slot controls are rebuilt from scratch on each refresh, one per EquipmentType
				// except the NUM_EQUIPMENT count entry.
				Utils.DestroyChildren(equipmentsContent);

				heroName.text = Utils.FormatTitle(hero.data.name);

				statusText.text = Game.instance.text.GetText("status");
				
				healButton.title = Game.instance.text.GetText("heal");

				// The three known class types map to their text keys; any other value shows
				// invalid_class.
				switch (hero.data.classtype)
				{
					case "rogue":
						heroClassType.text = Game.instance.text.GetText("class_rogue");
						break;
					case "fighter":
						heroClassType.text = Game.instance.text.GetText("class_fighter");
						break;
					case "magic":
						heroClassType.text = Game.instance.text.GetText("class_magic");
						break;
					default:
						heroClassType.text = Game.instance.text.GetText("invalid_class");
						break;
				}

				UpdateSurvivalScore();
				UpdateSetBonus();
				
				TutorialData tutorialHold = Game.instance.data.tutorials["equip_hero"];
				// The hold hint appears only once the equip_hero tutorial flag is set and the
				// trade house is reachable.
				if (! Game.instance.user.Tutorials.HasFlag(tutorialHold.index) || ! Game.instance.user.CanGoInTradeHouse()) {
					holdEquipmentText.text = string.Empty;
				} else {
					holdEquipmentText.text = Game.instance.text.GetText("hold_to_equip");
				}

				UpdatePowers();

				equipmentText.text = Game.instance.text.GetText("equipment");

				foreach (Customer.EquipmentType equipType in (Customer.EquipmentType[]) Enum.GetValues(typeof (Customer.EquipmentType)))
				{
					if (equipType != Customer.EquipmentType.NUM_EQUIPMENT)
					{
						DetailHeroEquipmentControl control = Clone(equipmentPrefab, false);
						control.hero = hero;
						control.type = equipType;
						control.SetParent(equipmentsContent);
					}
				}
				
				heroLevelText.text = hero.Level.ToString();

				//Handle max level check before unlocking next.
				if (hero.Level >= hero.maxLevel)
				{
					if (hero.unlock != null)
					{
						ImprovementData data = Game.instance.user.City.GetNextStepToUnlock(hero.unlock.improvementData);
						nextLevelUnlockText.text = "<size=-5>" + 
							string.Format(Game.instance.text.GetText("building_parent"), Game.instance.data.FindImprovementName(data), data.level);
					}
					else
					{
						nextLevelUnlockText.text = string.Empty;
					}

					heroProgress.minValue = 0;
					heroProgress.maxValue = 1;
					heroProgress.value = 1;
					progressText.text = string.Empty;
				}
				else
				{
					nextLevelUnlockText.text = string.Empty;

					heroProgress.minValue = 0;
					// Bar runs from 0 to nextLevelXp, e.g. Xp 1200 of 5000 puts it at 24%, and the
					// text shows both numbers through Utils.FormatNumber.
					heroProgress.maxValue = hero.nextLevelXp;
					heroProgress.value = (long)hero.Xp;
					progressText.text = string.Format("{0} <color=#DDDDDD>/ {1}",  Utils.FormatNumber(heroProgress.value, ','), Utils.FormatNumber(heroProgress.maxValue, ','));
				}

				//Load Spine body
				string bodyPath = hero.data.miniAsset + "DetailCard";
				if (_bodyReference != null && bodyPath != _bodyReference.name)
				{
					UnloadBody();
				}
				if (_bodyReference == null)
				{
					_bodyReference = new LoadingReference();
					_bodyReference.OnAsyncResult += OnHeroBodyLoad;
					_bodyReference.LoadAsync(bodyPath, typeof(GameObject));
				}
			}
		}
		
		private void UpdatePowers()
		{
			// The list is cleared and refilled with one item per PowersInfo entry, so repeated
			// calls never duplicate powers.
			powersList.DeleteAll();
			powersText.text = Game.instance.text.GetText("powers");

			foreach (Customer.PowerInfo info in hero.PowersInfo)
			{
				powersList.AddItem(new DetailHeroSkillControl.HeroSkillInfo(info, hero));
			}
		}
	
		private void UnloadBody()
		{
			if (_bodyReference != null)
			{
				// The handler is removed before Unload so a pending load no longer reaches
				// OnHeroBodyLoad; the instantiated body is not destroyed here, which is why hero
				// cycling clears hdRoot first.
				_bodyReference.OnAsyncResult -= OnHeroBodyLoad;
				_bodyReference.Unload();
				_bodyReference = null;
				_heroBody = null;
				_skeletonAnim = null;
			}
		}
	
		private void OnHeroBodyLoad(LoadResult result)
		{
			// One-shot handler: detached on any result, and nothing is created when loading fails.
			_bodyReference.OnAsyncResult -= OnHeroBodyLoad;
			
			if (result == LoadResult.Success)
			{
				GameObject heroPrefab = _bodyReference.GetAsset<GameObject>();
				_heroBody = Instantiate(heroPrefab) as GameObject;
				// Copying the prefab name drops the (Clone) suffix Instantiate adds; parenting
				// with false keeps the prefab's local layout under hdRoot.
				_heroBody.name = heroPrefab.name;
				_heroBody.transform.SetParent(hdRoot, false);
				
				_skeletonAnim = _heroBody.GetComponentInChildren<SkeletonAnimation>();

				// Start pose mirrors the states in Update: walking while QuestAt is below 0,
				// injured while an injured hero rests, idle otherwise; Reset applies the new name.
				if (_skeletonAnim != null)
				{
					if (hero.QuestAt < 0)
					{
						_skeletonAnim.AnimationName = "walking";
					}
					else if (hero.LocalNextQuestAt > DateTime.Now)
					{
						if (hero.IsInjured)
						{
							_skeletonAnim.AnimationName = "injured";
						}
						else
						{
							_skeletonAnim.AnimationName = "idle";
						}
					}
					else
					{
						_skeletonAnim.AnimationName = "idle";
					}
					_skeletonAnim.Reset();
				}
			}
		}

		private void UpdateSetBonus()
		{
			if (hero == null)
			{
				return;
			}

			// Counts equipped, unbroken items whose adequacy for this hero reaches the threshold;
			// empty slots are skipped.
			long numEquipmentsNeededForSet = 0;

			foreach (Customer.EquipmentType equipType in (Customer.EquipmentType[]) Enum.GetValues (typeof (Customer.EquipmentType)))
			{
				if (equipType != Customer.EquipmentType.NUM_EQUIPMENT)
				{
					CustomerEquipment equipment = hero.GetEquipment (equipType);
					if (!string.IsNullOrEmpty (equipment.uid))
					{
						ItemData itData = Game.instance.data.FindItem (equipment.uid);
						float ratioItem = hero.GetItemAdequacy (itData.level, itData.type);

						if (ratioItem >= Game.instance.data.Constants.equipmentAdequacyThreshold && !equipment.broken)
						{
							numEquipmentsNeededForSet++;
						}
					}
				}
			}

			// Materials are reset first because only the active tier switches the second text to
			// the set material.
			equipmentBottomText.SetMaterial("normal");
			equipmentBottomText2.SetMaterial("normal");
			
			// Tiers: 0 to 2 items show a generic hint, 3 to 6 show progress toward 7 (e.g. 4 and 7
			// are passed to the format), 7 or more show the active bonus, e.g. equipmentSetBonus
			// 0.15 gives +15%.
			if (numEquipmentsNeededForSet < 3)
			{
				equipmentBottomText.text = Game.instance.text.GetText("equipment_info");
				equipmentBottomText2.text = String.Empty;
				equipmentBottomImage.gameObject.SetActive(false);
			}
			else if (numEquipmentsNeededForSet < 7)
			{
				equipmentBottomText.text = Game.instance.text.GetText("equipment_info_set_info1");
				equipmentBottomText2.text = string.Format(Game.instance.text.GetText("equipment_info_set_info2"), numEquipmentsNeededForSet, "7");
				equipmentBottomImage.gameObject.SetActive(true);
			}
			else
			{
				equipmentBottomText.text = Game.instance.text.GetText("equipment_info_set_active1");
				equipmentBottomText2.text = string.Format(Game.instance.text.GetText("equipment_info_set_active2"), "+" + Utils.RealRound(Game.instance.data.constants.equipmentSetBonus*100).ToString() +"%");
				equipmentBottomText2.SetMaterial("set");
				equipmentBottomImage.gameObject.SetActive(true);
			}

			// Bottom texts show only on the equipment tab; the image keeps its tier visibility
			// only if it is active in the hierarchy, which also needs its parents active.
			equipmentBottomText.gameObject.SetActive(equipmentsButton.isToggled);
			equipmentBottomText2.gameObject.SetActive(equipmentsButton.isToggled);
			equipmentBottomImage.gameObject.SetActive(equipmentBottomImage.gameObject.activeInHierarchy && equipmentsButton.isToggled);
		}

		private void UpdateSurvivalScore()
		{
			// Shows the hero's power figure; icon, title and colours depend on which bonus
			// contributes, and the city boost takes priority over the set bonus.
			Customer.HeroPowerInfo powerInfo = hero.GetHeroPowerInfo(hero.powers);

			// Hero Power text
			powerText.text = string.Format("{0}", Utils.FormatNumber(powerInfo.power, ','));

			// Boost & Equipment Set Bonus
			powerIcon.gameObject.SetActive(false);
			
			// A boost combined with a set bonus uses the combined icon; title and power text both
			// take the city material.
			if (powerInfo.boostPower > 0)
			{
				powerIcon.gameObject.SetActive(true);
				powerIcon.sprite = powerInfo.equipSetPower > 0 ? powerIconBoth : powerIconCity;
				powerTitle.text = Game.instance.text.GetText("equipment_info_set_active3");
				powerTitle.SetMaterial("city");
				powerText.SetMaterial("city");
			}
			else if (powerInfo.equipSetPower > 0)
			{
				powerIcon.gameObject.SetActive(true);
				powerIcon.sprite = powerIconSet;
				powerTitle.text = Game.instance.text.GetText("equipment_info_set_active1");
				powerTitle.SetMaterial("set");
				powerText.SetMaterial("set");
			}
			else
			{
				powerTitle.text = string.Empty;
				powerText.SetMaterial("normal");
			}
		}

		/// <summary>
		/// Runs every frame so the rest countdown and heal cost stay current; the three states
		/// follow QuestAt and LocalNextQuestAt.
		/// </summary>
		private void Update()
		{
			if (hero != null)
			{
				if (hero.QuestAt < 0)
				{
					statusText.text = Game.instance.text.GetText("quest_preparation_busy");
					statusIcon.sprite = statusQuesting;

					healButton.gameObject.SetActive(false);
				}
				else if (hero.LocalNextQuestAt > DateTime.Now)
				{
					// Remaining rest time; the heal button shows the gem cost and is disabled
					// while a heal request is in flight.
					TimeSpan diff = hero.LocalNextQuestAt.Get() - DateTime.Now;
					string time = Utils.FormatTimeSpan(diff);

					statusText.text = time;
					statusIcon.sprite = hero.IsInjured ? statusHealing : statusResting;

					healButton.text = Utils.FormatNumber(hero.healGemCost, ',');
					healButton.interactable = !_command.isInCall;
					healButton.gameObject.SetActive(true);
				}
				else
				{
					statusText.text = string.Format("{0}", Game.instance.text.GetText("quest_preparation_ready"));
					statusIcon.sprite = statusReady;

					healButton.gameObject.SetActive(false);
					
					if (_skeletonAnim != null)
					{
						// Once the timer passes the interval, idle2 plays, AnimComplete is hooked,
						// and a fresh interval starts; the name check keeps idle2 from restarting
						// while it is already set.
						_idleTimerAnim+= Time.deltaTime;
						if (_idleTimerAnim > _randomAnimTimerInterval && _skeletonAnim.AnimationName != "idle2")
						{
							_skeletonAnim.AnimationName = "idle2";
							_skeletonAnim.Reset();
							_skeletonAnim.state.Complete += AnimComplete;
							
							_randomAnimTimerInterval = UnityEngine.Random.Range(5,15);
							_idleTimerAnim = 0f;
						}						
					}
				}
			}
		}
		
		/// <summary>
		/// Returns to idle when idle2 completes and unhooks itself, so it runs once per idle2 play.
		/// </summary>
		private void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
		{
			_skeletonAnim.AnimationName = "idle";
			_skeletonAnim.Reset();
			state.Complete -= AnimComplete;
		}
		
		private void OnHeal()
		{
			// Cost is read once so the confirmed price, the analytics event and the gemsPrediction
			// sent to the server all use the same value.
			long gemsCost = hero.healGemCost;
			
			confirmHeal.Activate(ButtonControllerCurrencyConfirm.Type.Gems, 
				gemsCost, 
				() =>
				{
					Analytics.LogEvent(string.Format("Gems:Purchase:HealHero:{0}:{1}", hero.Uid, gemsCost));
					// The heal button stays hidden until Update shows it again, and the response
					// handler is attached before Send so the reply is caught.
					healButton.gameObject.SetActive(false);
					_command.onServerResponseEvent += OnServerResponse;
					_command.Send("command", "ResetHeroCooldown", "customer", hero.Uid, "gemsPrediction", gemsCost);
					
					if (_skeletonAnim != null)
					{
						_skeletonAnim.AnimationName = "idle";
					}
				});
		}

		/// <summary>
		/// Detaches itself so the next heal does not add a second subscription; refreshes only
		/// while a hero is still set, since OnDestroy clears data.
		/// </summary>
		private void OnServerResponse()
		{
			if (_command != null)
			{
				_command.onServerResponseEvent -= OnServerResponse;
			}
			
			if (data != null)
			{
				UpdateUI();
			}
		}

		/// <summary>
		/// Wraps forward, e.g. with 4 heroes index 3 becomes 0, and nothing changes if the same
		/// hero comes up again; hdRoot children are destroyed because UnloadBody only drops
		/// references to the body.
		/// </summary>
		private void NextHero()
		{			
			_currentHeroIndex++;
			if (_currentHeroIndex >= _heroesSortedList.Length)
			{
				_currentHeroIndex = 0;
			}
			
			Customer heroToShow = _heroesSortedList[_currentHeroIndex];
			if (data != heroToShow)
			{
				Utils.DestroyChildren(hdRoot);
				UnloadBody();
				data = heroToShow;
			}
		}
		
		/// <summary>
		/// Wraps backward, e.g. index 0 becomes Length - 1; from -1 it also lands on the last hero.
		/// </summary>
		private void PreviousHero()
		{
			_currentHeroIndex--;
			if (_currentHeroIndex < 0)
			{
				_currentHeroIndex = _heroesSortedList.Length - 1;
			}
			
			Customer heroToShow = _heroesSortedList[_currentHeroIndex];
			if (data != heroToShow)
			{
				Utils.DestroyChildren(hdRoot);
				UnloadBody();
				data = heroToShow;
			}
		}
		
		private void OnExit()
		{
			if (view != null)
			{
				view.ViewClose();
			}
		}

		/// <summary>
		/// Handler for both tab toggles; UpdateSetBonus runs first so the bottom texts and image
		/// follow the equipment toggle.
		/// </summary>
		private void UpdateVisibility()
		{			
			UpdateSetBonus();
			
			equipmentsPanel.gameObject.SetActive(equipmentsButton.isToggled);
			powersPanel.gameObject.SetActive(powersButton.isToggled);
			holdEquipmentText.gameObject.SetActive(equipmentsButton.isToggled);
		}
	}
}
