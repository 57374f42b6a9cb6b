/*
 * Drives the building detail panel: for the improvement held in data it shows name, class, level
 * progress, boosts, the unlock history and a top-investors list, and lets the player invest gold
 * or gems toward the next level. Initialize subscribes to city, modifier, boost and server events,
 * and Shutdown removes them. OnUpdateUI is the central refresh: it resets the cached investment
 * figures before UpdateInvestment, UpdateUnlocks, UpdateBoosts and UpdateImprovement read them.
 * Three toggle tabs pick the visible panel, and each Update method returns early when its tab is
 * off. Investments go out through a ServerCommand; city change events then either refresh the same
 * level or move data to the family's next improvement.
 */
using System;
using System.Linq;
using Fabric.Answers;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Lorsalio.Analytics;

namespace Bellanor {
	/// <summary>
	/// Panel for one improvement held in the inherited data field; the three tab toggles (boosts,
	/// next level, top investors) select which sub-panel is filled and shown.
	/// </summary>
	public class DetailBuildingControl : ObjectControl {

		public ButtonController exitButton;
		public UnityEngine.UI.Button leftExitPanel;
		public TextMeshProUGUI buildingNameTxt;
		public TextMeshProUGUI buildingClassTxt;
		public TextMeshProUGUI buildingLevel;
		public Image buildingLevelImage;
		public TextMeshProUGUI buildingNextLevel;
		public Slider buildingProgress;
		public TextMeshProUGUI progressText;
		public TextMeshProUGUI nextLevelText;

		public ButtonToggleController buildingBoostsButton;
		public ButtonToggleController buildingNextLevelButton;
		public ButtonToggleController buildingTopInvestorsButton;

		public ButtonToggleController investGemsButton;
		public ButtonToggleController investGoldButton;

		public ButtonController investmentGoldButton;
		public ButtonController investmentGemsButton;

		public RectTransform investmentPanel;
		public RectTransform nextLevelPanel;
		public TextMeshProUGUI nextLevelTitle;
		public TextMeshProUGUI nextLevelLevel;
		public TextMeshProUGUI nextLevelDescription;
		public Image nextLevelNewBackground;
		public ImageLoader nextLevelImage;
		public TextMeshProUGUI nextLevelImageDescription;

		public RectTransform collectivePanel;
		public TextMeshProUGUI collectiveTitle;
		public TextMeshProUGUI collectiveDescription;
		public RectTransform[] collectivesBoosts;
		public ImageLoader[] collectivesImages;
		public TextMeshProUGUI[] collectivesDescriptions;

		public RectTransform individualPanel;
		public TextMeshProUGUI individualTitle;
		public TextMeshProUGUI individualDescription;
		public RectTransform[] individualsBoosts;
		public ImageLoader[] individualsImages;
		public TextMeshProUGUI[] individualsDescriptions;

	    public RectTransform unlockPanel;
	    public RectTransform unlockContent;
	    public GridLayoutGroup unlockLayout;
		public Scrollbar unlockScroll;
	    public DetailBuildingUnlockControl unlockPrefab;

		public RectTransform investorsPanel; 
		public RectTransform investorsContent;
		public GridLayoutGroup investorsLayout;
	    public Scrollbar investorsScroll;
	    public DetailBuildingInvestorControl investorPrefab;

		public Slider investmentSlider;
		public TextMeshProUGUI investmentTipText;
		public TextMeshProUGUI investmentDescription;
		public TextMeshProUGUI investmentCurrency;
		public TextMeshProUGUI investmentOverButton;

	    /// <summary>
	    /// True when the shown improvement is not among the city's pending upgrade targets, meaning
	    /// there is no investment toward it; set at the start of each OnUpdateUI.
	    /// </summary>
	    public bool isMaxed { get; set; }
		/// <summary>
		/// Owning view; OnExit and Shutdown close it through this reference when it is set.
		/// </summary>
		public ViewDetail view { get; set; }

		public ImageLoader buildingImage;
		public TextMeshProUGUI buildingActiveText;
		public Material buildingActive;
		public Material buildingInactive;
		public RectTransform activeBoostFx;
		public AnimationClip investAnim;
		public AnimationClip levelUpAnim;
		public RectTransform buildingTimerContent;
		public TextMeshProUGUI buildingTimerText;
		public Material desaturate;
		/// <summary>
		/// Runtime copy of the desaturate material, created on the first UI refresh and dropped in
		/// Shutdown.
		/// </summary>
		Material _desaturate;

		public ConfirmGemsPurchaseControl confirmControl;

		public ButtonController nextBuilding;
		public ButtonController prevBuilding;

		/// <summary>
		/// Cycle list for the next/previous buttons, holding one improvement per family, as built
		/// by UpdateBuildingsData.
		/// </summary>
		private List<ImprovementData> buildingsData = new List<ImprovementData>();

		/// <summary>
		/// Currency choice for the investment panel; it persists across building switches until
		/// Shutdown.
		/// </summary>
		bool _isGold = true;
		ServerCommand _command;

		/// <summary>
		/// City boost whose uid matches the shown family; while set, Update counts down its timer
		/// each frame.
		/// </summary>
		CityBoost _cityBoost;
		/// <summary>
		/// Unlocks grouped by type, rebuilt by UpdateUnlocksData with one entry per level at which
		/// an unlock appears or grows.
		/// </summary>
		Dictionary<ImprovementUnlockData.Type, List<ImprovementUnlockData>> _unlocks = new Dictionary<ImprovementUnlockData.Type, List<ImprovementUnlockData>>();
		/// <summary>
		/// Flattened copy of _unlocks, sorted from the highest unlock level down.
		/// </summary>
		List<ImprovementUnlockData> _mergedUnlocks = new List<ImprovementUnlockData>();

		private ImprovementData improvementData{ get { return data as ImprovementData; } }
		/// <summary>
		/// Improvement one step below the shown one in its family, i.e. the level already reached;
		/// it can be null at the bottom of a family.
		/// </summary>
		private ImprovementData previousImprovementData { get { return Game.instance.user.City.GetPreviousImprovementData(improvementData);} }

