/*
 * Renders one shop card for a module, taking its content from the inherited data object, which may
 * be a bare ModuleData entry or an owned Module that wraps one. Initialize wires the selection
 * button and caches the wall sprite; OnUpdateUI resets the visuals to defaults on each refresh and
 * then passes the resolved ModuleData to UpdateModule. UpdateModule spawns or loads the artwork,
 * compares the owned count with the maximum, sets the price and speciality stats, and may lock the
 * card. Shutdown removes the listener and clears the spawned artwork. A click only sets the
 * inherited selected flag.
 */
using System;
using System.Linq;
using System.Reflection;

using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Relies on the inherited data, selectionButton and selected members. Initialize must run
    /// before a wall module is shown, because UpdateModule reads _wallSprite there.
    /// </summary>
    public class ModuleCardControl : CardControl
    {
        /// <summary>
        /// Parent for the per-module card prefab clone. It is emptied on every refresh and on
        /// shutdown, so at most one clone sits under it.
        /// </summary>
        public RectTransform moduleImagePrefabRoot;
        /// <summary>
        /// Shown only when the module type is "wall".
        /// </summary>
        public RectTransform wallRoot;
        public SpriteRenderer wallImage;
        /// <summary>
        /// For wall modules, used only when no card prefab was found.
        /// </summary>
        public SpriteRendererLoader decoImage;

        /// <summary>
        /// Fallback UI image, used when no "...Card" prefab asset exists for the module.
        /// </summary>
        public UnityEngine.UI.Image moduleImage;
        public ImageLoader moduleImageLoader;
        public TextMeshProControl moduleName;
        public TextMeshProControl moduleStatus;
        /// <summary>
        /// Holds the localized "new" word plus "!" while the module is still unseen, and is empty
        /// otherwise.
        /// </summary>
        public TMPro.TextMeshProUGUI notificationText;

        /// <summary>
        /// Swapped with moduleUnavailableContent; a locked Discipline or Resource card hides this
        /// and shows the other.
        /// </summary>
        public RectTransform moduleInfoContent;
        public UnityEngine.UI.Image moduleSpecImage;
        public UnityEngine.UI.Image moduleSpecBigImage;
        public TextMeshProControl moduleSpecName;
        public TextMeshProControl moduleSpecNumeric;
        /// <summary>
        /// Heart marker, shown only for the EnergyBonus speciality.
        /// </summary>
        public RectTransform moduleSpecNumericHeart;


        public RectTransform moduleUnavailableContent;
        public TMPro.TextMeshProUGUI unavailableInfo;
        public ImageLoader unavailableImage;

        /// <summary>
        /// Shows either a gold or a gem price; which icon appears beside it depends on goldImage
        /// and gemImage.
        /// </summary>
        public TextMeshProControl goldText;
        public UnityEngine.UI.Image goldImage;
        public Image gemImage;

        /// <summary>
        /// Applied to the artwork and spec images of greyed-out cards; defaultMat restores the wall
        /// images.
        /// </summary>
        public Material desaturate;
        public Material defaultMat;

        /// <summary>
        /// Non-null only when data is an owned Module.
        /// </summary>
        private Module module
        {
            get
            {
                if (data is Module)
                    return data as Module;
                return null;
            }
        }

        /// <summary>
        /// Returns data itself when it is a ModuleData, or the Data of a Module, so one accessor
        /// serves both kinds of card.
        /// </summary>
        private ModuleData moduleData
        {
            get
            {
                if (data is ModuleData)
                    return data as ModuleData;
                else if (data is Module)
                    return (data as Module).Data;
                return null;
            }
        }
        
        private ShopLevelData shopLevelData
        {
            get
            {
                if (data is ShopLevelData)
                    return data as ShopLevelData;
                return null;
            }
        }

        /// <summary>
        /// Cached in Initialize from the "StoreWall" asset; only its sprite is copied onto
        /// wallImage.
        /// </summary>
        private SpriteRenderer _wallSprite;
        private SpriteRendererLoader _moduleSpriteLoader;
        /// <summary>
        /// Clone made by the latest UpdateModule. Null when no card prefab asset was found, and
        /// that null picks the fallback paths for image loading, desaturation and deco art.
        /// </summary>
        private GameObject _cardPrefab;


        protected override void Initialize()
        {
            base.Initialize();

            // Paired with the RemoveListener in Shutdown, so each Initialize leaves one
            // subscription.
            selectionButton.onClick.AddListener(OnSelection);
            _wallSprite = Game.instance.assets.LoadGameObject("StoreWall").GetComponent<SpriteRenderer>();
        }

        protected override void Shutdown()
        {
            base.Shutdown();

            selectionButton.onClick.RemoveListener(OnSelection);
            // Destroys the spawned clone and swaps the loader to the asset named "invisible", so
            // the previous module's art does not linger.
            moduleImagePrefabRoot.DestroyChildren();
            moduleImageLoader.Unload();
            moduleImageLoader.LoadAsync("invisible");
            moduleSpecImage.sprite = null;
            moduleSpecBigImage.sprite = null;

            // UpdateModule may hide the gold icon and text, so they are restored here for the
            // card's next use.
            goldImage.gameObject.SetActive(true);
            goldText.enabled = true; 
        }

        /// <summary>
        /// Resets the interactable state, spawned art, price visibility, notification and text
        /// materials first, so states left by an earlier refresh do not carry over, such as
        /// disabled materials on a sold-out card.
        /// </summary>
        protected override void OnUpdateUI()
        {

            selectionButton.interactable = true;
            // The old clone must go before UpdateModule spawns a new one under the same root.
            moduleImagePrefabRoot.DestroyChildren();

            moduleImageLoader.LoadAsync("invisible");
            goldImage.gameObject.SetActive(true);
            goldText.gameObject.SetActive(true);
            gemImage.gameObject.SetActive(false);
            moduleName.enabled = true;
            notificationText.text = string.Empty;

            moduleImageLoader.SetMaterial(null);
            moduleStatus.SetMaterial("normal");
            moduleName.SetMaterial("normal");
            moduleSpecName.SetMaterial("normal");
            moduleSpecNumeric.SetMaterial("normal");

            // moduleData also resolves a Module's Data, so this branch handles owned modules too
            // whenever their Data is set.
            if (moduleData != null)
            {
                UpdateModule(moduleData);
                this.gameObject.name = moduleData.uid+"Card";
                // HasNotSeen is read before SetSeen marks the module, so the "new!" label appears
                // on this refresh only and is gone on the next one.
                notificationText.text = Game.instance.recentUnlockManager.modules.HasNotSeen(moduleData) ?
                    string.Format("{0}!", (Game.instance.text.GetText("new", true)).FormatTitle()) :
                    string.Empty;
                if(Game.instance.recentUnlockManager.modules.HasNotSeen(moduleData))
                    Game.instance.recentUnlockManager.modules.SetSeen(moduleData);
            }
            else if (module != null)
            {
                UpdateModule(module.Data);
                this.gameObject.name = module.Data.name + "Card";
                moduleStatus.text = string.Empty;
            }
        }


        /// <summary>
        /// Order matters: it resets the content, places the artwork, checks sold out, sets the
        /// price, and then runs the speciality switch, which can override the price, icons and
        /// interactable state. Wall art comes last because it reuses the sold-out rule.
        /// </summary>
        private void UpdateModule(ModuleData mData)
        {

            //set the ui accordingly
            selectionButton.interactable = true;
            moduleInfoContent.gameObject.SetActive(true);
            moduleUnavailableContent.gameObject.SetActive(false);
            moduleImage.material = null;

            //name
            moduleName.text = Utils.FormatTitle(mData.name);

            // The asset name comes from family and level plus the "Card" suffix. A null clone
            // sends the code to the plain moduleImageLoader path.
            _cardPrefab = Game.instance.assets.CloneGameObject(Module.GetAssetName(mData.family, mData.level) + "Card");

            if (_cardPrefab != null)
            {
                _cardPrefab.transform.SetParent(moduleImagePrefabRoot, false);
                // The clone's child loader is kept in _moduleSpriteLoader so the sold-out branch
                // can desaturate it.
                _moduleSpriteLoader = _cardPrefab.GetComponentInChildren<SpriteRendererLoader>();
                _moduleSpriteLoader.LoadAsync();
                moduleImage.gameObject.SetActive(false);

                SpriteRenderer sr = _cardPrefab.GetComponent<SpriteRenderer>();
                if (sr != null)
                {
                    sr.sortingOrder = 51;
                }
            }
            else
            {
                moduleImage.gameObject.SetActive(true);
                moduleImageLoader.gameObject.SetActive(true);
                //image
                moduleImageLoader.LoadAsync(Module.GetAssetName(mData.family, mData.level));                
            }
            

            //hide all by default
            ModuleSpecialityData spec = Game.instance.data.FindModuleSpeciality(mData);
            // The spec name and number are visible by default; only the default case of the switch
            // hides them.
            moduleSpecName.gameObject.SetActive(true);
            moduleSpecNumeric.gameObject.SetActive(true);
            moduleSpecNumericHeart.gameObject.SetActive(false);

            // Both price icons start hidden; the pricing block below shows the gold icon again
            // unless the card is sold out.
            goldImage.gameObject.SetActive(false);
            gemImage.gameObject.SetActive(false);
            wallRoot.gameObject.SetActive(mData.type == "wall");

            // Counts owned modules of the same family at any level. For example, owning 2 of a
            // family with maximum 3 shows "2/3".
            var usedModules = Game.instance.user.Modules.Count(x => (string)x.Family == mData.family);
            moduleStatus.text = string.Format("{0}/{1}", usedModules, mData.maximum);

            bool soldOut = false;
            
            // True when the module is unowned or is not in limbo. Modules in limbo skip the
            // sold-out check and keep their plain spec materials.
            if (module == null || (module != null && !module.inLimbo))
            {
                // Sold out once the owned count reaches the maximum: with a maximum of 3 and 3 or
                // more owned the card greys out.
                if (usedModules >= mData.maximum)
                {
                    soldOut = true;
                    selectionButton.interactable = false;
                    moduleStatus.text = Game.instance.text.GetText("module_card_sold_out", true);
                    moduleStatus.enabled = true;
                    goldImage.gameObject.SetActive(false);
                    goldText.gameObject.SetActive(false);
                    moduleSpecImage.material = desaturate;
                    moduleSpecBigImage.material = desaturate;
                    moduleStatus.SetMaterial("disabled");
                    moduleName.SetMaterial("disabled");
                    moduleSpecName.SetMaterial("disabled");
                    moduleSpecNumeric.SetMaterial("disabled");
                   

                    // With a prefab, its sprite is desaturated and its particle effects turned
                    // off; otherwise the fallback loader gets the material.
                    if (_cardPrefab != null)
                    {
                        _moduleSpriteLoader.SetMaterial(desaturate);
                        foreach (var ps in _cardPrefab.GetComponentsInChildren<ParticleSystem>())
                        {
                            ps.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        moduleImageLoader.SetMaterial(desaturate);
                    }    
                }
                else
                {
                    moduleSpecImage.material = null;
                    moduleSpecBigImage.material = null;
                }
            }
            else
            {
                moduleSpecImage.material = null;
                moduleSpecBigImage.material = null;
            }

           
            if (!soldOut)
            {
                // A module in limbo shows no price at all.
                if (module != null && (bool)module.inLimbo)
                {
                    if (goldImage.gameObject.activeSelf)
                        goldImage.gameObject.SetActive(false);
                    goldText.text = string.Empty;
                }
                else if (mData.costGold > 0)
                {
                    // Owned modules show empty price text. Catalog entries show costGold formatted
                    // by Utils.FormatNumber with a ',' separator, beside the gold icon.
                    goldText.text = module == null ? ( mData.costGold == 0 ? Game.instance.text.GetText("free", true) : Utils.FormatNumber(mData.costGold, ',') ) : string.Empty;
                    goldText.SetMaterial("normal");

                    goldImage.gameObject.SetActive(true);
                }
                else
                {

                    // When costGold is 0 this shows mData.cost, or the localized "free" when cost
                    // is also 0. The text turns red only if costGold exceeds the user's gold.
                    goldText.text = module == null ? (mData.cost == 0 ? Game.instance.text.GetText("free", true): Utils.FormatNumber(mData.cost, ',')) : string.Empty;
                    goldText.SetMaterial( mData.costGold > Game.instance.user.Gold ? "red" : "normal");
                    goldImage.gameObject.SetActive(true);
                }
            }


            // Both spec images start hidden, and each case turns on the one it uses.
            moduleSpecImage.gameObject.SetActive(false);
            moduleSpecBigImage.gameObject.SetActive(false);

            //show the necessary stats based on speciality
            switch (spec.speciality)
            {
                case ModuleSpecialityData.Speciality.EnergyCapacity: //storage
                    moduleSpecImage.gameObject.SetActive(true);
                    moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_energy");
                    moduleSpecName.text = Game.instance.text.GetText("module_card_energy_capacity", true);
                    moduleSpecNumeric.text = mData.energyCapacity.ToString();
                    break;
                case ModuleSpecialityData.Speciality.Fusion: //fusion
                    moduleSpecImage.gameObject.SetActive(true);
                    moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_fusion");
                    moduleSpecName.text = Game.instance.text.GetText("module_card_fusion", true);
                    moduleSpecNumeric.text = mData.fusionMax.ToString();
                    break;
                case ModuleSpecialityData.Speciality.Appeal: //deco
                    moduleSpecImage.gameObject.SetActive(true);
                    // Appeal shows energy capacity only when it is positive; otherwise the whole
                    // info block is hidden.
                    if (mData.energyCapacity > 0)
                    {
                        moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_energy");
                        moduleSpecName.text = Game.instance.text.GetText("module_card_energy_capacity", true);
                        moduleSpecNumeric.text = mData.energyCapacity.ToString(); 
                    }
                    else
                    {
                        moduleInfoContent.gameObject.SetActive(false);
                    }

                    // Appeal replaces the general pricing above: gold when costGold is positive,
                    // and otherwise the gem cost from Module.GetPurchaseGemCost.
                    goldImage.gameObject.SetActive(false);
                    gemImage.gameObject.SetActive(false);

                    if (module == null || (module != null && !module.inLimbo))
                    {
                        var gemCost = Module.GetPurchaseGemCost(mData);
                        var goldCost = mData.costGold;

                        
                        if (goldCost > 0)
                        {
                            // The icon follows the current interactable state, so a sold-out card
                            // keeps it hidden. The button then also requires enough gold: with
                            // cost 500 and 300 gold the button turns off and the text is red.
                            goldImage.gameObject.SetActive(selectionButton.interactable);
                            goldText.text = module == null ? Utils.FormatNumber(goldCost, ',') : string.Empty;
                            goldText.SetMaterial(goldCost > Game.instance.user.Gold ? "red" : "normal");
                            selectionButton.interactable = selectionButton.interactable && (Game.instance.user.Gold >= goldCost);
                        }
                        else
                        {
                            // The gem path shows the price and icon but does not check the user's
                            // gem balance here.
                            gemImage.gameObject.SetActive(selectionButton.interactable);
                            goldText.text = module == null ? (gemCost == 0 ? Game.instance.text.GetText("free", true) : Utils.FormatNumber(gemCost, ',')) : string.Empty;
                            goldText.SetMaterial("normal");
                        }
                    }
                    
                    break;
                case ModuleSpecialityData.Speciality.EnergyBonus: //garden
                    moduleSpecBigImage.gameObject.SetActive(true);
                    // The big icon is the texture named "itemtype_" plus energyItemtype, and the
                    // bonus is shown with a leading "+".
                    moduleSpecBigImage.sprite = Game.instance.assets.GetTexture("itemtype_" + mData.energyItemtype);
                    moduleSpecName.text = Game.instance.text.GetText("module_card_energy_bonus", true);
                    moduleSpecNumeric.text = "+" + mData.energyBonus.ToString();
                    moduleSpecNumericHeart.gameObject.SetActive(true);
                    break;
                case ModuleSpecialityData.Speciality.Discipline: //dojo or tailor
                    moduleSpecImage.gameObject.SetActive(true);
                    // Stats are shown only if the user has unlocked a worker with this speciality
                    // or employs one; otherwise the card is locked.
                    if (Game.instance.user.HasUnlockedWorkerWithSpeciality(spec.specialityUid) || Game.instance.user.HasEmployeeWithSpeciality(spec.specialityUid))
                    {
                        moduleSpecImage.sprite = Game.instance.assets.GetTexture(spec.specialityUid);
                        moduleSpecName.text = Utils.FormatTitle(Game.instance.data.GetText(spec.specialityUid));

                        // specialityUid must match the name of a public field on the ModuleData
                        // type, whose value is shown as the number.
                        var type = mData.GetType();
                        var field = type.GetField(spec.specialityUid);
                        moduleSpecNumeric.text = field.GetValue(mData).ToString();
                    }
                    else
                    {
                        selectionButton.interactable = false;
                        moduleInfoContent.gameObject.SetActive(false);
                        moduleUnavailableContent.gameObject.SetActive(true);
                        goldImage.gameObject.SetActive(false);
                        goldText.gameObject.SetActive(false);
                        gemImage.gameObject.SetActive(false);

                        // Of the workers with this discipline above 0, the one with the lowest
                        // xpScale is named. If none matches, the unavailable text and image are
                        // left as they were.
                        var worker = Game.instance.user.Workers.Where(x => x.GetDiscipline(spec.specialityUid) > 0)
                                                                .OrderBy(x => x.data.xpScale)
                                                                .FirstOrDefault();
                        if (worker != null)
                        {
                            unavailableInfo.text = string.Format(Game.instance.data.GetText("module_card_worker_not_unlocked"), worker.data.name);
                            unavailableImage.LoadAsync(worker.headTextureName);
                        }


                        
                        // Locked cards reuse the "quest_preparation_fight_locked" text key for
                        // their status.
                        moduleStatus.text = Game.instance.text.GetText("quest_preparation_fight_locked", true);
                        moduleStatus.SetMaterial("disabled");
                        moduleName.SetMaterial("disabled");
                        moduleSpecName.SetMaterial("disabled");
                        moduleSpecNumeric.SetMaterial("disabled");
                    }
                    break;

                case ModuleSpecialityData.Speciality.Resource: // rice farm
                    moduleSpecImage.gameObject.SetActive(true);
                    // Takes the improvement whose first unlock entry matches specialityUid. First
                    // throws InvalidOperationException when no entry matches.
                    var improvement = Game.instance.data.ImprovementUnlocks.Where(x => x.Value[0].unlock == spec.specialityUid).First().Key;

                    var nextNeeded = Game.instance.user.City.GetNextStepToUnlock(Game.instance.data.Improvements[improvement]);
                    // Available only when the next step to unlock is this improvement itself.
                    // Otherwise the message names the step still needed, with its level and an
                    // "icon_building_" icon for its family.
                    if (nextNeeded.uid == improvement)
                    {
                        moduleSpecImage.sprite = Game.instance.assets.GetTexture(spec.specialityUid);
                        moduleSpecName.text = Utils.FormatTitle(Game.instance.data.GetText(spec.specialityUid));
                        moduleSpecNumeric.text = mData.capacity.ToString();
                    }
                    else
                    {
                        selectionButton.interactable = false;
                        moduleInfoContent.gameObject.SetActive(false);
                        goldImage.gameObject.SetActive(false);
                        goldText.gameObject.SetActive(false);
                        gemImage.gameObject.SetActive((false));
                        moduleUnavailableContent.gameObject.SetActive(true);
                        unavailableInfo.text = string.Format(Game.instance.text.GetText("module_card_improvement_not_unlocked", true), Game.instance.data.FindImprovementName(nextNeeded), nextNeeded.level);
                        unavailableImage.LoadAsync("icon_building_" + nextNeeded.family);
                        moduleStatus.text = Game.instance.text.GetText("quest_preparation_fight_locked", true);
                        moduleStatus.SetMaterial("disabled");
                        moduleName.SetMaterial("disabled");
                        moduleSpecName.SetMaterial("disabled");
                        moduleSpecNumeric.SetMaterial("disabled");
                    }
                    break;
                case ModuleSpecialityData.Speciality.Storage: //silo or storage
                    moduleSpecImage.gameObject.SetActive(true);
                    moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_chest");
                    moduleSpecName.text = Game.instance.text.GetText("module_card_storage", true);
                    moduleSpecNumeric.text = mData.storage.ToString();
                    break;
                // Modules with no matching speciality show no spec stats at all.
                default: //no speciality
                    moduleSpecImage.gameObject.SetActive(false);
                    moduleSpecBigImage.gameObject.SetActive(false);
                    moduleSpecName.gameObject.SetActive(false);
                    moduleSpecNumeric.gameObject.SetActive(false);
                    break;
            }


            // Wall modules draw the deco sprite only when there is no prefab, over the cached wall
            // sprite, and hide the fallback loader so the art is not doubled.
            if(mData.type == "wall")
            {
                if (_cardPrefab == null)
                {
                    decoImage.LoadAsync(Module.GetAssetName(mData.family, mData.level));
                }

                decoImage.gameObject.SetActive(_cardPrefab == null);
                wallImage.gameObject.SetActive(true);
                wallImage.sprite = _wallSprite.sprite;
                moduleImageLoader.gameObject.SetActive(false);

                
                // Same sold-out rule as above: desaturated when the owned count reaches the
                // maximum, and defaultMat otherwise or while in limbo.
                if (module == null || (module != null && !module.inLimbo))
                {
                    if (usedModules >= mData.maximum)
                    {
                        wallImage.material = desaturate;
                        decoImage.SetMaterial(desaturate);
                    }
                    else
                    {
                        wallImage.material = defaultMat;
                        decoImage.SetMaterial(defaultMat);
                    }
                }
                else
                {
                    wallImage.material = defaultMat;
                    decoImage.SetMaterial(defaultMat);
                }
            }
        }
        
        private void OnSelection()
        {
            // Only raises the inherited flag; acting on the selection is left to the code that
            // reads it.
            this.selected = true;
        }
    }
}
