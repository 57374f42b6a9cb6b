/*
 * Renders one card in an inventory-style grid and keeps it current while the card is alive. The
 * card's data is a CardInfo wrapping an InventoryItem, an InventoryItemProxy, an ItemData or a
 * TradeItemData, plus the display mode, an optional hero or visitor, and per-card flags.
 * OnUpdateUI refreshes the info panel, item visual, unlock progress bar, inventory counter and
 * notification in that order; later steps read state that earlier ones set. Initialize subscribes
 * to user inventory, resource and energy events that re-run parts of that refresh, and Shutdown
 * removes those subscriptions and destroys the spawned child controls so the card can be reused.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

namespace Bellanor {
	public class InventoryItemCardControl : CardControl {
		/// <summary>
		/// Payload assigned to the card's data; every accessor below casts data to this type. The
		/// inner data decides which branch each update method takes, and the mutable flags are read
		/// and written by the card itself while it is shown.
		/// </summary>
		public class CardInfo {
			public InventoryControl.Mode mode;
			public object data;
			public Customer hero;
			public Visitor visitor;
			/// <summary>
			/// Set to true on long press, before the selection is processed, and never reset by
			/// this class.
			/// </summary>
			public bool forceAutoCraft = false;
			/// <summary>
			/// Toggled on every selection tap; in Repair mode it drives whether the repair
			/// selection marker is visible.
			/// </summary>
			public bool repair = false;

			public CardInfo(InventoryControl.Mode mode, object data, Customer hero = null, Visitor visitor = null) {
				this.mode = mode;
				this.data = data;
				this.hero = hero;
				this.visitor = visitor;
			}
		}

		public ItemControl itemPrefab;
		/// <summary>
		/// Created lazily by UpdateItem on first use and then reused on every refresh; cleared in
		/// Shutdown together with its spawned object.
		/// </summary>
		ItemControl itemControl;

		public RectTransform itemContent;
		public Animator itemContentAnimator;
		public TextMeshProUGUI notificationText;
		public TextMeshProUGUI unknownText;
		public TextMeshProUGUI inventoryText;
		public Image inventoryImage;
		public TextMeshPro itemName;
		public Image currentlyCrafting;
		public RectTransform unlockContent;
		public TextMeshProUGUI unlockProgressText;
		public Slider unlockProgress;
		public InventoryItemSimpleUnlockControl unlockPrefab;
		public RectTransform simpleUnlockContent;
		/// <summary>
		/// Lazily created by UpdateProgressBar and reused; Shutdown destroys its object under
		/// simpleUnlockContent.
		/// </summary>
		InventoryItemSimpleUnlockControl unlockControl;
		public TextMeshProUGUI masteredText;
		public RectTransform resourcesContent;
		public InventoryItemRequirementControl resourcePrefab;
		public RectTransform unavailableContent;
		public TextMeshProUGUI unavailableText;
		public RectTransform chestContent;
		public TextMeshProUGUI chestText;
		public TextMeshProUGUI chestToOpenText;
		public RectTransform blueprintContent;
		public TextMeshProUGUI blueprintText;
		public TextMeshProUGUI blueprintToUnlockText;

		//REPAIR
		public RectTransform repairContent;
		public ImageLoader repairOwnerImage;
		public TextMeshProUGUI repairPowerText;
		public TextMeshProUGUI repairGemsCost;
		public Image repairSelection;

		// Quest 
		public RectTransform questContent;
		public TextMeshProUGUI questSurvivalText;
		public TextMeshProUGUI questBreakText;

		// Dialog
		public RectTransform dialogContent;
		public TextMeshProUGUI energyCostText;
		public TextMeshProUGUI goldText;

		// Trade
		public RectTransform tradeContent;
		public TextMeshProUGUI tradeGoldText;

		public ButtonController infoButton;
		public Image tradeFromQuestIcon;

		public Material saturation;
		/// <summary>
		/// Per-card copy of the saturation material; assigned to inventoryImage when a count is
		/// zero so the change does not touch the shared asset.
		/// </summary>
		Material _saturation;
		public Image backgroundImage;
		public Color disabledColor;
		public Color transparentDisabledColor;

		public Sprite regularCardUp;
		public Sprite regularCardDown;
		/// <summary>
		/// Each SpriteState carries only the pressed sprite; the matching up sprite is written
		/// separately to backgroundImage, so the two must be switched together to keep the card
		/// consistent.
		/// </summary>
		SpriteState regularSS;
		public Sprite redCardUp;
		public Sprite redCardDown;
		SpriteState redSS;

		public Sprite starCardUp;
		public Sprite starCardDown;
		SpriteState starSS;

		public Material[] qualitiesNameMaterials;
		public Material[] breakChanceMaterials;

		public Material normalText;
		public Material negativeText;
		public Material chestTextMaterial;

		/// <summary>
		/// Energy cost computed in the Visitor branch of UpdateInfoPanel and read later by
		/// UpdateInventory to decide whether the card shows as affordable.
		/// </summary>
		long _energyCost = 0;

		/// <summary>
		/// Set by UpdateInfoPanel when this ItemData is the bonus of its parent item's current
		/// unlock; UpdateItem then draws it as a recipe. Reset at the start of each OnUpdateUI.
		/// </summary>
		bool toUnlock = false;

		/// <summary>
		/// Reads and writes the flag on the current CardInfo, so data must be non-null whenever
		/// this is used.
		/// </summary>
		bool repair {
			get {
				return (data as CardInfo).repair;
			}
			set {
				(data as CardInfo).repair = value;
			}
		}


		// technically called before Start() so you have time to change it
		protected override void Awake() {
			base.Awake();

			// Builds the three pressed-sprite states once, so UpdateInventory can swap the button
			// look without allocating.
			regularSS = new SpriteState() {
				pressedSprite = regularCardDown
			};

			redSS = new SpriteState() {
				pressedSprite = redCardDown
			};

			starSS = new SpriteState() {
				pressedSprite = starCardDown
			};
		}

		protected override void Start() {
			base.Start();

			// create a copy our material so we can change it without effecting the prefab
			_saturation = Instantiate(saturation) as Material;
		}

		protected override void OnDestroy() {
			base.OnDestroy();
			_saturation = null;
		}

		// get rid of the callbacks when we leave
		protected override void Shutdown() {
			// Each removal here mirrors a subscription in Initialize or the data setter; a missing
			// one would leave this pooled card reacting to events for data it no longer shows.
			base.Shutdown();
	
			// unregister event listen
			onLongPress -= OnLongPress;
			selectionButton.onClick.RemoveListener(OnSelection);
			infoButton.onClick.RemoveListener(OnInfoClick);

			// Going through the data setter also detaches the item and energy callbacks of the
			// previous inventory item.
			data = null;

			// REFERENCE CONTROLS, REMOVE THEIR VERSION NOT ONLY THE REFERENCE TO THE SCRIPT
			itemControl = null;
			// Destroys the spawned objects as well as dropping the references, so the lazy
			// creation in UpdateItem and UpdateProgressBar builds fresh children next time.
			Utils.DestroyChildren(itemContent, true);

			unlockControl = null;
			Utils.DestroyChildren(simpleUnlockContent, true);

			Utils.DestroyChildren(resourcesContent, true);

			// inventory
			if (Game.instance.user != null) {
				Game.instance.user.InventoryCount.onChange -= OnInventoryCountChange;

				// Unsubscribes from each resource currently in the user's list, matching the loop
				// in Initialize.
				foreach (Resource res in Game.instance.user.Resources) {
					res.Stored.onChange -= OnResourceChange;
				}
			}

			// duplicate: instance name
			transform.name = "craftCard";
		}

		protected override void Initialize() {
			base.Initialize();

			// Starts the first layer's default state at a random normalized time, so cards created
			// together do not animate in lockstep.
			itemContentAnimator.Play(0, 0, UnityEngine.Random.Range(0.0f, 1.0f));

			// register event handlers			
			onLongPress += OnLongPress;
			selectionButton.onClick.AddListener(OnSelection);
			infoButton.onClick.AddListener(OnInfoClick);

			// Without a user there is no inventory or resource to watch, so the card only gets the
			// initial refresh below.
			if (Game.instance.user != null) {
				// inventory
				Game.instance.user.InventoryCount.onChange += OnInventoryCountChange;

				foreach (Resource res in Game.instance.user.Resources) {
					res.Stored.onChange += OnResourceChange;
				}
			}
				
			// Draws the card once after the listeners are registered; every later redraw comes
			// from the event handlers or another OnUpdateUI call.
			OnUpdateUI();
		}

		/// <summary>
		/// Resource totals affect the requirement rows and the count colours, so both the info
		/// panel and the counter are rebuilt; the item visual and progress bar are left as they
		/// are.
		/// </summary>
		public void OnResourceChange(object sender, CallbackArg e) {
			UpdateInfoPanel();
			UpdateInventory();
		}

		public void OnInventoryCountChange(object sender, CallbackArg e) {
			UpdateInfoPanel();
			UpdateInventory();
		}

		/// <summary>
		/// Listener order matters: the old item's callbacks are removed before base.data changes,
		/// because inventoryItem is resolved from data. Doing it after the assignment would leave
		/// the previous item's handler attached. New listeners are attached only when the new
		/// payload resolves to an inventory item.
		/// </summary>
		public override object data {
			get {
				return base.data;
			}
			set {
				if (inventoryItem != null) {
					inventoryItem.callbackContext.onChanges -= OnInventoryChange;

					Game.instance.user.Energy.onChange -= OnEnergyChange;
				}

				base.data = value;
				if (data != null) {
					if (inventoryItem != null) {
						inventoryItem.callbackContext.onChanges += OnInventoryChange;

						Game.instance.user.Energy.onChange += OnEnergyChange;
					}
				}
			}
		}

		/// <summary>
		/// Resolves the underlying inventory item for both direct items and proxies, so proxy cards
		/// also count as having an inventory item in the checks below. Returns null for ItemData
		/// and TradeItemData payloads.
		/// </summary>
		InventoryItem inventoryItem {
			get {
				if (data != null) {
					CardInfo info = data as CardInfo;

					if (info.data is InventoryItem) {
						return info.data as InventoryItem;
					} else if (info.data is InventoryItemProxy) {
						return (info.data as InventoryItemProxy).InventoryItem;
					}
				}

				return null;
			}
		}

		InventoryItemProxy inventoryItemProxy {
			get {
				if (data != null) {
					CardInfo info = data as CardInfo;

					if (info.data is InventoryItemProxy) {
						return info.data as InventoryItemProxy;
					}
				}

				return null;
			}
		}

		ItemData itemData {
			get {
				if (data != null) {
					CardInfo info = data as CardInfo;

					if (info.data is ItemData) {
						return info.data as ItemData;
					}
				}

				return null;
			}
		}

		TradeItemData tradeItemData {
			get {
				if (data != null) {
					CardInfo info = data as CardInfo;

					if (info.data is TradeItemData) {
						return info.data as TradeItemData;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Falls back to Craft when the card has no data.
		/// </summary>
		InventoryControl.Mode mode {
			get {
				if (data != null) {
					return (data as CardInfo).mode;
				}

				return InventoryControl.Mode.Craft;
			}
		}

		Customer hero {
			get {
				if (data != null) {
					return (data as CardInfo).hero;
				}

				return null;
			}
		}

		Visitor visitor {
			get {
				if (data != null) {
					return (data as CardInfo).visitor;
				}

				return null;
			}
		}

		/// <summary>
		/// Only the counter step depends on energy, through the Visitor affordability check against
		/// _energyCost.
		/// </summary>
		void OnEnergyChange(object sender, CallbackArg e) {
			UpdateInventory();
		}

		/// <summary>
		/// The info panel is rebuilt only when the recipe names a first ingredient item; the
		/// counter is always refreshed.
		/// </summary>
		void OnInventoryChange(object sender, CallbackArgs e) {
			if (!string.IsNullOrEmpty(inventoryItem.itemData.item1)) {
				UpdateInfoPanel();
			}

			UpdateInventory();
		}
			
		void OnSelection() {
			// Each tap flips the repair flag, but selected is always set to true, never toggled.
			repair = !repair;

			// for crafting we don't really need to forward the click because it will trigger the selectable highlighted
			// state which would cause the needed arrows to we appear. but regenerate selection appears via the switch box
			// in the main inventory. so yea.
			selected = true;

			// special case when we select an "new" item
			if (inventoryItem != null && inventoryItem.IsNew) {
				inventoryItem.IsNew = false;
			}
		}

		// if we hold it, craft item
		void OnLongPress() {
			// The flag is written before OnSelection runs, so it is already in place when selected
			// is set.
			if (data != null) {
				(data as CardInfo).forceAutoCraft = true;
			}

			OnSelection();
		}

		void OnInfoClick() {
			// Returns before any view is created when the user may not view item info.
			if (!Game.instance.user.CanViewItemInfo()) {
				return;
			}

			ViewDetail vd = Game.instance.views.ViewCreate<ViewDetail>();

			// For a bare ItemData, the detail view gets the user's owned item with the same uid
			// when there is one, so it can show owned state; otherwise it gets the raw data. Other
			// payloads go in the order proxy, then the resolved inventory item.
			if (itemData != null) {
				InventoryItem invItem = Game.instance.user.FindInventoryItemByUid(itemData.uid);
				vd.item = invItem != null ? (object)invItem : (object)itemData;
			}
			else {
				vd.item = inventoryItemProxy != null ? (object)inventoryItemProxy : (inventoryItem != null ? (object)inventoryItem : (object)itemData);
			}

			vd.ViewShow();
		}

		protected override void OnSelectedChange() {
			base.OnSelectedChange();
		}

		void UpdateInfoPanel() {
			// Colour, material and panel visibility are reset on each call because cards are
			// reused for different payloads and modes.
			backgroundImage.color = Color.white;

			// inventory and craft mode
			if (mode == InventoryControl.Mode.Inventory ||
			    mode == InventoryControl.Mode.Craft) {
				// Inventory mode cards are always tappable here; Craft mode cards start disabled
				// and are re-enabled further down only when the item can be crafted and the user
				// has the disciplines.
				selectionButton.interactable = mode == InventoryControl.Mode.Inventory;
				currentlyCrafting.gameObject.SetActive(mode == InventoryControl.Mode.Craft && Game.instance.user.isCrafting(inventoryItem));

				bool craftable = inventoryItem != null;

				backgroundImage.material = null;

				questContent.gameObject.SetActive(false);
				dialogContent.gameObject.SetActive(false);
				chestContent.gameObject.SetActive(false);
				repairContent.gameObject.SetActive(false);
				blueprintContent.gameObject.SetActive(false);
				unknownText.gameObject.SetActive(false);
				tradeContent.gameObject.SetActive(false);
				tradeFromQuestIcon.gameObject.SetActive(false);
				unknownText.color = Color.white;

				// Craftable branch: one requirement row is built per resource, then up to two item
				// rows. Rows are rebuilt from scratch because resourcesContent is cleared first.
				if (craftable && inventoryItem.CanCraft) {
					infoButton.gameObject.SetActive(inventoryItem.IsNormalItem);

					// create resource prefabs
					Utils.DestroyChildren(resourcesContent, true);

					//Add Items to RequirementControl
					foreach (KeyValuePair<string, long> resource in inventoryItem.Resources) {
						// The modifier is added to the base amount and a row appears only if the
						// sum is positive. For example, a cost of 10 with a modifier of -3 shows
						// 7, and with a modifier of -10 no row is created.
						long baseCost = 0;
						if (inventoryItem.ModifiedResources.value.ContainsKey(resource.Key)) {
							baseCost += (long)inventoryItem.ModifiedResources.value[resource.Key];
						}

						if ((resource.Value + baseCost) > 0) {
							InventoryItemRequirementControl irc = Clone<InventoryItemRequirementControl>(resourcePrefab);
							irc.applyColor = mode == InventoryControl.Mode.Craft;
							irc.mode = InventoryItemRequirementControl.Mode.Resource;
							irc.resourceDetail = new KeyValuePair<string, long>(resource.Key, resource.Value + baseCost);
							irc.SetParent(resourcesContent);
							irc.UpdateUI();
						}
					}
					
					// The first and second ingredient items use the same rule, looking up the
					// modifier under the ingredient's uid. For example, i1c of 2 with no modifier
					// entry shows quantity 2.
					if (!string.IsNullOrEmpty(inventoryItem.itemData.item1)) {
						long baseCost = 0;
						if (inventoryItem.ModifiedResources.value.ContainsKey(inventoryItem.itemData.item1)) {
							baseCost += (long)inventoryItem.ModifiedResources.value[inventoryItem.itemData.item1];
						}

						if ((inventoryItem.itemData.i1c + baseCost) > 0) {
							InventoryItemRequirementControl irc = Clone<InventoryItemRequirementControl>(resourcePrefab);
							irc.applyColor = mode == InventoryControl.Mode.Craft;
							irc.mode = InventoryItemRequirementControl.Mode.Item;
							irc.itemUid = inventoryItem.itemData.item1;
							irc.itemQuality = inventoryItem.itemData.i1q;
							irc.itemQuantity = baseCost + inventoryItem.itemData.i1c;
							irc.SetParent(resourcesContent);
							irc.UpdateUI();
						}

					}
					if (!string.IsNullOrEmpty(inventoryItem.itemData.item2)) {
						long baseCost = 0;
						if (inventoryItem.ModifiedResources.value.ContainsKey(inventoryItem.itemData.item2)) {
							baseCost += (long)inventoryItem.ModifiedResources.value[inventoryItem.itemData.item2];
						}
						
						if ((inventoryItem.itemData.i2c + baseCost) > 0) {
							InventoryItemRequirementControl irc = Clone<InventoryItemRequirementControl>(resourcePrefab);
							irc.applyColor = mode == InventoryControl.Mode.Craft;
							irc.mode = InventoryItemRequirementControl.Mode.Item;
							irc.itemUid = inventoryItem.itemData.item2;
							irc.itemQuality = inventoryItem.itemData.i2q;
							irc.itemQuantity = baseCost + inventoryItem.itemData.i2c;
							irc.SetParent(resourcesContent);
							irc.UpdateUI();
						}

					}
					
					
					// When any discipline is missing, the requirement list is hidden and the
					// unavailable panel is shown in its place.
					List<string> missingDisciplines = inventoryItem.MissingDisciplines;
					
					// missing
					unavailableContent.gameObject.SetActive(missingDisciplines.Count > 0);
					resourcesContent.gameObject.SetActive(missingDisciplines.Count == 0);
					
					if (missingDisciplines.Count > 0) {
						unavailableText.text = string.Empty;
						
						// Only the first missing discipline is written, because the loop breaks
						// after one pass. It is reported as a missing worker when the user's
						// modifier for that discipline is zero or less; otherwise the module that
						// provides the discipline is named.
						foreach(string missingDiscipline in missingDisciplines) {
							bool missingWorker = false;

							foreach (KeyValuePair<string, long> needDiscipline in inventoryItem.Disciplines) {
								// Indexes the modifier table directly with the discipline key, so
								// every needed discipline is expected to have an entry there.
								if (needDiscipline.Key == missingDiscipline && (long)Game.instance.user.Modifier.value[needDiscipline.Key] <= 0) {
									missingWorker = true;
									break;
								}
							}


							string disciplineName = (missingWorker ? string.Format(Game.instance.data.GetText("missing_worker"), Game.instance.data.GetText(missingDiscipline)) : Game.instance.data.FindModuleByDiscipline(missingDiscipline).name);



							unavailableText.text += string.Format("{0}\n{1}", Game.instance.data.GetText("need"), disciplineName);
							break;
						}
					}

					if (mode == InventoryControl.Mode.Craft) {
						selectionButton.interactable = inventoryItem.HaveDisciplines(Game.instance.user.CurrentDisciplines);
					}
				}
				// not upgradeable
				else {
					resourcesContent.gameObject.SetActive(false);

					// A bare ItemData is never craftable here, because inventoryItem is null for
					// it. What is shown depends on where the item comes from, found through its
					// parent record.
					if (itemData != null) {
						infoButton.gameObject.SetActive(false);

						ItemData iData = itemData != null ? itemData : inventoryItem.itemData;

						ItemParentData parentData = Game.instance.data.FindItemParent(iData.uid);

						if (parentData.type == ItemParentData.Type.Item) {
							InventoryItem invParent = Game.instance.user.FindInventoryItemByUid(parentData.parent);

							if (invParent != null && invParent.CanCraft) {
								ItemUnlockData itemUnlockData = invParent.currentUnlock;

								// This card is the bonus of the parent's current unlock. The text
								// shows the crafts still needed: with required 25 and 18 crafted
								// it shows 7 followed by the parent's name. UpdateItem later reads
								// toUnlock to draw the item as a recipe.
								if (itemUnlockData != null && itemUnlockData.bonus == iData.uid) {
									toUnlock = true;
									unavailableContent.gameObject.SetActive(true);
									unavailableText.text = string.Format(Game.instance.text.GetText("craft_unlock", true), itemUnlockData.required - invParent.Crafted) + "\n" + invParent.itemData.name;
								} else {
									unavailableContent.gameObject.SetActive(false);
									unknownText.gameObject.SetActive(true);
									unknownText.color = disabledColor;
									backgroundImage.color = disabledColor;
								}
							} else {
								unavailableContent.gameObject.SetActive(false);
								unknownText.gameObject.SetActive(true);
								unknownText.color = disabledColor;
								backgroundImage.color = disabledColor;
							}
						}
						else if (parentData.type == ItemParentData.Type.Worker) {
							unknownText.gameObject.SetActive(true);
							unavailableContent.gameObject.SetActive(true);
							WorkerData worker = Game.instance.data.FindWorker(parentData.parent);
							unavailableText.text = string.Format(Game.instance.text.GetText("hire_unlock", true), worker.name);
						}
						else {
							unavailableContent.gameObject.SetActive(false);
							unknownText.gameObject.SetActive(true);
							unknownText.color = disabledColor;
							backgroundImage.color = disabledColor;
						}

					} else if (inventoryItem != null) {
						unavailableContent.gameObject.SetActive(true);
						infoButton.gameObject.SetActive(inventoryItem.IsNormalItem);

						ItemParentData parentData = Game.instance.data.FindItemParent(inventoryItem.Uid);

						if (parentData.type == ItemParentData.Type.Worker) {
							WorkerData worker = Game.instance.data.FindWorker(parentData.parent);
							unavailableText.text = string.Format(Game.instance.text.GetText("hire_unlock", true), worker.name);
						}
						else {
							// For rare 1 or 2, the level picks the chest name: 1–9 wood, 10–15
							// leather, 16–24 iron, 25–34 gold, 35–40 magic. For example, level 20
							// gives the iron chest text; a level outside 1–40 assigns nothing
							// here.
							if (inventoryItem.itemData.rare > 0 && inventoryItem.itemData.rare < 3) {
								if (inventoryItem.itemData.level >= 1 && inventoryItem.itemData.level <= 9) {
									unavailableText.text = string.Format(Game.instance.text.GetText("missing_recipe_chest", true), Game.instance.text.GetText("wood_chest", true));
								}
								else if (inventoryItem.itemData.level >= 10 && inventoryItem.itemData.level <= 15) {
									unavailableText.text = string.Format(Game.instance.text.GetText("missing_recipe_chest", true), Game.instance.text.GetText("leather_chest", true));
								}
								else if (inventoryItem.itemData.level >= 16 && inventoryItem.itemData.level <= 24) {
									unavailableText.text = string.Format(Game.instance.text.GetText("missing_recipe_chest", true), Game.instance.text.GetText("iron_chest", true));
								}
								else if (inventoryItem.itemData.level >= 25 && inventoryItem.itemData.level <= 34) {
									unavailableText.text = string.Format(Game.instance.text.GetText("missing_recipe_chest", true), Game.instance.text.GetText("gold_chest", true));
								}
								else if (inventoryItem.itemData.level >= 35 && inventoryItem.itemData.level <= 40) {
									unavailableText.text = string.Format(Game.instance.text.GetText("missing_recipe_chest", true), Game.instance.text.GetText("magic_chest", true));
								}
							}
							else if (inventoryItem.itemData.rare == 3) {
								string packLevelRecipe = inventoryItem.itemData.pack.name;

								if(!string.IsNullOrEmpty(packLevelRecipe))
									unavailableText.text = string.Format(Game.instance.text.GetText("exclusive_item_recipe", true), packLevelRecipe);
								else
									unavailableText.text = "Package not found";
							}
							else {
								unavailableText.text = string.Empty;
							}
						}
					} else {
						infoButton.gameObject.SetActive(false);
						unavailableContent.gameObject.SetActive(false);
						unknownText.gameObject.SetActive(true);
						unknownText.color = disabledColor;
						backgroundImage.color = disabledColor;
					}
				}

			// product preview
			} else {
				// Preview modes (quest, visitor, trade, repair, blueprint) are always tappable,
				// and each mode below turns on only its own panel after everything is hidden.
				selectionButton.interactable = true;
				unavailableContent.gameObject.SetActive(false);
				// && binds tighter than ||, so the button shows in three cases: a normal inventory
				// item; a TradeRequest whose item type is neither "si" nor "ch"; or Blueprint
				// mode.
				infoButton.gameObject.SetActive(inventoryItem != null && inventoryItem.IsNormalItem || mode == InventoryControl.Mode.TradeRequest && itemData.type != "si" && itemData.type != "ch" || mode == InventoryControl.Mode.Blueprint);
				unknownText.gameObject.SetActive(false);
				unavailableText.text = string.Empty;

				// hide all
				questContent.gameObject.SetActive(false);
				dialogContent.gameObject.SetActive(false);
				chestContent.gameObject.SetActive(false);
				repairContent.gameObject.SetActive(false);
				blueprintContent.gameObject.SetActive(false);
				tradeContent.gameObject.SetActive(false);

				// remove icons
				currentlyCrafting.gameObject.SetActive(false);
				tradeFromQuestIcon.gameObject.SetActive(false);

				// quest item
				if ((mode == InventoryControl.Mode.Quest || mode == InventoryControl.Mode.QuestTrade) && hero != null) {
					questContent.gameObject.SetActive(true);

					float adequacy = 0;
					float breakChance = 0;

					// Quest reads power and quality from the proxy, while QuestTrade computes
					// power from the trade entry's item data and quality; both feed the hero's
					// adequacy and break chance methods.
					if (mode == InventoryControl.Mode.Quest) {
						questSurvivalText.text = string.Format("+{0}", inventoryItemProxy.Power);

						adequacy = hero.GetItemAdequacy(inventoryItem.itemData.level, inventoryItem.itemData.type);

						breakChance = hero.GetItemBreakChance(adequacy, inventoryItemProxy.Quality);


					}
					else { // QuestTrade
						questSurvivalText.text = string.Format("+{0}", InventoryItem.GetItemPower(tradeItemData.ItemData, tradeItemData.Quality));
						
						adequacy = hero.GetItemAdequacy(tradeItemData.ItemData.level, tradeItemData.ItemData.type);
						
						breakChance = hero.GetItemBreakChance(adequacy, Convert.ToInt32(tradeItemData.Quality));
					}

					// Converts to a whole percent with a floor of 1, used only to choose the
					// format. For example, 0.123 gives 12 and prints "12%", while 0.07 gives 7,
					// which is 10 or less, so it prints "7.0%" with one decimal.
					float breakChanceNum = Mathf.Max(1, Mathf.RoundToInt(breakChance* 100));

					// break chance

					if (breakChance < Game.instance.data.Constants.zeroBreakChanceThreshold) {
						questBreakText.text = "0%";
					} else if (breakChance < 0.005f) {
						questBreakText.text = string.Format("~0%");
					} else {
						questBreakText.text = breakChanceNum > 10 ? string.Format("{0}%", breakChanceNum) : string.Format("{0:0.0}%", breakChance * 100);
					}

					//player colors
					if (adequacy >= Game.instance.data.Constants.equipmentAdequacyThreshold) {
						questBreakText.fontSharedMaterial = breakChanceMaterials[0];
					}
					else if (adequacy > Game.instance.data.Constants.equipmentAdequacyThreshold * 0.75) {
						questBreakText.fontSharedMaterial = breakChanceMaterials[1];
					} else if (adequacy < Game.instance.data.Constants.equipmentAdequacyThreshold * 0.5) {
						questBreakText.fontSharedMaterial = breakChanceMaterials[2];
					} else {
						questBreakText.fontSharedMaterial = breakChanceMaterials[3];
					}




				} if (mode == InventoryControl.Mode.Visitor && visitor != null) {
					dialogContent.gameObject.SetActive(true);

					// cost
					_energyCost = visitor.GetSuggestEnergyCost(inventoryItem.itemData);
					energyCostText.text = string.Format("-{0}", _energyCost);

					// value
					goldText.text = Utils.abreviateNumber(inventoryItemProxy.Price, 1);
				} else if (mode == InventoryControl.Mode.TradeOffer) {
					// Trade value is shown only for item types other than "ch" and "si"; the same
					// rule applies to TradeRequest using the bare ItemData.
					if (inventoryItemProxy.ItemData.type != "ch" && inventoryItemProxy.ItemData.type != "si") {
						tradeContent.gameObject.SetActive(true);

						// value
						tradeGoldText.text = Utils.abreviateNumber(inventoryItemProxy.Price, 1);
					}
					
				} else if (mode == InventoryControl.Mode.TradeRequest) {

					if(itemData.type != "ch" && itemData.type != "si") {

						tradeContent.gameObject.SetActive(true);

						// value
						tradeGoldText.text = Utils.abreviateNumber(itemData.price, 1);
					}

				} else if (mode == InventoryControl.Mode.Repair && hero != null) {
					repairContent.gameObject.SetActive(true);

					// Reflects the flag that OnSelection toggles, so each tap shows or hides the
					// repair marker once the card refreshes.
					repairSelection.gameObject.SetActive(repair);
					repairOwnerImage.LoadAsync(hero.headTextureName);

					repairGemsCost.text = Utils.FormatNumber(inventoryItemProxy.RepairGemCost, ',');
					repairPowerText.text = string.Format("+{0}", Utils.FormatNumber(InventoryItem.GetItemPower(inventoryItemProxy.ItemData, inventoryItemProxy.Quality), ','));
				}
			}
		}

		/// <summary>
		/// Sprite, material and text defaults are restored first so a reused card does not keep a
		/// red, star or desaturated look from its previous payload. Branches then override them,
		/// and a later override wins.
		/// </summary>
		void UpdateInventory() {
			// set defaults
			selectionButton.spriteState = regularSS;
			backgroundImage.sprite = regularCardUp;
			inventoryImage.material = null;
			inventoryText.fontSharedMaterial = normalText;

			CardInfo info = data as CardInfo;

			if (info.data is InventoryItem) {
				inventoryImage.gameObject.SetActive(true);
				long inventoryCount = inventoryItem.TotalQuantity();
				inventoryText.text = inventoryCount.ToString();

				// A favourite's star look takes priority over the red look for zero stock. The
				// negative text and desaturation below still apply to a zero-count favourite in
				// Craft mode.
				if (inventoryItem != null && inventoryItem.IsFavorite) {
					selectionButton.spriteState = starSS;
					backgroundImage.sprite = starCardUp;
				} else if (mode == InventoryControl.Mode.Craft && inventoryCount == 0) {
					selectionButton.spriteState = redSS;
					backgroundImage.sprite = redCardUp;
				}

				if (mode == InventoryControl.Mode.Craft && inventoryCount == 0) {
					inventoryText.fontSharedMaterial = negativeText;
					inventoryImage.material = _saturation;
				}
			} else if (info.data is InventoryItemProxy) {
				inventoryImage.gameObject.SetActive(true);

				// Items of type "si" show quantity against the user's storage capacity instead of
				// a plain count.
				if (inventoryItemProxy.InventoryItem.itemData.type != "si") {
					inventoryText.text = inventoryItemProxy.Quantity.ToString();
				
					if (inventoryItemProxy.InventoryItem.itemData.type == "ch" && mode != InventoryControl.Mode.TradeOffer) {
						// Chest cards show their price in the chest panel, except when the uid
						// starts with "key", where that panel stays hidden. This also hides the
						// unavailable panel that UpdateInfoPanel may have shown.
						bool isKey = inventoryItemProxy.InventoryItem.itemData.uid.StartsWith("key");

						unavailableContent.gameObject.SetActive(false);
						inventoryText.fontSharedMaterial = chestTextMaterial;
						itemName.fontSharedMaterial = chestTextMaterial;
						chestContent.gameObject.SetActive(!isKey);
						chestText.text = (info.data as InventoryItemProxy).Price.ToString();
						chestToOpenText.text = Game.instance.text.GetText("to_open", true);

						selectionButton.spriteState = regularSS;
						backgroundImage.sprite = regularCardUp;
					} else if (mode == InventoryControl.Mode.Visitor) {
						// Relies on _energyCost having been set by UpdateInfoPanel during the same
						// refresh; the comparison uses the user's energy value.
						bool canAfford = Game.instance.user.Energy >= _energyCost;
						selectionButton.spriteState = canAfford ? regularSS : redSS;
						backgroundImage.sprite = canAfford ? regularCardUp : redCardUp;
					}
				} else {
					string stringFormat = "{0} / {1}";
					long inventoryCount = inventoryItemProxy.Quantity;
					long inventoryCapacity = Game.instance.user.StorageCapacity;

					// Zero stock gets negative text plus desaturation; at or above capacity only
					// the text turns negative. For example, 0 of 1000 is both, 1000 of 1000 is
					// text only, and 500 of 1000 is neither.
					if(inventoryCount == 0) {
						inventoryText.fontSharedMaterial = negativeText;
						inventoryImage.material = _saturation;
					} else if(inventoryCount >= inventoryCapacity) {
						inventoryText.fontSharedMaterial = negativeText;
					}

					inventoryText.text = string.Format(stringFormat, Utils.FormatNumber(inventoryCount, ','), Utils.FormatNumber(inventoryCapacity, ','));
				}

				// Checked after the type branches, so a favourite proxy always ends with the star
				// look, overriding the chest and visitor sprites.
				if (inventoryItemProxy.InventoryItem != null && inventoryItemProxy.InventoryItem.IsFavorite) {
					selectionButton.spriteState = starSS;
					backgroundImage.sprite = starCardUp;
				}
			} else if (info.data is TradeItemData) {

				if(tradeItemData != null) {
					// if not blueprint or key, allow the switch off/on
					if(tradeItemData.ItemData.type != "ch" && tradeItemData.ItemData.type != "si") {
						tradeFromQuestIcon.gameObject.SetActive(true);
						inventoryImage.gameObject.SetActive(false);
					
						// decide which icon is "prettier"
						if(tradeItemData.Gold > 0  && (Game.instance.user.Gold >= tradeItemData.Gold || tradeItemData.Gems <= 0 || Game.instance.user.Gems < tradeItemData.Gems)) {
							tradeFromQuestIcon.sprite = Game.instance.assets.GetTexture("icon_coin");
							inventoryText.text = Utils.abreviateNumber(tradeItemData.Gold, 1);
						}
						else {
							tradeFromQuestIcon.sprite = Game.instance.assets.GetTexture("icon_gem");
							inventoryText.text = Utils.abreviateNumber(tradeItemData.Gems, 1);
						}
					}
				}
			} else {
				// blueprint
				if (mode == InventoryControl.Mode.Blueprint) {
					blueprintContent.gameObject.SetActive(true);

					blueprintToUnlockText.text = Game.instance.text.GetText("to_unlock", true);
					
					// Cost is floor((level × mult) ^ pow). For example, level 4 with mult 2 and
					// pow 1.5 gives 8^1.5 ≈ 22.6, so 22.
					long cost = Mathf.FloorToInt(Mathf.Pow(itemData.level * Game.instance.data.Constants.blueprintCostLevelMult, Game.instance.data.Constants.blueprintCostLevelPow));
					blueprintText.text = Utils.FormatNumber(cost, ',');

					// Runs after UpdateInfoPanel set the button interactable, so not having enough
					// fragments disables a blueprint card that preview mode had enabled.
					if(Game.instance.user.bluePrintFragments < cost) {
						selectionButton.interactable = false;
						selectionButton.spriteState = redSS;
						backgroundImage.sprite = redCardUp;
					}
				}

				inventoryImage.gameObject.SetActive(false);
				inventoryText.text = string.Empty;
			}
		}

		/// <summary>
		/// Needs a resolved inventory item; it is called only for InventoryItem and proxy payloads.
		/// </summary>
		string GetCardName() {
			return string.Format("InventoryItemCardControl_{0}_{1}", mode.ToString(), inventoryItem.itemData.uid);
		}

		void UpdateItem() {
			CardInfo info = data as CardInfo;

			// item controls that we can remove new items and update and use the same one
			if(itemControl == null) {
				itemControl = Clone<ItemControl>(itemPrefab);
				itemControl.SetParent(itemContent);
			}

			// Mode and style are reset on every refresh because the same ItemControl is reused;
			// only the recipe branch switches to Recipe.
			itemControl.mode = ItemControl.Mode.Regular;
			itemControl.style = ItemControl.Style.Regular;

			// show item card
			if (info.data is InventoryItem) {
				InventoryItem invItem = info.data as InventoryItem;

				// name and quality
				itemName.text = Utils.FormatTitle(inventoryItem.itemData.name);
				// Uses the item's minimum quality when it is positive, otherwise 0.
				itemControl.quality = invItem.MinQuality > 0 ? Convert.ToInt32(invItem.MinQuality.value) : 0;

				// data
				itemControl.data = invItem;
				transform.name = GetCardName();

			} else if (info.data is InventoryItemProxy) {
				itemName.text = Utils.FormatTitle(inventoryItem.itemData.name);

				itemControl.data = info.data;
				transform.name = GetCardName();

			} else if(info.data is ItemData && mode == InventoryControl.Mode.TradeRequest) {
				itemName.text = Utils.FormatTitle(itemData.name);
				itemControl.data = info.data;
			} else if (info.data is ItemData && (toUnlock || mode == InventoryControl.Mode.Blueprint)) {
				itemName.text = Utils.FormatTitle(itemData.name);
				itemControl.mode = ItemControl.Mode.Recipe;
				itemControl.data = info.data;
			} else if(info.data is TradeItemData) {
				itemName.text = Utils.FormatTitle(tradeItemData.ItemData.name);
				itemControl.data = tradeItemData;
			}else {
				itemName.text = string.Empty;
				itemControl.data = null;
			}

			// Proxy cards use their own quality; everything else uses the quality left on the item
			// control, including a value set by an earlier payload. That quality indexes
			// qualitiesNameMaterials, so the array must cover every quality in use.
			int qualityInt = (info.data is InventoryItemProxy) ? (info.data as InventoryItemProxy).Quality : itemControl.quality;
			itemName.fontSharedMaterial = qualitiesNameMaterials[qualityInt];
		}

		void UpdateProgressBar() {
			// levelable
			if (unlockControl == null) {
				unlockControl = Clone<InventoryItemSimpleUnlockControl>(unlockPrefab);
				unlockControl.SetParent(simpleUnlockContent);
			}
	
			// All progress elements start hidden, so cards in other modes or of types "si" or "ch"
			// show nothing here.
			simpleUnlockContent.gameObject.SetActive(false);
			unlockContent.gameObject.SetActive(false);
			masteredText.gameObject.SetActive(false);
			unlockProgress.gameObject.SetActive(false);
			unlockProgressText.text = string.Empty;

			if (mode == InventoryControl.Mode.Inventory ||
				mode == InventoryControl.Mode.Craft) {
				if (inventoryItem != null && inventoryItem.CanCraft && (inventoryItem.itemData.type != "si") && (inventoryItem.itemData.type != "ch")) {
					unlockContent.gameObject.SetActive(true);

					// At level 5 or above the item counts as mastered, and the next-level bar and
					// preview stay hidden.
					if (inventoryItem.Level >= 5) {
						masteredText.gameObject.SetActive(true);
						masteredText.text = Game.instance.text.GetText("mastered", true);
					} else {
						unlockProgress.gameObject.SetActive(true);

						// The bar spans the crafts between the previous and the next unlock. For
						// example, at level 2 with unlock 3 needing 30 and unlock 2 needing 10, 18
						// crafted shows "8/20" with the slider from 10 to 30 at 18. At level 0 the
						// offset is 0 and the slider starts at 0.
						long nextLevel = inventoryItem.Level.value + 1;
						long craftsNeeded = Game.instance.data.FindItemUnlock(inventoryItem.Uid, nextLevel).required;
						long craftOffset = nextLevel > 1 ? Game.instance.data.FindItemUnlock(inventoryItem.Uid, nextLevel - 1).required : 0;
						unlockProgressText.text = string.Format("{0}/{1}", inventoryItem.Crafted.value - craftOffset, craftsNeeded - craftOffset);
						unlockProgress.minValue = nextLevel == 1 ? 0 : craftOffset;
						unlockProgress.maxValue = craftsNeeded;
						unlockProgress.value = inventoryItem.Crafted;

						// show next level
						simpleUnlockContent.gameObject.SetActive(true);
				
						// next level preview
						unlockControl.data = new InventoryItemUnlockControl.UnlockInfo(inventoryItem.Level.value + 1, inventoryItem);
					}
				}
			}
		}

		void UpdateNotification() {
			// A new item that already sits in one of the user's slots has its new flag cleared
			// permanently, so the label only appears for items not yet in any slot.
			if (mode == InventoryControl.Mode.Craft && inventoryItem != null && inventoryItem.IsNew) {
				// this is the HACK!
				foreach (Slot slot in Game.instance.user.Slots) {
					if (inventoryItem.Uid == (string)slot.Uid) {
						inventoryItem.IsNew = false;
						break;
					}
				}

				if (inventoryItem.IsNew) { 
					notificationText.text = string.Format("{0}!", Utils.FormatTitle(Game.instance.text.GetText("new", true)));
				} else {
					notificationText.text = string.Empty;
				}
			} else {
				notificationText.text = string.Empty;
			}
		}

		/// <summary>
		/// Order matters: UpdateInfoPanel sets toUnlock, which UpdateItem reads, and sets
		/// _energyCost, which UpdateInventory reads. UpdateInventory runs after the panel so its
		/// interactable, sprite and visibility changes win. Resetting toUnlock first keeps a value
		/// from a previous payload from leaking in.
		/// </summary>
		protected override void OnUpdateUI() {
			if (data != null) {
				toUnlock = false;

				UpdateInfoPanel();
				UpdateItem();
				UpdateProgressBar();
				UpdateInventory();
				UpdateNotification();
			}
		}
	}
}