		private long _currentInvestment = 0;
		/// <summary>
		/// Amount already invested toward the shown level: the family's total investment minus the
		/// previous level's required amount. For example, a total of 1500 with a previous amount of
		/// 1000 gives 500. Zero doubles as "not computed", so a true zero is recomputed on every
		/// read; ResetInternalData and OnCityChange clear the cache.
		/// </summary>
		private long currentInvestment {
			get {
				if(_currentInvestment == 0) {
					var prevImprovement = Game.instance.user.City.GetPreviousImprovementData(improvementData);

					// With no previous level, the whole family investment counts toward this
					// level; with no investment recorded, the value is 0.
					if(prevImprovement != null && Game.instance.user.City.investments.ContainInvestment(improvementData.family)) {
						_currentInvestment = Game.instance.user.City.investments.GetInvestment(improvementData.family) - prevImprovement.amount;
					} else {
						_currentInvestment = Game.instance.user.City.investments.ContainInvestment(improvementData.family) ? Game.instance.user.City.investments.GetInvestment(improvementData.family) : 0;
					}
				}

				return _currentInvestment;
			}
		}

		private long _previousInvestment = 0;
		/// <summary>
		/// Required amount of the previous level, or 0 at the bottom of the family; cached like
		/// currentInvestment.
		/// </summary>
		private long previousInvestment {
			get {
				if(_previousInvestment == 0) {
					var prevImprovement = Game.instance.user.City.GetPreviousImprovementData(improvementData);

					if(prevImprovement != null) {
						_previousInvestment = prevImprovement.amount;
					}
				}

				return _previousInvestment;
			}
		}

		private long _maxInvestment = 0;
		/// <summary>
		/// Investment needed to go from the previous level to this one. For example, an amount of
		/// 3000 with a previous amount of 1000 gives 2000. It stays 0 while improvementData is
		/// null.
		/// </summary>
		private long maxInvestment {
			get {
				if(_maxInvestment == 0 && improvementData != null) {
					_maxInvestment = improvementData.amount - previousInvestment;
				}

				return _maxInvestment;
			}
		}

		/// <summary>
		/// Wires the buttons, slider and tab toggles to their handlers, then fills the static
		/// labels.
		/// </summary>
		protected override void Start() {			
			exitButton.onClick.AddListener(OnExit);
			leftExitPanel.onClick.AddListener(OnExit);
			investmentGoldButton.onClick.AddListener(TriggerPayGold);
			investmentGemsButton.onClick.AddListener(TriggerPayGems);
			investGoldButton.onClick.AddListener(TriggerGold);
			investGemsButton.onClick.AddListener(TriggerGems);
			investmentSlider.onValueChanged.AddListener(UpdateSlider);

			// Every tab toggle goes through the full OnUpdateUI so that panel visibility and
			// contents switch together.
			buildingNextLevelButton.onToggled += OnUpdateUI;
			buildingBoostsButton.onToggled += OnUpdateUI;
			buildingTopInvestorsButton.onToggled += OnUpdateUI;

			nextBuilding.onClick.AddListener(NextBuilding);
			prevBuilding.onClick.AddListener(PreviousBuilding);

			// Tab labels have their spaces tripled before display.
			buildingBoostsButton.text = Game.instance.text.GetText("building_boosts", true).Replace(" ", "   ");
			buildingNextLevelButton.text = Game.instance.text.GetText("building_next_level", true).Replace(" ", "   ");
			buildingTopInvestorsButton.text = Game.instance.text.GetText("building_top_investor", true).Replace(" ", "   ");
			investmentTipText.text = Game.instance.text.GetText("building_tip", true);
			investmentDescription.text = Game.instance.text.GetText("building_slider_description", true);
			investmentCurrency.text = Game.instance.text.GetText("currency", true);
			investmentOverButton.text = Game.instance.text.GetText("invest", true);
		}

		/// <summary>
		/// Detaches the listeners added in Start.
		/// </summary>
		protected override void OnDestroy() {
			exitButton.onClick.RemoveListener(OnExit);
			investmentGoldButton.onClick.RemoveListener(TriggerPayGold);
			investmentGemsButton.onClick.RemoveListener(TriggerPayGems);
			investGoldButton.onClick.RemoveListener(TriggerGold);
			investGemsButton.onClick.RemoveListener(TriggerGems);
			investmentSlider.onValueChanged.RemoveListener(UpdateSlider);

			buildingNextLevelButton.onToggled -= OnUpdateUI;
			buildingBoostsButton.onToggled -= OnUpdateUI;
			buildingTopInvestorsButton.onToggled -= OnUpdateUI;
		}

		/// <summary>
		/// Runs when the panel opens: resets the cached investment figures, subscribes to
		/// top-investor replies and to city, modifier and boost changes, and builds the list used
		/// for cycling.
		/// </summary>
		protected override void Initialize () {
			_command = new ServerCommand();

			ResetInternalData();

			Game.instance.serverEventDispatcher.AddListener<GetTopInvestors>(OnGetTopInvestors, NetworkEventDispatcher.Priority.Normal);

			Game.instance.user.Modifier.onChange += OnCityChange;
			Game.instance.user.City.onChange += OnCityChange;
			Game.instance.user.City.boosts.onChange += OnBoostsChange;
			Game.instance.user.City.boosts.onChildChange += OnBoostsChange;

			// The next and previous buttons are hidden whenever the user has a ForceBuildingClick
			// value.
			nextBuilding.gameObject.SetActive(Game.instance.user.ForceBuildingClick == null);
			prevBuilding.gameObject.SetActive(Game.instance.user.ForceBuildingClick == null);

			UpdateBuildingsData();

			// The panel opens on gold investment and on the boosts tab.
			investGoldButton.isToggled = true;
			buildingBoostsButton.isToggled = true;
			buildingBoostsButton.isToggled = true;
			buildingNextLevelButton.isToggled = false;
			buildingTopInvestorsButton.isToggled = false;

			Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
		}

		/// <summary>
		/// Mirrors Initialize: unsubscribes from every event added there, clears data and the
		/// tracked boost, and flags and closes the view.
		/// </summary>
		protected override void Shutdown () {			
			_desaturate = null;

			Game.instance.serverEventDispatcher.RemoveListener<GetTopInvestors>(OnGetTopInvestors);

			Game.instance.user.Modifier.onChange -= OnCityChange;
			Game.instance.user.City.onChange -= OnCityChange;
			Game.instance.user.City.boosts.onChange -= OnBoostsChange;
			Game.instance.user.City.boosts.onChildChange -= OnBoostsChange;

			data = null;
			_cityBoost = null;

			if(view != null) {
				view.hasBeenDestroyed = true;
				view.ViewClose();
			}
		}

