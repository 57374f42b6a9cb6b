/*
 * Two Unity UI controls fill in a detail screen from game data. DetailItemProgressControl shows an
 * item's level-up unlock: a progress bar, the required count, and one reward panel chosen by the
 * unlock type. It moves a single lazily cloned ItemControl into whichever container that panel
 * needs. DetailModuleControl shows a module card for either an owned Module or a catalog
 * ModuleData, and rebuilds every label, image, cost and button state in OnUpdateUI, including
 * whenever city boosts change. Its gold and gems buttons send server commands, start or finish
 * crafting in the user's module slot, subtract currency locally and close the view; BuyWithGems
 * relies on the _upgradingSlot found by the latest OnUpdateUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

namespace Bellanor
{
	#region Control

	/// <summary>
	/// Callers set data to an ItemUnlockData and set ii and progress before the UI update.
	/// OnUpdateUI reads uData without a null check whenever data is non-null.
	/// </summary>
	public class DetailItemProgressControl : ObjectControl
	{
		public Slider progressBar;
		public RectTransform unlockCenter;
		public ImageLoader unlockCenterImage;
		public TextMeshProUGUI unlockCenterText;
		public RectTransform unlockLeft;
		public ImageLoader unlockLeftImage;
		public TextMeshPro unlockLeftText;
		public RectTransform unlockRecipe;
		public RectTransform unlockRecipeItemContent;
		public RectTransform unlockMasterRecipe;
		public RectTransform unlockMasterRecipeItemContent;
		public ImageLoader unlockMasterRecipePowerImage;
		public TextMeshProUGUI unlockMasterRecipePowerText;
		public TextMeshProUGUI unlockDescription;
		public TextMeshProControl craftingText;
		public ItemControl itemPrefab;

		/// <summary>
		/// One shared instance for every reward type. It is cloned on first use and then only
		/// reparented, so switching types never creates a second copy.
		/// </summary>
		private ItemControl itemControl;
		private ItemUnlockData uData { get { return data as ItemUnlockData; } }
		public InventoryItem ii { get; set; }
		public float progress { get; set; }

		/// <summary>
		/// Resets the control for reuse. Hiding all four reward panels is required because
		/// OnUpdateUI only ever activates panels; without this, a panel from an earlier unlock type
		/// would stay visible next to the new one.
		/// </summary>
		protected override void Shutdown()
		{
			base.Shutdown();

			data = null;
			ii = null;
			progress = 0f;

			// The clone is kept for the next use; only its data is cleared.
			if (itemControl != null)
			{
				itemControl.data = null;
			}

			unlockCenter.gameObject.SetActive(false);
			unlockLeft.gameObject.SetActive(false);
			unlockRecipe.gameObject.SetActive(false);
			unlockMasterRecipe.gameObject.SetActive(false);
		}

		protected override void OnUpdateUI()
		{
			if (data != null)
			{
				progressBar.value = progress;
				craftingText.text = Utils.FormatNumber(uData.required, ',');
				// Only an exact progress of 0 gives the "normal" material; any partial progress
				// shows the required count as "disabled".
				craftingText.SetMaterial(progress == 0f ? "normal" : "disabled");
				// Cleared first because the Power case sets no description, so it must not keep
				// text from an earlier type.
				unlockDescription.text = string.Empty;

				ItemData it;
				switch (uData.type)
				{
					// bonus is a power id that may end in a single tier digit. For example,
					// "blast3" gives t "3", so pr is true and q is 3; the icon and name use
					// "blast1", and the label reads the name followed by FormatToRoman(3). If the
					// last character is not a digit, bonus is used unchanged and no tier is shown.
					case ItemUnlockData.Type.Power:
						unlockMasterRecipe.gameObject.SetActive(true);
						ParentItemControl(unlockMasterRecipeItemContent);
						// For Power the item quality comes from bonusQuantity, while the Quality
						// case uses bonus.
						itemControl.quality = Convert.ToInt32(uData.bonusQuantity);
						itemControl.data = ii;
						string t = uData.bonus.Substring(uData.bonus.Length - 1);
						int q = 0;
						bool pr = int.TryParse(t, out q);
						string pn = pr ? uData.bonus.Substring(0, uData.bonus.Length - 1) + "1" : uData.bonus;
						unlockMasterRecipePowerImage.LoadAsync(pn);
						string s = Game.instance.text.GetPowerName(pn);
						unlockMasterRecipePowerText.text = pr ? string.Format("{0} {1}", s, Utils.FormatToRoman(q)) : s;
						break;

					case ItemUnlockData.Type.Price:
						unlockCenter.gameObject.SetActive(true);
						unlockCenterImage.LoadAsync("icon_coin");
						unlockCenterText.text = string.Format("+{0}%", uData.bonus);
						unlockDescription.text = Game.instance.text.GetText("item_level_up_price_description", true);
						break;

					case ItemUnlockData.Type.Quality:
						unlockMasterRecipe.gameObject.SetActive(true);
						ParentItemControl(unlockMasterRecipeItemContent);
						itemControl.quality = Convert.ToInt32(uData.bonus);
						itemControl.data = ii;
						// The "invisible" asset replaces any power icon left over from an earlier
						// Power unlock.
						unlockMasterRecipePowerImage.LoadAsync("invisible");
						unlockMasterRecipePowerText.text = string.Empty;
						unlockDescription.text = Game.instance.text.GetText("item_level_up_quality_description", true);
						break;

					// Here bonus is an item id, and the unlocked recipe's item is shown.
					case ItemUnlockData.Type.Recipe:
						unlockRecipe.gameObject.SetActive(true);
						ParentItemControl(unlockRecipeItemContent);
						it = Game.instance.data.FindItem(uData.bonus);
						itemControl.data = it;
						unlockDescription.text = Game.instance.text.GetText("item_level_up_new_recipe", true);
						break;

					// bonus is either an item key or an image asset name. An item is drawn by
					// moving the shared ItemControl onto the left image, which is blanked with
					// "invisible"; otherwise bonus is loaded directly as the image. The quantity
					// is prefixed with a minus, so bonusQuantity 5 shows "-5".
					case ItemUnlockData.Type.Resource:
						unlockLeft.gameObject.SetActive(true);

						if (Game.instance.data.Items.ContainsKey(uData.bonus))
						{
							unlockLeftImage.LoadAsync("invisible");
							ParentItemControl(unlockLeftImage.GetComponent<RectTransform>());
							it = Game.instance.data.FindItem(uData.bonus);
							itemControl.data = it;
						}
						else
						{
							unlockLeftImage.LoadAsync(uData.bonus);
						}

						unlockLeftText.text = string.Format("-{0}", uData.bonusQuantity);
						unlockDescription.text = Game.instance.text.GetText("item_level_up_resource_description", true);
						break;

					// The bonus is shown as a percentage cut, so bonus 10 shows "-10%". The Price
					// case uses "+" instead.
					case ItemUnlockData.Type.Time:
						unlockCenter.gameObject.SetActive(true);
						unlockCenterImage.LoadAsync("icon_time");
						unlockCenterText.text = string.Format("-{0}%", uData.bonus);
						unlockDescription.text = Game.instance.text.GetText("item_level_up_time_description", true);
						break;
				}
			}
		}

		/// <summary>
		/// Clones itemPrefab only when no clone exists yet, then reparents the single instance
		/// under rt.
		/// </summary>
		void ParentItemControl(RectTransform rt)
		{
			if (itemControl == null)
			{
				itemControl = Clone<ItemControl>(itemPrefab, true);
			}

			itemControl.SetParent(rt);
		}
	}

	/// <summary>
	/// Either the module detail view or another caller sets data to a Module (owned, can upgrade)
	/// or a ModuleData (catalog entry, can buy); the module and moduleData properties below tell
	/// the two apart.
	/// </summary>
	public class DetailModuleControl : ObjectControl
	{
		#region Outlets

		public TextMeshProUGUI moduleNameTxt;
		public TextMeshProUGUI moduleClassTxt;
		public TextMeshProUGUI moduleLevel;
		public ButtonController exitButton;
		public Image moduleImage;
		public Image moduleBinImage;
		public ImageLoader moduleSpeciality;
		public RectTransform contextPanel;
		public TextMeshProUGUI contextTitle;
		public TextMeshProUGUI contextText;
		public Image contextArrow;
		public TextMeshProUGUI contextNextText;

		public RectTransform contextPanel2;
		public TextMeshProUGUI contextTitle2;
		public TextMeshProUGUI contextText2;
		public Image contextArrow2;
		public TextMeshProUGUI contextNextText2;

		public RectTransform timePanel;
		public TextMeshProUGUI timeTitle;
		public TextMeshProUGUI timeText;
		public TextMeshProUGUI sizeTitleText;
		public TextMeshProUGUI currentSizeText;
		public TextMeshProUGUI nextLevelSizeText;
		public TilesDisplayControl tilesControl;
		public TextMeshProUGUI level1to5Text;
		public Image level1to5Image;
		public TextMeshProUGUI level6to10Text;
		public Image level6to10Image;
		public TextMeshProUGUI level11to15Text;
		public Image level11to15Image;
		public ButtonController goldButton;
		public ButtonController gemsButton;
		public GameObject gemsIcon;
		public Material boostedMat;
		public Material unboostedMat;
		public Material desaturate;
        #endregion

        /// <summary>
        /// A per-instance copy of the desaturate material, made on the first OnUpdateUI and used to
        /// grey out tier thumbnails that don't match the current level.
        /// </summary>
        private Material _desaturate;


		public ViewDetail view { get; set; }
		/// <summary>
		/// The user slot whose Uid equals this module's Id, or null. Non-null means this module is
		/// already upgrading, which disables both upgrade buttons and makes BuyWithGems finish that
		/// craft instead of starting one.
		/// </summary>
		private Slot _upgradingSlot;
		/// <summary>
		/// Created in Start, so the button handlers that use it depend on Start having run.
		/// </summary>
		private ServerCommand _command;
        /// <summary>
        /// Non-null only for an owned module instance.
        /// </summary>
        private Module module
        {
            get
            {
                if (data is Module) return data as Module;
                else return null;
            }
        }
		/// <summary>
		/// Yields level data in both cases: the owned module's Data, or the catalog entry itself.
		/// </summary>
		private ModuleData moduleData
		{
			get
			{
				if (data is Module) return (data as Module).Data;
				else if (data is ModuleData) return data as ModuleData;
				else return null;
			}
		}

		protected override void Start()
		{
			base.Start();

			_command = new ServerCommand();
			#region Add Listeners

			goldButton.onClick.AddListener(OnModuleGold);
			gemsButton.onClick.AddListener(OnModuleGems);
			exitButton.onClick.AddListener(OnExit);


			#endregion

			// The card costs depend on the "boost.upgrade" modifier, so any boost change triggers
			// a full rebuild. OnDestroy must remove this handler.
			Game.instance.user.City.boosts.onChange += OnBoostChange;

            // Sound effects
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

		/// <summary>
		/// Listeners and the boosts handler are removed so the city's boost event no longer calls a
		/// destroyed control. The view is flagged as destroyed before it is closed.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			_desaturate = null;

            #region Removes Listeners

            goldButton.onClick.RemoveListener(OnModuleGold);
			gemsButton.onClick.RemoveListener(OnModuleGems);
			exitButton.onClick.RemoveListener(OnExit);

			#endregion

			Game.instance.user.City.boosts.onChange -= OnBoostChange;

			
			if (view != null)
			{
				view.hasBeenDestroyed = true;
				view.ViewClose();
			}
		}

		private void OnBoostChange(System.Object sender, CallbackArg e)
		{
			this.OnUpdateUI();
		}

		/// <summary>
		/// A full rebuild on every call. The time panel and both buttons are hidden first, and each
		/// branch below switches back on only what applies.
		/// </summary>
		protected override void OnUpdateUI()
		{
			if (_desaturate == null)
			{
				_desaturate = Instantiate(desaturate) as Material;
			}

			if (moduleData == null) return;
			timePanel.gameObject.SetActive(false);
			goldButton.gameObject.SetActive(false);
			gemsButton.gameObject.SetActive(false);
			ModuleSpecialityData specialityData = Game.instance.data.FindModuleSpeciality(moduleData);

            // The title always uses the family's level-1 entry, so the name stays the same across
            // levels.
            moduleNameTxt.text = Game.instance.data.FindModule(moduleData.family, 1).name.FormatTitle();
			string classStr = null;
			// Maps the speciality to a text key; Appeal and EnergyCapacity share "furnitures". A
			// speciality not listed leaves classStr null.
			switch (specialityData.speciality)
			{
				case ModuleSpecialityData.Speciality.Discipline:
					classStr = "modules";
					break;
				case ModuleSpecialityData.Speciality.Storage:
					classStr = "storage";
					break;
				case ModuleSpecialityData.Speciality.Appeal:
					classStr = "furnitures";
					break;
				case ModuleSpecialityData.Speciality.EnergyBonus:
					classStr = "racks";
					break;
				case ModuleSpecialityData.Speciality.EnergyCapacity:
					classStr = "furnitures";
					break;
				case ModuleSpecialityData.Speciality.Fusion:
					classStr = "fusion";
					break;
				case ModuleSpecialityData.Speciality.Resource:
					classStr = "resources";
					break;
			}

            moduleClassTxt.text = Game.instance.text.GetText(classStr).FormatTitle();

			// Resource modules draw into the bin image instead of the normal module image.
			if (specialityData.speciality != ModuleSpecialityData.Speciality.Resource)
			{
				moduleImage.gameObject.SetActive(true);
				moduleBinImage.gameObject.SetActive(false);
				moduleImage.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, moduleData.level));
            }
			else
			{
				moduleImage.gameObject.SetActive(false);
				moduleBinImage.gameObject.SetActive(true);
				moduleBinImage.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, moduleData.level));
			}
			moduleLevel.text = moduleData.level.ToString();

			// Each tier thumbnail uses its first level's asset, and only the tier containing the
			// current level keeps its own material. At level 7, only the 6-10 image has a null
			// material; the other two are desaturated.
			level1to5Text.text = Game.instance.text.GetText("module_card_level1to5");
			level1to5Image.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, 1));
			level1to5Image.material = (moduleData.level >= 1 && moduleData.level <= 5) ? null : _desaturate;

			level6to10Text.text = Game.instance.text.GetText("module_card_level6to10");
			level6to10Image.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, 6));
			level6to10Image.material = (moduleData.level >= 6 && moduleData.level <= 10) ? null : _desaturate;

			level11to15Text.text = Game.instance.text.GetText("module_card_level11to15");
			level11to15Image.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, 11));
			level11to15Image.material = (moduleData.level >= 11 && moduleData.level <= 15) ? null : _desaturate;

			timeTitle.text = Game.instance.text.GetText("module_card_time_to_upgrade");
			currentSizeText.text = Game.instance.text.GetText("module_card_current_size");
			nextLevelSizeText.text = Game.instance.text.GetText("module_card_next_size");

			contextPanel.gameObject.SetActive(true);
			contextPanel2.gameObject.SetActive(false);

			timePanel.gameObject.SetActive(module != null);
			
			// max is the number of level entries in the family. With 15 entries, an owned level-14
			// module shows the time to reach 15, while level 15 falls to the "maxed" branch.
			int max = Game.instance.data.Modules[moduleData.family].Count;
			if (module != null && module.Level + 1 <= max)
			{
				gemsButton.title = Game.instance.text.GetText("speed_up_module");
				goldButton.title = Game.instance.text.GetText("upgrade");
				timePanel.gameObject.SetActive(true);
				ModuleData d2 = Game.instance.data.FindModule(module.Data.family, module.Level + 1);
				// d2.time is multiplied by 1000 and treated as milliseconds, so 90 gives 90000 ms,
				// a span of 1 minute 30 seconds.
				long ms = Convert.ToInt64(d2.time * 1000);
				System.TimeSpan ts = System.TimeSpan.FromMilliseconds(ms);
				timeText.text = Utils.FormatTimeSpan(ts);
			}
			else
			{
				// A level-1 catalog entry is a purchase. Entries at or above max get empty button
				// titles.
				if (moduleData.level == 1) 
				{
					gemsButton.title = Game.instance.text.GetText("purchase");
					goldButton.title = Game.instance.text.GetText("purchase");
				}
				else
				{
					gemsButton.title = moduleData.level >= max ? string.Empty : Game.instance.text.GetText("speed_up_module");
					goldButton.title = moduleData.level >= max ? string.Empty : Game.instance.text.GetText("upgrade");
				}

				timeText.text = Game.instance.text.GetText("maxed");
			}

            if (specialityData.speciality != ModuleSpecialityData.Speciality.Appeal)
            {
                switch (specialityData.speciality)
                {
                    case ModuleSpecialityData.Speciality.Discipline:
                        moduleSpeciality.LoadAsync(specialityData.specialityUid);
                        // specialityUid must name a public field of ModuleData holding an int. The
                        // field is read by reflection, and its value is shown as the current
                        // discipline level.
                        System.Reflection.FieldInfo fi = moduleData.GetType().GetField(specialityData.specialityUid);
                        contextTitle.text = Game.instance.text.GetText("module_card_discipline");
                        contextText.text = ((int)fi.GetValue(moduleData)).ToString();
                        sizeTitleText.text = Game.instance.text.GetText("module_card_size");
                        break;

                    case ModuleSpecialityData.Speciality.Resource:
                        moduleSpeciality.LoadAsync(specialityData.specialityUid);
                        contextTitle.text = Game.instance.text.GetText("module_card_resource");
                        contextText.text = moduleData.capacity.ToString();
                        contextPanel2.gameObject.SetActive(true);
                        contextTitle2.text = Game.instance.text.GetText("module_card_resource2");
                        contextText2.text = moduleData.resStorage.ToString();
                        break;

                    case ModuleSpecialityData.Speciality.EnergyCapacity:
                        moduleSpeciality.LoadAsync("icon_energy");
                        contextTitle.text = Game.instance.text.GetText("module_card_energy_capacity");
                        contextText.text = moduleData.energyCapacity.ToString();
                        break;

                    case ModuleSpecialityData.Speciality.Fusion:
                        moduleSpeciality.LoadAsync("icon_fusion");
                        contextTitle.text = Game.instance.text.GetText("module_card_fusion");
                        contextText.text = moduleData.fusionMax.ToString();
                        break;

                    case ModuleSpecialityData.Speciality.EnergyBonus:
                        // The icon name is built from the item type that receives the energy
                        // bonus.
                        moduleSpeciality.LoadAsync("itemtype_" + moduleData.energyItemtype);
                        contextTitle.text = Game.instance.text.GetText("module_card_energy_bonus");
                        contextText.text = moduleData.energyBonus.ToString();
                        break;

                    case ModuleSpecialityData.Speciality.Storage:
                        moduleSpeciality.LoadAsync("icon_chest");
                        contextTitle.text = Game.instance.text.GetText("module_card_storage");
                        contextText.text = moduleData.storage.ToString();
                        break;
                }
            }

            tilesControl.currentSize = new Vector2i(moduleData.width, moduleData.height);
			if (module != null)
			{
				// SingleOrDefault expects at most one slot with this module's Id; more than one
				// would throw.
				_upgradingSlot = Game.instance.user.Slots.SingleOrDefault(x => (string)x.Uid == module.Id);
				List<ModuleData> lst = Game.instance.data.Modules[module.Family];
				// module.Level is 1-based while lst is indexed from 0, so lst[Level] is the next
				// level's entry. For example, Level 3 reads index 3, the level-4 entry, and a
				// module at the last level has none.
				bool hasNextUpgrade = module.Level < lst.Count;
				if (hasNextUpgrade)
				{
					goldButton.gameObject.SetActive(true);
                    gemsButton.gameObject.SetActive(true);
					// The gems button's GameObject gets a fixed name only when this module is the
					// one the user is forced to upgrade.
					if (Game.instance.user.ForceCanUpgradeModule == module.Data.uid)
                    {
                        (gemsButton.gameObject).name = "UpgradeWoodBinButton";
                    }

                    ModuleData nextModuleData = lst[(int)module.Level];
					// From here on, specialityData describes the next level, which picks the case
					// in the following switch.
					specialityData = Game.instance.data.FindModuleSpeciality(nextModuleData);

					// boost.upgrade is a fractional discount on gold only. For example, costGold
					// 1000 with 0.25 gives floor(750) = 750. The same formula is repeated in
					// OnModuleGold and UpgradeExtraModule and must stay in step with this one.
					float boostReduction = Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]);
					if(boostReduction > 0) {
						goldButton.buttonText.fontSharedMaterial = boostedMat;
					} else {
						goldButton.buttonText.fontSharedMaterial = unboostedMat;
					}
					long cost = Convert.ToInt64(Mathf.Floor(nextModuleData.costGold * (1 - boostReduction)));
					goldButton.text = Utils.abreviateNumber(cost);
					gemsButton.text = Utils.FormatNumber(Module.GetUpgradeGemCost(nextModuleData), ',');
					tilesControl.nextSize = new Vector2i(nextModuleData.width, nextModuleData.height);

					switch (specialityData.speciality)
					{
						case ModuleSpecialityData.Speciality.Discipline:
							System.Reflection.FieldInfo fi2 = nextModuleData.GetType().GetField(specialityData.specialityUid);
							System.Reflection.FieldInfo fi2a = moduleData.GetType().GetField(specialityData.specialityUid);
							// Shows the next value and the gain, cast through long before
							// subtracting. Next 12 and current 10 give "12 (+2)".
							contextNextText.text = string.Format("{0} (+{1})",
								(long)((int)fi2.GetValue(nextModuleData)),
								((long)((int)fi2.GetValue(nextModuleData))) - ((long)((int)fi2a.GetValue(moduleData))));
							break;

						case ModuleSpecialityData.Speciality.Resource:
							contextNextText.text = string.Format("{0} (+{1})",
								nextModuleData.capacity,
								nextModuleData.capacity - moduleData.capacity);
                            contextNextText2.text = string.Format("{0} (+{1})",
                                nextModuleData.resStorage,
                                nextModuleData.resStorage - moduleData.resStorage);
                            break;

                        case ModuleSpecialityData.Speciality.EnergyCapacity:
                            contextNextText.text = string.Format("{0} (+{1})",
                                nextModuleData.energyCapacity,
                                nextModuleData.energyCapacity - moduleData.energyCapacity);
                            break;

                        case ModuleSpecialityData.Speciality.EnergyBonus:
                            contextNextText.text = string.Format("{0} (+{1})",
                                nextModuleData.energyBonus,
                                nextModuleData.energyBonus - moduleData.energyBonus);
                            break;

                        case ModuleSpecialityData.Speciality.Fusion:
                            contextNextText.text = string.Format("{0} (+{1})",
                                nextModuleData.fusionMax,
                                nextModuleData.fusionMax - moduleData.fusionMax);
                            break;

                        case ModuleSpecialityData.Speciality.Storage:
                            contextNextText.text = string.Format("{0} (+{1})",
                                nextModuleData.storage,
                                nextModuleData.storage - moduleData.storage);
                            break;
					}

					// Gold needs no upgrade in progress, the user level to meet the requirement,
					// and enough gold. Gems skip only the gold check.
					goldButton.interactable = hasNextUpgrade && _upgradingSlot == null && nextModuleData.levelRequirement <= (long)Game.instance.user.Level && (long)Game.instance.user.Gold >= cost;
					gemsButton.interactable = hasNextUpgrade && _upgradingSlot == null && nextModuleData.levelRequirement <= (long)Game.instance.user.Level;
				}
				else
				{
					// Empty texts also hide both arrows at the end of this method.
					contextNextText.text = string.Empty;
					contextNextText2.text = string.Empty;
				}
			}
			else
			{
                // Appeal catalog entries are offered for gems only; the gold button stays hidden.
                if (specialityData.speciality == ModuleSpecialityData.Speciality.Appeal)
                {
                    gemsButton.gameObject.SetActive(true);
                    gemsButton.text = Utils.FormatNumber(Module.GetPurchaseGemCost(moduleData), ',');                    
                }
                else
                {
                    goldButton.gameObject.SetActive(true);
                    gemsButton.gameObject.SetActive(true);
                    goldButton.text = Utils.FormatNumber(moduleData.costGold, ',');
                    gemsButton.text = Utils.FormatNumber(Module.GetPurchaseGemCost(moduleData), ',');
                    goldButton.interactable = (long)Game.instance.user.Gold >= moduleData.costGold;
                }

                contextNextText.text = string.Empty;
				contextNextText2.text = string.Empty;
			}

			// This condition is repeated in OnModuleGems, and both must match. Otherwise the
			// button would read "free" while tapping it opens a paid confirmation.
			bool forceFreeGems = Game.instance.user.ForceModuleFreeGems && 
			( 
				(module != null && Game.instance.user.ForceCanUpgradeModule == module.Data.uid) ||
				(Game.instance.user.ForcedModuleToBuy == "woodworking" || Game.instance.user.ForcedModuleToBuy == "wood" || Game.instance.user.ForcedModuleToBuy == "wardrobe")
			);
			gemsIcon.SetActive(!forceFreeGems);

			// Applied last so that it overrides the interactable states and the gem label set
			// above.
			if(forceFreeGems) {
				goldButton.interactable = false;
				gemsButton.interactable = true;
				gemsButton.text = Game.instance.data.GetText("free");
			}

			// Called after currentSize and any nextSize are set.
			tilesControl.SpawnTiles();
			contextArrow.gameObject.SetActive(!string.IsNullOrEmpty(contextNextText.text));
            contextArrow2.gameObject.SetActive(!string.IsNullOrEmpty(contextNextText2.text));
        }

		/// <summary>
		/// For an owned module, the result depends on the user's single module-upgrade slot. A free
		/// slot starts this upgrade. A done slot first applies the finished upgrade, then starts
		/// this one. A busy slot offers to pay the instant cost. For a catalog entry, it checks
		/// disciplines and then places the module for gold.
		/// </summary>
		private void OnModuleGold()
		{
			Slot slot = Game.instance.user.ModuleUpgrade;
			if (module != null)
			{
				if (slot.IsFree)
				{
					// The command goes to the server first, and the local slot and gold are then
					// updated to match. The cost uses the same boosted formula shown on the
					// button.
					_command.Send("command", "CraftUpgradeModule", 
						"moduleId", module.Id);

					ModuleData d = Game.instance.data.FindModule(module.Data.family, module.Level + 1);
					long ms = Convert.ToInt64(d.time * 1000);
					slot.BeginCrafting("module", module.Id, 0, ms, ms);
					long cost = Convert.ToInt64(Mathf.Floor(d.costGold * (1 - Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]))));
					Game.instance.user.Gold.Set((long)Game.instance.user.Gold - cost);
					OnExit();
				}
				else if (slot.Done)
				{
					UpgradeExtraModule(slot);
					OnExit();
				}
				else
				{
					// Confirm pays the slot's instant gem cost, finishes that craft and chains
					// into this upgrade. Deny cancels the running craft and calls OnModuleGold
					// again, so the slot's new state chooses the branch.
					AlertPopupControl alert = PopupUtils.PaySpeedupPopupShow(slot, null, 
						(Action)(() => // Callback Confirm
						{
							long gems = slot.instantGemCost;
							Game.instance.ServerSend(
								"command", "FinishSlotCraft",
								"slot", "module",
								"gemsPrediction", gems);

							Game.instance.user.Gems.Set((long)Game.instance.user.Gems - gems);
							slot.FinishCrafting();
							UpgradeExtraModule(slot);

							OnExit();
						}), 
						(Action)( ()=> { // Callback Denied
	                        Game.instance.ServerSend("command", "CancelSlotCraft",
	                            "slot", "module");
	                        slot.CancelCrafting();
	                        OnModuleGold();
	                    }), 
						true
						);
					// Names the module currently in the slot and this module; the slot's Uid must
					// match a module the user owns.
					alert.progressDescription.text = string.Format(Game.instance.text.GetText("speed_up_module_extra"), Game.instance.user.FindModuleById((string)slot.Uid).Data.name, module.Data.name);
				}
			}
			else if (module == null && moduleData != null)
			{
				// The placement goes ahead once any employee's worker has this module's discipline
				// above zero. With none, a popup is shown whose yes button still places the
				// module; the family text fills both placeholders.
				if (moduleData.DisciplineQuantity > 0)
				{
					bool hasDiscipline = false;
					foreach (Employee emp in Game.instance.user.Employees)
					{
						if (emp.Worker != null && emp.Worker.GetDiscipline(moduleData.DisciplineUid) > 0)
						{
							hasDiscipline = true;
							CloseView();
							break;
						}
					}
					
					if (!hasDiscipline)
					{
						AlertPopupControl.Config config = new AlertPopupControl.Config();
						config.isFullscreen = false;
						config.ignoreBlur = true;
						config.topImage = "icon_add_worker";
                        config.title = Game.instance.text.GetText("popup_missing_discipline_title");
                        config.body = string.Format(Game.instance.text.GetText("popup_missing_discipline"), Game.instance.text.GetText(moduleData.family), Game.instance.text.GetText(moduleData.family));
                        config.button1 = new AlertPopupControl.Button();
						config.button1.mode = AlertPopupControl.Button.Mode.Positive;
                        config.button1.text = Game.instance.text.GetText("yes");
						config.button1.action = () => 
						{
							CloseView();
						};

						AlertPopupControl.Show(config);
					}
				}
				else
				{
					CloseView();
				}
			}
            else
            {
                // Reached only when neither a Module nor a ModuleData is set.
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("no_crafting_slot"), InfoPanel.MessageType.Error);
            }
            return;
		}

		/// <summary>
		/// Closes this view and any open module list, then places the new module with false, the
		/// gold path. BuyWithGems passes true.
		/// </summary>
		private void CloseView()
		{
			OnExit();
			ViewModules mv = Game.instance.views.GetView<ViewModules>();
			if (mv != null)
			{
				mv.ViewClose();
			}

			Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.PlaceNewModule(moduleData, false);
		}

		/// <summary>
		/// The branch depends on _upgradingSlot from the last OnUpdateUI. With no upgrade running,
		/// the upgrade is instant. If this module is already upgrading, that craft is finished for
		/// gems. A catalog entry is placed as a gems purchase.
		/// </summary>
		private void BuyWithGems()
		{
			if (module != null && _upgradingSlot == null)
			{
				ViewShop s = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
				var gm = s.FindGameModule(module.Id);
				// If the larger next-level footprint has no room, the view closes, the footprint
				// is shown and an error message is posted.
				if (!gm.CanUpgrade())
				{
					OnExit();
					gm.ShowUpgradeFootPrint();
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_upgrade_no_space"), InfoPanel.MessageType.Error);
				}
				else
				{
					gm.ExecuteInstantUpgrade();
					OnExit();
				}
			}
			else if (module != null && _upgradingSlot != null)
			{
				// Nothing is sent while the slot reports that it is waiting for the server. The
				// gems taken locally equal the gemsPrediction sent.
				if (!_upgradingSlot.isWaitingForServer)
				{
					_command.Send("command", "FinishSlotCraft",
						"slot", _upgradingSlot.Index,
						"gemsPrediction", _upgradingSlot.instantGemCost);
					Game.instance.user.Gems.Set((long)Game.instance.user.Gems - _upgradingSlot.instantGemCost);

					_upgradingSlot.FinishCrafting();
					OnExit();
				}
			}
			else if (module == null && moduleData != null)
			{
				OnExit();
				ViewModules mv = Game.instance.views.GetView<ViewModules>();
				if (mv != null)
				{
					mv.ViewClose();
				}

				Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.PlaceNewModule(moduleData, true);
			}
		}

        public ButtonControllerCurrencyConfirm confirmControl;
		public MissingDisciplinePopupControl missingDisciplinePopupPrefab;
		private MissingDisciplinePopupControl _missingDisciplinePopupControl;

		/// <summary>
		/// gemCost uses the same next-level index as OnUpdateUI for owned modules, and the purchase
		/// cost for catalog entries. The forced free-gems case skips the confirmation and buys at
		/// once.
		/// </summary>
		private void OnModuleGems()
		{
			long gemCost = module == null ? 
				Module.GetPurchaseGemCost(moduleData) : 
					Module.GetUpgradeGemCost(Game.instance.data.Modules[module.Family][(int)module.Level]);
            
			if(Game.instance.user.ForceModuleFreeGems && 
				( 
					(module != null && Game.instance.user.ForceCanUpgradeModule == module.Data.uid) ||
					(Game.instance.user.ForcedModuleToBuy == "woodworking" || Game.instance.user.ForcedModuleToBuy == "wood" || Game.instance.user.ForcedModuleToBuy == "wardrobe")
				)
			) {
				BuyWithGems();
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
			} else {
	            confirmControl.Activate(
	                ButtonControllerCurrencyConfirm.Type.Gems,
	                gemCost,
	                () => // Callback
	                {
	                    BuyWithGems();
	                }    
	            );
        	}
        }

		/// <summary>
		/// slot.Uid identifies the module whose upgrade has finished. If its game module has no
		/// room, only the footprint and an error are shown, and nothing changes. Otherwise the
		/// finished upgrade is applied, and this module's upgrade starts in the same slot with the
		/// extra flag set, taking gold by the boosted formula. It uses module.Id, so it is only
		/// called when module is set.
		/// </summary>
		private void UpgradeExtraModule(Slot slot)
		{
            var layout = Game.instance.views.GetLayout<LayoutWorkshop>();
            ViewShop vs = layout != null ? layout.ViewShop : null;
            GameModule gm = vs != null ? vs.FindGameModule((string)slot.Uid) : null;
            if (gm != null && !gm.CanUpgrade())
            {
                gm.ShowUpgradeFootPrint();
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_upgrade_no_space"), InfoPanel.MessageType.Error);
            }
            else
            {
                slot.EndCrafting();
                if (gm != null)
                {
                    gm.ExecuteUpgrade(slot.Index);
                }
                else
                {
                    // With no game module in the shop view, the finished upgrade is reported to
                    // the server with zero coordinates.
                    Game.instance.ServerSend("command", "UpgradeModule",
                        "x", 0,
                        "y", 0,
                        "o", 0);
                }

                // Sound effect
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete);

                _command.Send("command", "CraftUpgradeModule",
                    "moduleId", module.Id);

                ModuleData d = Game.instance.data.FindModule(module.Data.family, module.Level + 1);
                long ms = Convert.ToInt64(d.time * 1000);
                slot.BeginCrafting("module", module.Id, 0, ms, ms, true);
                long cost = Convert.ToInt64(Mathf.Floor(d.costGold * (1 - Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]))));
                Game.instance.user.Gold.Set((long)Game.instance.user.Gold - cost);
            }
        }

		/// <summary>
		/// Closing goes through the owning view; nothing happens when no view is set.
		/// </summary>
		private void OnExit()
		{
			if (view != null) view.ViewClose();
		}
	}

	#endregion
}