		/// <summary>
		/// While a boost is tracked, redraws its remaining time every frame from local time. Once
		/// the time runs out it clears the boost and calls UpdateBoosts so the active state is read
		/// again.
		/// </summary>
		void Update() {
			 if(_cityBoost != null) {
				var timerDuration = _cityBoost.localCompleteAt.Get() - DateTime.Now;
				var duration = timerDuration.TotalMilliseconds;

				buildingTimerText.text = duration > 0 ? Utils.FormatTimeSpan(timerDuration) : "0s";
				buildingTimerText.ForceMeshUpdate();

				if(duration <= 0) {
					_cityBoost = null;
					UpdateBoosts();
				}

			 }
		}

		/// <summary>
		/// Full refresh. Exits early when no data is set; otherwise it recomputes isMaxed, clears
		/// the investment caches and rebuilds every section before toggling the panels for the
		/// selected tab.
		/// </summary>
		protected override void OnUpdateUI () {			 
			if(data == null) {
				return;
			}

			if(_desaturate == null) {
				_desaturate = Instantiate(desaturate) as Material;
			}

			if(Game.instance.user.City.nextImprovementsUid.Contains(improvementData.uid)) {
				isMaxed = false;
			} else {
				isMaxed = true;
			}

			if(improvementData == null) {
				OnExit();
			}

			// Caches must be cleared before the Update calls below, because they read
			// currentInvestment, previousInvestment and maxInvestment for the possibly changed
			// data.
			ResetInternalData();

			UpdateInvestment();
			UpdateUnlocks();
			UpdateBoosts();
			UpdateImprovement();

			confirmControl.gameObject.SetActive(false);

			// The investment panel shows only on the boosts tab and only when the level already
			// reached has individual boosts.
			investmentPanel.gameObject.SetActive(buildingBoostsButton.isToggled && previousImprovementData != null && previousImprovementData.individuals.Count > 0);
			unlockPanel.gameObject.SetActive(buildingNextLevelButton.isToggled);
			investorsPanel.gameObject.SetActive(buildingTopInvestorsButton.isToggled);

			// Top investors are requested from the server each time this tab is shown; the rows
			// appear in OnGetTopInvestors.
			if(buildingTopInvestorsButton.isToggled) {
				UpdateTopInvestors();
			}
		}

		/// <summary>
		/// Zero marks each cached investment figure as stale, so the next read recomputes it from
		/// city data.
		/// </summary>
		private void ResetInternalData() {
			_currentInvestment = 0;
			_previousInvestment = 0;
			_maxInvestment = 0;
		}

		/// <summary>
		/// Rebuilds the next-level tab as one row per merged unlock, highest level first. The row
		/// for the level being worked toward has no checkmark and uses the next-level font; all
		/// other rows are checked. Before that row is reached (foundLastActive false), grown
		/// unlocks show the value from this improvement's own unlock list instead of the
		/// accumulated one.
		/// </summary>
		private void UpdateUnlocks() {
			if(!buildingNextLevelButton.isToggled) {
				return;
			}

			UpdateUnlocksData();

			// Unlocks defined directly on the shown improvement, used as the nextUnlock source for
			// grown entries.
			var parentUnlocks = Game.instance.data.FindImprovementUnlocks(improvementData).ToList();
			Utils.DestroyChildren(unlockContent, true);

			var foundLastActive = false;
			var townhallFixAdded = false;

			foreach(ImprovementUnlockData unlock in _mergedUnlocks) {
				// For townhall families, all level-1 unlocks collapse into a single "basic
				// unlocks" row with an invisible image; later level-1 entries are skipped.
				if(improvementData.uid.StartsWith("townhall") && unlock.unlockedAt == 1) {
					if(townhallFixAdded) { 
						continue;
					}

					var control = Control.Clone(unlockPrefab);
					control.SetParent(unlockContent);
					control.description.text = Game.instance.text.GetText("improvement_basic_unlocks");
					control.imageDescription.text = string.Empty;
					control.image.LoadAsync("invisible");
					control.checkmark.gameObject.SetActive(true);
					control.level.text = Utils.FormatNumber(unlock.unlockedAt);
					control.level.fontSharedMaterial = control.textNormal;

					townhallFixAdded = true;
				} else { 
					var control = Control.Clone(unlockPrefab);
					control.SetParent(unlockContent);

					if(unlock.isNew) {
						control.imageDescription.text = string.Empty;
						control.level.text = Utils.FormatNumber(unlock.unlockedAt);

						var active = UpdateSpecificUnlock(unlock, null, false, control.image, control.description, control.imageDescription);
						control.gameObject.SetActive(active);

						if(unlock.unlockedAt == improvementData.level && !isMaxed) {
							if(!foundLastActive) { foundLastActive = true; }

							control.checkmark.gameObject.SetActive(false);
							control.level.fontSharedMaterial = control.textNextLevel;
						} else {
							control.checkmark.gameObject.SetActive(true);
							control.level.fontSharedMaterial = control.textNormal;
						}
					} else {
						// SingleOrDefault picks the entry of the same type and target from this
						// improvement's unlocks, or null if there is none.
						ImprovementUnlockData nextUnlock = parentUnlocks.SingleOrDefault(x => x.type == unlock.type && x.unlock == unlock.unlock);

						control.level.text = Utils.FormatNumber(unlock.unlockedAt);
						control.checkmark.gameObject.SetActive(true);
						control.level.fontSharedMaterial = control.textNormal;

						var active = UpdateSpecificUnlock(unlock, nextUnlock, foundLastActive, control.image, control.description, control.imageDescription);
						control.gameObject.SetActive(active);

						// When maxed, the first grown row reached sets foundLastActive, so every
						// later grown row shows its accumulated value.
						if(unlock.unlockedAt != improvementData.level || isMaxed) {
							control.checkmark.gameObject.SetActive(true);
							control.level.fontSharedMaterial = control.textNormal;

							if(isMaxed) {
								foundLastActive = true;
							}
						} else {
							if(!foundLastActive) { foundLastActive = true; }

							control.checkmark.gameObject.SetActive(false);
							control.level.fontSharedMaterial = control.textNextLevel;
						}
					}
				}
			}

			// More than four rows are top-aligned with the scrollbar at the top. Fewer rows are
			// centered vertically, and that centering is applied only when the layout is not
			// already centered.
			if(unlockContent.childCount > 4) {
				unlockLayout.childAlignment = TextAnchor.UpperCenter;
				unlockContent.anchoredPosition = Vector2.zero;
				unlockContent.pivot = new Vector2(0.0f, 1.0f);
				unlockScroll.value = 1.0f;
			} else {
				if(unlockLayout.childAlignment != TextAnchor.MiddleCenter) {
					unlockLayout.childAlignment = TextAnchor.MiddleCenter;
					unlockContent.anchoredPosition = new Vector2(0, -((rectTransform.rect.height - unlockContent.rect.height) / 2));
					unlockContent.pivot = new Vector2(0.0f, 0.5f);
					unlockScroll.value = 0.5f;
				}
			}
		}

		/// <summary>
		/// Fills one unlock's icon, description and optional image caption, and returns false only
		/// for a grown hero unlock on a townhall, whose row the caller then hides. For grown
		/// worker, hero and building unlocks, the caption shows nextUnlock.max when a nextUnlock is
		/// given and updatedNextLevelUnlock is false; otherwise it shows the unlock's own max.
		/// </summary>
		private bool UpdateSpecificUnlock(ImprovementUnlockData unlock, ImprovementUnlockData nextUnlock, bool updatedNextLevelUnlock, ImageLoader il, TextMeshProUGUI description, TextMeshProUGUI imageDescription) {
			var active = true;

			// The caption is cleared first, so cases that do not write it leave it empty.
			if(imageDescription != null) {
				imageDescription.text = string.Empty;
			}

			// New unlocks announce something gained for the first time; the else branch describes
			// growth of an existing unlock.
			if(unlock.isNew) {
				switch(unlock.type) {
					case ImprovementUnlockData.Type.Resource: {
						il.LoadAsync(unlock.unlock);
						description.text = string.Format(Game.instance.text.GetText("improvement_new_resource"), Game.instance.data.GetText(unlock.unlock));
						break;
					}
					case ImprovementUnlockData.Type.Worker: {
						var worker = Game.instance.user.FindWorkerByUid(unlock.unlock);
						il.LoadAsync(worker.headTextureName);
	                    description.text = string.Format(Game.instance.text.GetText("improvement_new_worker"), Utils.FormatTitle(worker.data.name));

						break;
					}
					case ImprovementUnlockData.Type.Hero: {
						var hero = Game.instance.user.FindCustomerByUid(unlock.unlock);
						il.LoadAsync(hero.headTextureName);
	                    description.text = string.Format(Game.instance.text.GetText("improvement_new_hero"), Utils.FormatTitle(hero.data.name));

						break;
					}
					case ImprovementUnlockData.Type.Adventure: {
						var adventure = Game.instance.data.FindAdventure(unlock.unlock);
						il.LoadAsync(adventure.uid);
	                    description.text = string.Format(Game.instance.text.GetText("improvement_new_adventure"), Utils.FormatTitle(adventure.name));

						break;
					}
					case ImprovementUnlockData.Type.Population: {
						il.LoadAsync("icon_city_population");
	                    description.text = Game.instance.text.GetText("improvement_new_population");

						break;
					}
					case ImprovementUnlockData.Type.Building: {
						// The first improvement listed for the unlocked family supplies the
						// display name. Whether the city already has its first step decides
						// between the new-level text with a level caption and the new-building
						// text.
						var improvement = Game.instance.data.ImprovementFamilies[unlock.unlock][0];
						il.LoadAsync("icon_building_" + unlock.unlock);

	                    if(Game.instance.user.City.IsImprovementFirstStep(improvement)) {
	                        description.text = string.Format(Game.instance.text.GetText("improvement_new_building_level"), improvement.name);

							if(imageDescription != null) {
		                        imageDescription.text = string.Format("{0} {1}+", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(unlock.max));
							}

							break;
	                    } else {
	                        description.text = string.Format(Game.instance.text.GetText("improvement_new_building"), improvement.name);
	                    }

						break;
					}
				}
			} else {
			    // Grown resource and population values are sums across levels (see
			    // UpdateUnlocksData); grown worker, hero and building values are the latest
			    // level's max.
			    switch(unlock.type) {
			        case ImprovementUnlockData.Type.Resource: {
						il.LoadAsync(unlock.unlock);
	                    description.text = string.Format(Game.instance.text.GetText("improvement_unlock_rate"), Game.instance.data.GetText(unlock.unlock));

						if(imageDescription != null) {
	                        imageDescription.text = string.Format("{0} {1}", Utils.FormatNumber(unlock.max), Game.instance.text.GetText("boost_per_hour"));
						}

						break;
					}
			        case ImprovementUnlockData.Type.Worker: {
						var worker = Game.instance.user.FindWorkerByUid(unlock.unlock);
						il.LoadAsync(worker.headTextureName);					
	                    description.text = string.Format(Game.instance.text.GetText("improvement_unlock_max_level"), worker.data.name);

						var newLevelValue = nextUnlock != null && !updatedNextLevelUnlock ? nextUnlock.max : unlock.max;

						if(imageDescription != null) {
	                        imageDescription.text = string.Format("{0} {1}+", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(newLevelValue));
						}

						break;
					}
			        case ImprovementUnlockData.Type.Hero: {
						if(improvementData.uid.StartsWith("townhall")) {
							active = false;
						} else {
							var hero = Game.instance.user.FindCustomerByUid(unlock.unlock);
							il.LoadAsync(hero.headTextureName);					
		                    description.text = string.Format(Game.instance.text.GetText("improvement_unlock_max_level"), hero.data.name);

							var newLevelValue = nextUnlock != null && !updatedNextLevelUnlock ? nextUnlock.max : unlock.max;

							if(imageDescription != null) {
		                        imageDescription.text = string.Format("{0} {1}+", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(newLevelValue));
							}
						}

			            break;
			        }
			        case ImprovementUnlockData.Type.Adventure: {
						var adventure = Game.instance.data.FindAdventure(unlock.unlock);
						il.LoadAsync(adventure.uid);
						description.text = string.Format(Game.instance.text.GetText("improvement_new_floors"), Utils.FormatTitle(adventure.name));

						if(imageDescription != null) {
	                        imageDescription.text = string.Empty;
						}

						break;
					}
					case ImprovementUnlockData.Type.Population: {
						il.LoadAsync("icon_city_population");
	                    description.text = Game.instance.text.GetText("improvement_new_population");

						if(imageDescription != null) {
							imageDescription.text = string.Format("{0} {1}", Game.instance.text.GetText("improvement_new_pop"), Utils.FormatNumber(unlock.max));
						}

						break;
					}
			        case ImprovementUnlockData.Type.Building: {
						var improvement = Game.instance.data.ImprovementFamilies[unlock.unlock][0];
						il.LoadAsync("icon_building_" + unlock.unlock);
	                    
						description.text = string.Format(Game.instance.text.GetText("improvement_new_building_level"), improvement.name);

						var newLevelValue = nextUnlock != null && !updatedNextLevelUnlock ? nextUnlock.max : unlock.max;

						if(imageDescription != null) {
							imageDescription.text = string.Format("{0} {1}+", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(newLevelValue));
						}

						break;
					}
				}
			}

			return active;
		}

		/// <summary>
		/// Refreshes the active-boost header on every call, then, on the boosts tab only, fills the
		/// next-level preview and the individual and collective boost slots.
		/// </summary>
		private void UpdateBoosts() {
			// SingleOrDefault matches the city boost whose uid equals the family; the header shows
			// as active only if it exists and reports isActive.
			_cityBoost = Game.instance.user.City.boosts.SingleOrDefault(x => x.uid == improvementData.family);

			if(_cityBoost != null && _cityBoost.isActive) {
				activeBoostFx.gameObject.SetActive(true);
				buildingTimerContent.gameObject.SetActive(true);

				buildingActiveText.text = Game.instance.text.GetText("building_active");
				buildingActiveText.fontSharedMaterial = buildingActive; 
			} else {
				activeBoostFx.gameObject.SetActive(false);
				buildingTimerContent.gameObject.SetActive(false);

				buildingActiveText.text = Game.instance.text.GetText("building_inactive");
				buildingActiveText.fontSharedMaterial = buildingInactive; 
			}

			if(!buildingBoostsButton.isToggled) {
				return;
			}

			// The preview uses the first merged unlock at the target level. Because the list is
			// sorted from the top down, that is the first entry found at that level.
			if(!isMaxed) {
				UpdateUnlocksData();

				foreach(ImprovementUnlockData unlock in _mergedUnlocks) {
					if(unlock.unlockedAt == improvementData.level) {
						nextLevelLevel.text = Utils.FormatNumber(unlock.unlockedAt);
		                nextLevelTitle.text = Game.instance.text.GetText("building_next_unlocks");

						if(unlock.isNew) {
							UpdateSpecificUnlock(unlock, null, false, nextLevelImage, nextLevelDescription, nextLevelImageDescription);
						} else {
		                	var nextUnlock = Game.instance.data.FindImprovementUnlocks(improvementData).SingleOrDefault(x => x.type == unlock.type && x.unlock == unlock.unlock);
							UpdateSpecificUnlock(unlock, nextUnlock, false, nextLevelImage, nextLevelDescription, nextLevelImageDescription);
						}

						break;
					}
				}
			}

			// While upgrading, the boosts shown are those of the level already reached; a maxed
			// building shows its own.
			var boostImprovement = isMaxed ? improvementData : previousImprovementData;

			nextLevelPanel.gameObject.SetActive(!isMaxed);
			individualPanel.gameObject.SetActive(false);
			collectivePanel.gameObject.SetActive(false);

			if(boostImprovement != null) {
				if(boostImprovement.individuals.Count > 0) { 
					individualPanel.gameObject.SetActive(true);
					individualTitle.text = Game.instance.text.GetText("instant_title");

					// All slots are hidden first, and then only the first min(boost count, slot
					// count) are filled. The shared description label is overwritten per boost, so
					// the last boost's type decides its text.
					foreach(RectTransform rt in individualsBoosts) {
						rt.gameObject.SetActive(false);
					}

					for(var i = 0; i < boostImprovement.individuals.Count && i < individualsBoosts.Length; i++) {
						var boost = boostImprovement.individuals[i];
						individualsBoosts[i].gameObject.SetActive(true);

						switch(boost.individualBoostType) {
							case BoostData.IndividualBoostType.CustomerXp: {
								individualDescription.text = Game.instance.text.GetText("boost_xp_title");
								// For this boost type, modifies holds a dotted path whose second
								// segment is the customer uid.
								individualsImages[i].LoadAsync(Game.instance.user.FindCustomerByUid(boost.modifies.Split('.')[1]).headTextureName);
								individualsDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.IndividualBoostType.PlayerXp: { 
								individualDescription.text = Game.instance.text.GetText("boost_xp_title");
								individualsImages[i].LoadAsync("level_player");
								individualsDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.IndividualBoostType.QuestTime: {
								individualDescription.text = Game.instance.text.GetText("boost_time_title");
								individualsImages[i].LoadAsync("icon_adventure");
								// The value is negated before building the span, and the minus is
								// written as text. For example, a value of -600 gives a 600-second
								// span shown as a reduction.
								var ts = TimeSpan.FromSeconds(-boost.val);
								individualsDescriptions[i].text = string.Format("-{0}", Utils.FormatTimeSpan(ts));
								break;
							}
							case BoostData.IndividualBoostType.ResourceQuantity: {
								individualDescription.text = Game.instance.text.GetText("boost_resource_title");
								individualsImages[i].LoadAsync(boost.modifies);
								individualsDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.IndividualBoostType.WorkerXp: { 
								individualDescription.text = Game.instance.text.GetText("boost_xp_title");
								individualsImages[i].LoadAsync(Game.instance.user.FindWorkerByUid(boost.modifies.Split('.')[1]).headTextureName);
								individualsDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.IndividualBoostType.Energy: {
								individualDescription.text = Game.instance.text.GetText("boost_energy_title");
								individualsImages[i].LoadAsync("icon_energy");
								// Fractions are shown as percentages: a value of 0.25 displays as
								// 25%.
								individualsDescriptions[i].text = string.Format("{0}%", boost.val * 100f);
								break;
							}
							case BoostData.IndividualBoostType.Upgrade: {
								individualDescription.text = Game.instance.text.GetText("boost_upgrade_title");
								individualsImages[i].LoadAsync("icon_upgrade");
								var ts = TimeSpan.FromSeconds(-boost.val);
								individualsDescriptions[i].text = string.Format("-{0}", Utils.FormatTimeSpan(ts));
								break;
							}
						}
					}
				}

				if(boostImprovement.collectives.Count > 0) {
					collectivePanel.gameObject.SetActive(true);
					collectiveTitle.text = Game.instance.text.GetText("boost_title");

					foreach(RectTransform rt in collectivesBoosts) {
						rt.gameObject.SetActive(false);
					}

					// Slot i always belongs to boost i, so a skipped DisciplineCapacity boost
					// leaves its slot hidden instead of shifting later boosts up.
					for(var i = 0; i < boostImprovement.collectives.Count && i < collectivesBoosts.Length; i++) { 
						var boost = boostImprovement.collectives[i];
						if(boost.collectiveBoostType == BoostData.CollectiveBoostType.DisciplineCapacity) {
							continue;
						}

						collectivesBoosts[i].gameObject.SetActive(true);

						switch(boost.collectiveBoostType) {
							case BoostData.CollectiveBoostType.CustomerPower: {
								collectivesImages[i].LoadAsync(Game.instance.user.FindCustomerByUid(boost.modifies.Split('.')[1]).headTextureName);
								collectiveDescription.text = Game.instance.text.GetText("boost_power_title");
								collectivesDescriptions[i].text = string.Format("+{0}%", Utils.FormatNumber(boost.val * 100f));
								break;
							}
							case BoostData.CollectiveBoostType.Discipline: { 
								collectivesImages[i].LoadAsync(boost.modifies);
								collectiveDescription.text = Game.instance.text.GetText("boost_discipline_title");
								collectivesDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.CollectiveBoostType.PlayerXp: {
								collectivesImages[i].LoadAsync("level_player");
								collectiveDescription.text = Game.instance.text.GetText("boost_xp_title");
								collectivesDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.CollectiveBoostType.QuestTime: {
								collectivesImages[i].LoadAsync("icon_adventure");
								collectiveDescription.text = Game.instance.text.GetText("boost_time_title");
								collectivesDescriptions[i].text = string.Format("{0}%", boost.val * 100f);
								break;
							}
							case BoostData.CollectiveBoostType.ResourceRate: {
								// For resource rate and worker XP, the lookup key is the part of
								// modifies before the first underscore.
								collectivesImages[i].LoadAsync(boost.modifies.Split('_')[0]);
								collectiveDescription.text = Game.instance.text.GetText("boost_per_hour_title");
								collectivesDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.CollectiveBoostType.WorkerXp: {
								collectivesImages[i].LoadAsync(Game.instance.user.FindWorkerByUid(boost.modifies.Split('_')[0]).headTextureName);
								collectiveDescription.text = Game.instance.text.GetText("boost_xp_title");
								collectivesDescriptions[i].text = string.Format("+{0}", Utils.FormatNumber(boost.val));
								break;
							}
							case BoostData.CollectiveBoostType.Upgrade: { 
								collectivesImages[i].LoadAsync("icon_upgrade");
								collectiveDescription.text = Game.instance.text.GetText("boost_upgrade_title");
								collectivesDescriptions[i].text = string.Format("{0}%", boost.val * 100f);
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears the list and asks the server for the family's top investors. Cycling is disabled
		/// until the reply arrives, so a reply cannot land on a different building.
		/// </summary>
		private void UpdateTopInvestors() {			
			if(!buildingTopInvestorsButton.isToggled) {
				return;
			}

			Utils.DestroyChildren(investorsContent, true);

			nextBuilding.interactable = false;
			prevBuilding.interactable = false;

			Game.instance.ServerSend("command", "GetTopInvestors", "family", improvementData.family);
		}

		/// <summary>
		/// Handles the top-investors reply: re-enables cycling, picks the layout (more than five
		/// rows are top-aligned, fewer are centered) and adds one ranked row per entry in server
		/// order.
		/// </summary>
		private void OnGetTopInvestors(object eventHandler, NetworkEventDispatcher.EventArgs args) {		
			var evt = args.evt as GetTopInvestors;
			nextBuilding.interactable = true;
			prevBuilding.interactable = true;

			var investors = evt.topInvestors;

			if(investors != null) {
				int pos = 1;

				if(investors.Count > 5) {
					investorsLayout.childAlignment = TextAnchor.UpperCenter;
					investorsContent.anchoredPosition = Vector2.zero;
					investorsContent.pivot = new Vector2(0.0f, 1.0f);
					investorsScroll.value = 1.0f;
				} else {
					if(investorsLayout.childAlignment != TextAnchor.MiddleCenter) {
						investorsLayout.childAlignment = TextAnchor.MiddleCenter;
						investorsContent.anchoredPosition = new Vector2(0, -((rectTransform.rect.height - investorsContent.rect.height) / 2));
						investorsContent.pivot = new Vector2(0.0f, 0.5f);
						investorsScroll.value = 0.5f;
					}
				}

				// Each entry is a dictionary whose "id" is matched against city members for the
				// name and whose "a" holds the amount. A name is filled only for current members,
				// and the mayor gets a distinct font material.
				foreach(Dictionary<string, object> investor in investors) {
					var control = Control.Clone(investorPrefab, false);
					control.SetParent(investorsContent);

					var user = Game.instance.user.City.members.SingleOrDefault(x => x.id == investor["id"] as string);

					if(user != null) {
						control.username.text = user.name;
						control.username.fontSharedMaterial = user.id == Game.instance.user.City.mayorId ? control.cityMayor : control.cityMember;
					}

					control.amount.text = Utils.abreviateNumber((long)investor["a"]);
					// Ranks start at 1 and follow the order of the list.
					control.rank.text = string.Format("{0}. ", Utils.FormatNumber(pos));
					pos++;
				}
			}
		}

		/// <summary>
		/// Fills the header and progress bar. The townhall swaps the city name into the big title
		/// and its building name into the class line; other families map to a class label in
		/// groups.
		/// </summary>
		private void UpdateImprovement() {
			if(improvementData != null) {
				buildingNameTxt.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(improvementData));

				var title = Utils.FormatTitle(Game.instance.data.FindImprovementName(improvementData));

				if(improvementData.family != null) {
					switch(improvementData.family) {
						case "townhall": {
							buildingClassTxt.text = title;
							title = Game.instance.user.City.GetName();
							break;
						}
						case "traininghall":
						case "temple":
						case "magicschool":
						case "hunterslodge":
						case "fightersguild":
						case "thiefhideout":
						case "fountain":
						case "cathedral":
						case "warcollege":
						case "port":
						case "theater": {
							buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("hero_building"));
							break;				
						}
						case "tavern": {
							buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("quest_building"));
							break;			
						}
						case "park":
						case "forge":
						case "market":
						case "tradersquare":
						case "sorcerertower":
						case "guildhouse":
						case "minerguild": {
							buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("worker_building"));
							break;			
						}
						case "ironmine":
						case "sawmill":
						case "tannery":
						case "garden":
						case "foundry":
						case "finewoods":
						case "textile":
						case "refinery":
						case "gemcutters":
						case "manabeacon": {
							buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("resource_building"));
							break;
						}
					}
				}

				buildingNameTxt.text = title;
		
				buildingImage.LoadAsync("building_" + improvementData.family);

				// The shown data is the target level, so the current level displays as one below
				// it, and the bar is invested over needed. For example, 500 of 2000 gives 0.25.
				if(!isMaxed) { 
					buildingLevel.text = (improvementData.level-1).ToString();
					buildingNextLevel.text = improvementData.level.ToString();

					buildingProgress.minValue = 0;
					buildingProgress.maxValue = 1;
					buildingProgress.value = ((float)currentInvestment/(float)maxInvestment);

					nextLevelText.text = string.Empty;
					progressText.text = string.Format("{0} <color=#DDDDDD>/ {1}", Utils.FormatNumber(currentInvestment), Utils.FormatNumber(maxInvestment));
				} else {
					buildingLevel.text = improvementData.level.ToString();
					buildingNextLevel.text = Game.instance.text.GetText("building_level_capped");

					buildingProgress.minValue = 0;
					buildingProgress.maxValue = 1;
					buildingProgress.value = ((float)1);

					nextLevelText.text = string.Empty;
					progressText.text = string.Empty;

					// Builds the next level's uid by replacing the last two characters with the
					// level plus one as two digits: a uid ending in 05 at level 5 becomes one
					// ending in 06. This relies on uids ending in a two-digit level.
					var nextUID = improvementData.uid.Substring(0, improvementData.uid.Length - 2) + string.Format("{0:D2}", improvementData.level + 1);

					if(Game.instance.data.Improvements.ContainsKey(nextUID)) {
						var nextData = Game.instance.data.Improvements[nextUID];
						// A non-null parent is the improvement that must be reached first; its
						// name and level replace the capped label with a blocked message.
						var parent = Game.instance.user.City.GetNextStepToUnlock(nextData);

						if(parent != null) {
							buildingNextLevel.text = string.Empty;
							nextLevelText.text = Game.instance.text.GetText("building_level_blocked") + string.Format("\n<size=-5>{0}", string.Format(Game.instance.text.GetText("building_parent"), Game.instance.data.FindImprovementName(parent), parent.level));
						}
					}
				}

				buildingLevel.ForceMeshUpdate();
				nextLevelText.ForceMeshUpdate();
				progressText.ForceMeshUpdate();
			}
		}

		/// <summary>
		/// Enables the investment controls and sets the slider range. The minimum is the constant
		/// share of the needed amount, rounded. When that share would overshoot the target, it is
		/// cut to what remains: with 2000 needed, a share of 0.05 gives 100, but with 1950 already
		/// invested the minimum becomes 50. The maximum is never below the minimum.
		/// </summary>
		private void UpdateInvestment() {
			if(improvementData != null) {
				investGoldButton.interactable = true;
				investGemsButton.interactable = true;

				investmentGoldButton.interactable = true;				
				investmentGemsButton.interactable = true;	

				investmentSlider.interactable = true;

				var investmentMinValue = System.Math.Round(maxInvestment * Game.instance.data.Constants.minimumInvestment);

				if(!isMaxed) {
		            investmentMinValue = currentInvestment + investmentMinValue > maxInvestment ? maxInvestment - currentInvestment : investmentMinValue;
				}

				investmentSlider.minValue = Convert.ToSingle(investmentMinValue);
				investmentSlider.maxValue = !isMaxed ? Mathf.Max(investmentSlider.minValue, maxInvestment - currentInvestment) : maxInvestment;

				// A raw value of 1 is clamped up by UpdateSlider, so the slider starts at its
				// minimum.
				UpdateSlider(1.0f);

				investGoldButton.isToggled = _isGold;
				investGemsButton.isToggled = !_isGold;
				investmentGoldButton.gameObject.SetActive(_isGold);
				investmentGemsButton.gameObject.SetActive(!_isGold);
			}
		}

		/// <summary>
		/// Passes the requested value and the minimum step to Utils.MRound, clamps the result into
		/// the slider range and refreshes the pay button. It does nothing when the slider maximum
		/// is 0.
		/// </summary>
		private void UpdateSlider(float f) {
			var realMinimumInvestment = Mathf.Round((maxInvestment * Game.instance.data.Constants.minimumInvestment));

			if(investmentSlider.maxValue != 0) {
				var value = Mathf.Max(investmentSlider.minValue, Mathf.Min(investmentSlider.maxValue, Utils.MRound(f, (long)realMinimumInvestment)));

				investmentSlider.value = value;
				UpdateSliderState();
			}
		}

		/// <summary>
		/// With gold, the pay button is enabled only when the user's gold covers the slider amount.
		/// With gems it stays enabled, and TriggerPayGems checks the balance on click.
		/// </summary>
		private void UpdateSliderState() {
			if(_isGold) {
				investmentGoldButton.interactable = (long)Game.instance.user.Gold >= investmentSlider.value;
				investmentGoldButton.text = Utils.abreviateNumber(investmentSlider.value);
			} else {
				investmentGemsButton.interactable = true;
				investmentGemsButton.text = Utils.abreviateNumber(City.GemsCostForGoldInvestment(Convert.ToInt64(investmentSlider.value)));
			}
		}

		/// <summary>
		/// Walks the family's levels up to the shown one. It records each unlock once as new at its
		/// first level, then again at each later level that lists it. Population and resource
		/// values accumulate: +50 at level 2 and +30 at level 4 give entries of 50 and 80. Other
		/// types take the later level's max. LastOrDefault reads the most recently added entry, so
		/// the result relies on the levels arriving in family list order.
		/// </summary>
		void UpdateUnlocksData() {
			_unlocks.Clear();

			var allOutlocks = Game.instance.data.ImprovementFamilies[improvementData.family].Where(x => x.level <= improvementData.level);

			foreach(ImprovementData data in allOutlocks) {
				var imUnlocks = Game.instance.data.FindImprovementUnlocks(data);
				
				foreach(ImprovementUnlockData unlock in imUnlocks) {					
					if(_unlocks.ContainsKey(unlock.type)) {
						var lastUnlock = _unlocks[unlock.type].LastOrDefault(x => x.unlock == unlock.unlock);

						if(lastUnlock != null) {
							var maxValue = unlock.max;

							if(lastUnlock.type == ImprovementUnlockData.Type.Population || lastUnlock.type == ImprovementUnlockData.Type.Resource) {
								maxValue = lastUnlock.max + unlock.max;
							}

							_unlocks[unlock.type].Add(new ImprovementUnlockData(unlock.type, unlock.unlock, maxValue, data.level, false));
						} else {
							_unlocks[unlock.type].Add(new ImprovementUnlockData(unlock.type, unlock.unlock, unlock.max, data.level, true));
						}
					} else {
						_unlocks.Add(unlock.type, new List<ImprovementUnlockData>{ new ImprovementUnlockData(unlock.type, unlock.unlock, unlock.max, data.level, true) });
					}
				}
			}

			_mergedUnlocks.Clear();

			foreach(var lst in _unlocks.Select(x => x.Value)) {
				_mergedUnlocks.AddRange(lst);
			}

			// Sorted with the highest unlock level first.
			_mergedUnlocks.Sort((x, y) => y.unlockedAt.CompareTo(x.unlockedAt));
		}
		
		/// <summary>
		/// Switching currency only acts when the gold toggle was off; it rebuilds the slider and
		/// then unsets the other toggle.
		/// </summary>
		private void TriggerGold() {
			if(!investGoldButton.isToggled) {
				_isGold = true;
				UpdateInvestment();
				investGemsButton.isToggled = false;
			}
		}

		private void TriggerGems() {
			if(!investGemsButton.isToggled) {
				_isGold = false;
				UpdateInvestment();
				investGoldButton.isToggled = false;
			}
		}

		/// <summary>
		/// Sends the slider amount as a gold investment and plays the sound, effect and animation
		/// at once, without waiting for the server reply.
		/// </summary>
		private void TriggerPayGold() {
			_command.Send("command", "CityInvestment", "improvement", improvementData.uid, "amount", Convert.ToInt64(investmentSlider.value), "useGems", false, "gemsPrediction", 0);

			//Play invest sound
		    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
			Game.instance.fxManager. BuildingDetailInvest(buildingImage.gameObject);
			GetComponent<Animation>().Play(investAnim.name);
		}

		/// <summary>
		/// Compares the gem cost of the slider amount with the user's gems. If there are enough it
		/// opens the confirm dialog, and only a Confirm result logs the analytics event and sends a
		/// gem investment; otherwise the missing-gems popup is shown.
		/// </summary>
		private void TriggerPayGems() {
			var cost = City.GemsCostForGoldInvestment(Convert.ToInt64(investmentSlider.value));

			if(Game.instance.user.Gems >= cost) {
				confirmControl.gameObject.SetActive(true);

                confirmControl.Init((result) => {
		            if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
		            {
		            	Analytics.LogEvent("Gems:Purchase:BuildingInvestment:" + Game.instance.data.FindImprovementName(improvementData) +
		                    ":" + improvementData.uid + ":" + cost);

						// The gem prediction is recomputed from the slider value at confirm time,
						// not taken from the cost shown when the dialog opened.
						_command.Send("command", "CityInvestment", "improvement", improvementData.uid, "amount", Convert.ToInt64(investmentSlider.value), "useGems", true, "gemsPrediction", City.GemsCostForGoldInvestment(Convert.ToInt64(investmentSlider.value)));
						Game.instance.fxManager. BuildingDetailInvest(buildingImage.gameObject);
		            }
		        });

			} else { 
				PopupUtils.MissingGemsShow(false); 
			}
		}

		/// <summary>
		/// Moves to the next entry and wraps from the last to the first; data not in the list
		/// starts at the first entry.
		/// </summary>
		private void NextBuilding() {
			var index = buildingsData.IndexOf(improvementData);
			
			if(index == -1) {
				data = buildingsData.First();
			} else { 
				data = index == buildingsData.Count-1 ? buildingsData.First() : buildingsData.ElementAt(index+1);
			}
			
			confirmControl.gameObject.SetActive(false);
		}
		
		/// <summary>
		/// Moves to the previous entry and wraps from the first to the last.
		/// </summary>
		private void PreviousBuilding() {
			var index = buildingsData.IndexOf(improvementData);
			
			if(index == -1) {
				data = buildingsData.First();
			} else { 
				data = index == 0 ? buildingsData.Last() : buildingsData.ElementAt(index-1);
			}
			
			confirmControl.gameObject.SetActive(false);
		}
		
		/// <summary>
		/// Collects every pending upgrade target first, then adds current improvements only for
		/// families without a target, so each family appears once.
		/// </summary>
		private void UpdateBuildingsData() {
			buildingsData.Clear();

			foreach(string uid in Game.instance.user.City.nextImprovementsUid) {
				buildingsData.Add(Game.instance.data.Improvements[uid]);
			}

			foreach(string uid in Game.instance.user.City.currentImprovementsUid) {
				var currentImprovement = Game.instance.data.Improvements[uid];

				if(buildingsData.SingleOrDefault(x => x.family == currentImprovement.family) == null) {
					buildingsData.Add(currentImprovement);
				}
			}
		}

		void OnExit() {
			if(view != null) {
				view.ViewClose();
			}
		}

		/// <summary>
		/// City or modifier change. Clears the caches; if the shown level is still a target, it
		/// resets the slider and refreshes the list, header and boosts. Otherwise the level was
		/// reached, so it switches data to the family's next improvement and plays the level-up
		/// effect. With no next improvement, it runs UpdateUI when not maxed and only refreshes
		/// boosts when maxed.
		/// </summary>
		private void OnCityChange(object sender, System.EventArgs e) {
			_previousInvestment = 0;
			_currentInvestment = 0;
			_maxInvestment = 0;

			if(Game.instance.user.City.nextImprovementsUid.Contains(improvementData.uid)) {
				investmentSlider.maxValue = maxInvestment - currentInvestment;
				// The slider is reset to one minimum step of the needed amount, without clamping
				// through UpdateSlider.
				investmentSlider.value = Mathf.Round((maxInvestment * Game.instance.data.Constants.minimumInvestment));
				UpdateSliderState();
				
				UpdateBuildingsData();
				UpdateImprovement();	
				UpdateBoosts();
			} else {
				var newImprovement = Game.instance.user.City.GetNextFamilyImprovementData(improvementData.family);

				if(newImprovement != null) {
					data = newImprovement;

					Game.instance.fxManager.BuildingDetailLevelUp(buildingLevelImage.gameObject);
					GetComponent<Animation>().Play(levelUpAnim.name);
				} else {
					if(!isMaxed) {
						UpdateUI();
					} else {
						UpdateBoosts();
					}
				}
			}
		}

		private void OnBoostsChange(object sender, CallbackArg e) {
			UpdateBoosts();
		}

		/// <summary>
		/// Plays the generic click sound; nothing in this class calls it.
		/// </summary>
		public void PlaySoundOnSliderClick()
		{
			Game.instance.soundManager.PlaySound ( eSoundId.eSFX_GenericClick );
		}
	}
}
