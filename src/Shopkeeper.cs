using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    /// <summary>
    /// This object holds all the data corresponding to the shopkeepers representation on the game,
    /// including appearance customizations that the player can buy and change on demand.
    /// </summary>
    [NetworkObjectMetaData]
    public class Shopkeeper : NetworkObject
    {
        /// <summary>
        /// Alias to the player relevant gender.
        /// </summary>
        [NetworkObjectAttributeAlias("gender")]
        public Field<string> gender;

        #region Shopkeepers customizations
        [NetworkObjectAttributeAlias("face")]
        public string face;
        [NetworkObjectAttributeAlias("tattoo")]
        public string tattoo;
        [NetworkObjectAttributeAlias("hair")]
        public string hair;
        [NetworkObjectAttributeAlias("hat")]
        public string hat;
        [NetworkObjectAttributeAlias("cape")]
        public string cape;
        [NetworkObjectAttributeAlias("wings")]
        public string wings;
        [NetworkObjectAttributeAlias("leftArm")]
        public string leftArm;
        #endregion

        #region Color Customizations
        [NetworkObjectAttributeAlias("color_skin")]
        public string color_skin;

        [NetworkObjectAttributeAlias("color_hair")]
        public string color_hair;

        [NetworkObjectAttributeAlias("color_shirt")]
        public string color_shirt;

        [NetworkObjectAttributeAlias("color_pants")]
        public string color_pants;

        [NetworkObjectAttributeAlias("color_eyes")]
        public string color_eyes;
        #endregion

        /// <summary>
        /// This is a list of all the unlocked customization UId's
        /// </summary>
        [NetworkObjectAttributeAlias("unlocks")]
        public List<object> unlocks;

        /// <summary>
        /// Default Ctor
        /// </summary>
        public Shopkeeper()
            : base()
        {
        }

        /// <summary>
        /// Determines if a particullar customization is unlocked.
        /// </summary>
        /// <param name="cData">The Customization data associated with this unlock </param>
        /// <returns></returns>
        public bool IsCustomizationUnlocked(ShopkeeperCustomizationData cData)
        {
            // A null customization is reported as locked.
            if (cData != null)
            {
                // Uses object equality against the server-sent list, so the uid must be stored as
                // a string in unlocks.
                return unlocks.Contains(cData.uid);
            }

            return false;
        }

        /// <summary>
        /// Determines if a customization of this data is equiped or not.
        /// </summary>
        /// <param name="cData"></param>
        /// <returns></returns>
        public bool IsCustomizationEquiped(ShopkeeperCustomizationData cData)
        {
            // A null customization is never reported as equipped.
            if (cData != null)
            {
                /// Find variable under family and compare
                System.Reflection.FieldInfo info = this.GetType().GetField(cData.family);
                object variableObj = info.GetValue(this);
                // A null uid means the "nothing equipped" option, so it counts as equipped only
                // when the field is empty.
                if (cData.uid == null && variableObj == null)
                {
                    return true;
                }

                if (cData.uid == null)
                {
                    return variableObj == null;
                }

                // Ordinal-style string comparison against the field's current value. Equal means
                // equipped.
                return (cData.uid.CompareTo(variableObj) == 0);
            }

            return false;
        }

        /// <summary>
        /// Simple method that returns the Customization associated with a particular parttype for this shopkeeper.
        /// </summary>
        /// <param name="partType">The part type we are trying to get the uid for</param>
        /// <returns>the Customization Uid</returns>
        public string GetCustomization(ShopkeeperPartsContainer.PartTypes partType)
        {
            if (partType == ShopkeeperPartsContainer.PartTypes.Cape)
            {
                return cape;
            }
            else if (partType == ShopkeeperPartsContainer.PartTypes.Face)
            {
                return face;
            }
            else if (partType == ShopkeeperPartsContainer.PartTypes.Hair)
            {
                return hair;
            }
            else if (partType == ShopkeeperPartsContainer.PartTypes.Hat)
            {
                return hat;
            }
            else if (partType == ShopkeeperPartsContainer.PartTypes.Tattoo)
            {
                return tattoo;
            }
            else if (partType == ShopkeeperPartsContainer.PartTypes.Wings)
            {
                return wings;
            }
            else if (partType == ShopkeeperPartsContainer.PartTypes.leftArm)
            {
                return leftArm;
            }
            else
            {
                // Every part type needs a branch here. An unhandled one asserts and returns null.
                Debug.Assert(false, "Missing part, need to update the code!");
            }

            return null;
        }
    }

    [NetworkObjectMetaData]
    public class FusionItem : NetworkObject
    {
        /// <summary>
        /// The uId of the Item.
        /// </summary>
        [NetworkObjectAttributeAlias("u")]
        public string Uid;
        /// <summary>
        /// Quality of the Item.
        /// </summary>
        [NetworkObjectAttributeAlias("q")]
        public long Quality;
    }

    [NetworkObjectMetaData]
    public class Slot : NetworkObject
    {
        public const string ITEM = "item";
        public const string MODULE = "module";
        public const string FUSION = "fusion";
        public const string ITEM_REFINEMENT = "item_refinement";

        [NetworkObjectAttributeAlias("index")]
        public long Index;

        [NetworkObjectAttributeAlias("uid")]
        public Field<string> Uid;

        /// <summary>
        /// item
        /// module
        /// fusion
        /// item_refinement
        /// </summary>
        [NetworkObjectAttributeAlias("type")]
        public Field<string> Type;

        [NetworkObjectAttributeAlias("quality")]
        public Field<long> Quality;

        [NetworkObjectAttributeAlias("locked")]
        public Field<bool> Locked;

        [NetworkObjectAttributeAlias("auto")]
        public Field<bool> Auto; // true if using premium auto refill

        [NetworkObjectAttributeAlias("uAuto")]
        public Field<bool> UsingAuto; // true if using auto refill right now

        [NetworkObjectAttributeAlias("begin")]
        public Field<long> Begin;

        [NetworkObjectAttributeAlias("end")]
        public Field<long> End; // the duration of the crafting session

        [NetworkObjectAttributeAlias("pausedAt")]
        public Field<long> PausedAt;

        [NetworkObjectAttributeAlias("secondsCompletedIn")]
        public FieldTime LocalCompleteAt;

        [NetworkObjectAttributeAlias("fItems")]
        public FieldList<FusionItem> FusionItems;

        /// <summary>
        /// Actually craft is finish and reward is done.
        /// </summary>
        public Field<bool> Done;

        bool _isWaitingForServer = false; // after crafting/fusing event returns to avoid double crafting etc
        /// <summary>
        /// Default CTOR.
        /// </summary>
        public Slot()
            : base()
        {
        }

        /// <summary>
        /// Must be paired with Shutdown. Otherwise the scheduler keeps calling UpdateSlot for this
        /// slot.
        /// </summary>
        public void Init()
        {
            Game.instance.gameScheduler.RegisterUpdate(UpdateSlot, Scheduler.Priority.Ui);
        }

        public void Shutdown()
        {
            Game.instance.gameScheduler.UnregisterUpdate(UpdateSlot);
        }

        /// <summary>
        /// Runs every scheduler tick while registered. It marks the slot done only once: not
        /// already Done, not waiting on a predicted start, past the local completion time, not
        /// paused, and with a type set.
        /// </summary>
        void UpdateSlot()
        {
            if (!Done)
            {
                if (!_isWaitingForServer)
                {
                    if (LocalCompleteAt.Get() <= DateTime.Now)
                    {
                        if (PausedAt == 0 && !String.IsNullOrEmpty(Type.value))
                        {
                            // The item is ready. Mark it as done.
                            callbackContext.BeginUpdate();
                            Done.Set(true);
                            UsingAuto.Set(false);
                            callbackContext.EndUpdate();

                            // Play sound for item completion
                            if (Game.instance.views.IsInReadyLayout<LayoutWorkshop>())
                            {
                                if (Type == ITEM)
                                {
                                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingComplete);
                                }
                                else if (Type == MODULE)
                                {
                                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingComplete);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True while an auto refill is in use right now, or when premium auto refill is enabled.
        /// </summary>
        public bool IsAuto { get { return UsingAuto || Auto; } }

        public bool IsFree
        {
            get
            {
                // A slot is free only when it has no uid, no type and is not locked.
                return (Uid.value == null && Type.value == null && !Locked.value);
            }
        }

        public bool isWaitingForServer { get { return _isWaitingForServer; } }

        /// <summary>
        /// Resets every timing field and clears fusion items before applying the new session, so
        /// nothing from a previous craft carries over.
        /// </summary>
        public void BeginCrafting(string craftType, string craftUid, long begin, long end,
                                  long secondsCompletedIn, bool predicted = false)
        {
            callbackContext.BeginUpdate();
            Uid.value = craftUid;
            Type.value = craftType;
            Begin.value = begin;
            End.value = end;
            PausedAt.value = 0;
            Done.value = false;
            FusionItems.Clear();
            LocalCompleteAt.Set(secondsCompletedIn);

            // A predicted start plays the start sound at once. It leaves the slot waiting for the
            // server, which keeps UpdateSlot from completing it and makes instantGemCost use End
            // as the duration.
            if (predicted)
            {
                if (Type == ITEM)
                {
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingStart);
                }
                else if (Type == FUSION)
                {
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingStart);
                }
                else if (Type == MODULE)
                {
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleStart);
                }
            }

            // Any non-predicted call, such as the server confirming the start, clears the waiting
            // state.
            _isWaitingForServer = predicted;
            callbackContext.EndUpdate();
        }

        /// <summary>
        /// Setting the local completion time to zero and unpausing lets the next UpdateSlot tick
        /// see the slot as due and mark it Done.
        /// </summary>
        public void FinishCrafting()
        {
            callbackContext.BeginUpdate();
            LocalCompleteAt.Set(0d);
            PausedAt.Set(0);
            callbackContext.EndUpdate();
        }

        public void CancelCrafting()
        {
            EndCrafting();
        }

        /// <summary>
        /// Clears the slot back to the state IsFree checks for. Locked is left untouched, so a
        /// locked slot stays not free.
        /// </summary>
        public void EndCrafting()
        {
            callbackContext.BeginUpdate();
            Uid.value = null;
            Begin.value = 0;
            End.value = 0;
            PausedAt.value = 0;
            Done.value = false;
            FusionItems.Clear();
            // Type is written last, after the other fields are reset.
            Type.Set(null);
            callbackContext.EndUpdate();
        }

        public long instantGemCost
        {
            get
            {
                TimeSpan endsIn;
                if (PausedAt > 0)
                {
                    // End and PausedAt are both treated as milliseconds here. For example, End
                    // 90000 and PausedAt 30000 gives 60 seconds remaining.
                    endsIn = TimeSpan.FromMilliseconds(End - PausedAt);
                }
                else if (!_isWaitingForServer)
                {
                    // This can go negative once the local completion time has passed. A negative
                    // span is still passed to the curve after rounding up.
                    endsIn = LocalCompleteAt.Get() - DateTime.Now;
                }
                else
                {
                    endsIn = TimeSpan.FromMilliseconds(End);
                }
                double cost = Utils.applySegmentedCurve(Game.instance.data.craftingCurves,
                                                        (long)Math.Ceiling(endsIn.TotalSeconds));
                // The curve result is rounded up, so any fractional cost becomes a whole gem more,
                // for example 3.1 becomes 4.
                return (long)Math.Ceiling(cost);
            }
        }
    }

    [NetworkObjectMetaData]
    public class TavernPatron : NetworkObject
    {
        public enum TavernPatronType
        {
            Quest,
            Adventure,
            Unknown,
        }

        private AdventureData _adventureData;

        private QuestData _questData;

        private TavernPatronType _type = TavernPatronType.Unknown;

        /// <summary>
        /// Patrons built from quest data report the Quest type. Adventure data is left null.
        /// </summary>
        public TavernPatron(QuestData questData)
            : base()
        {
            _type = TavernPatronType.Quest;
            _questData = questData;
        }

        /// <summary>
        /// Patrons built from adventure data report the Adventure type. Quest data is left null.
        /// </summary>
        public TavernPatron(AdventureData adventureData)
            : base()
        {
            _type = TavernPatronType.Adventure;
            _adventureData = adventureData;
        }

        public TavernPatronType type {  get { return _type; } }

        public AdventureData adventureData { get { return _adventureData; } }

        public QuestData questData { get { return _questData; } }

        public Customer customer { get { return null; } }
    }

    [NetworkObjectMetaData]
    public class TemporaryPower : NetworkObject
    {
        [NetworkObjectAttributeAlias("uid")]
        public Field<string> Uid;

        [NetworkObjectAttributeAlias("begin")]
        public Field<long> Begin;

        [NetworkObjectAttributeAlias("end")]
        public Field<long> End;

        [NetworkObjectAttributeAlias("endsIn")]
        public FieldTime localEndsAt;
    }

    [NetworkObjectMetaData]
    public class TemporaryPowers : NetworkObject
    {
        [NetworkObjectAttributeAlias("expandInv")]
        public TemporaryPower ExpandInventory;
    }

    [NetworkObjectMetaData]
    public class TradeItemData : NetworkObject
    {
        [NetworkObjectAttributeAlias("itemUid")]
        public string ItemUid;

        [NetworkObjectAttributeAlias("quality")]
        public long    Quality;

        /// <summary>
        /// Additional gold if this is a trade with gold on the table
        /// </summary>
        [NetworkObjectAttributeAlias("gold")]
        public long    Gold;

        /// <summary>
        /// Additional gems if this is a trade with gems on the table
        /// </summary>
        [NetworkObjectAttributeAlias("gems")]
        public long   Gems;

        /// <summary>
        /// How many of this item. Default 1.
        /// </summary>
        [NetworkObjectAttributeAlias("count")]
        public long    Count;

        private ItemData _itemData;

        public ItemData ItemData
        {
            get
            {
                // The item lookup is cached after the first non-null result. A missing item is
                // looked up again on every access.
                if (_itemData == null)
                {
                    _itemData = Game.instance.data.FindItem(ItemUid);
                }
                return _itemData;
            }
        }
    }

    [NetworkObjectMetaData]
    public class TradeData : NetworkObject
    {
        [NetworkObjectAttributeAlias("type")]
        public string Type; // gold, gems

        [NetworkObjectAttributeAlias("userName")]
        public string Username;

        [NetworkObjectAttributeAlias("userId")]
        public string UserId;

        /// <summary>
        /// Link to specific trade's server Uid
        /// </summary>
        [NetworkObjectAttributeAlias("uid")]
        public string Uid;

        /// <summary>
        /// Amount requested in this trade of Gold.
        /// </summary>
        [NetworkObjectAttributeAlias("gold")]
        public long Gold;

        /// <summary>
        /// Original amount on the offering side (before it may have been scaled up to match the same value as the other side)
        /// </summary>
        [NetworkObjectAttributeAlias("oGold")]
        public long OriginalGold;

        /// <summary>
        /// Amount requested in this trade of Gems.
        /// </summary>
        [NetworkObjectAttributeAlias("gems")]
        public long Gems;

        /// <summary>
        /// Original amount on the offering side (before it may have been scaled up to match the same value as the other side)
        /// </summary>
        [NetworkObjectAttributeAlias("oGems")]
        public long OriginalGems;

        /// <summary>
        /// Quality requested in this trade of item.
        /// </summary>
        [NetworkObjectAttributeAlias("quality")]
        public long Quality;

        /// <summary>
        /// How many the requester and at what quality the partner has to provide.
        /// </summary>
        [NetworkObjectAttributeAlias("quantity")]
        public long Quantity;
    }

    [NetworkObjectMetaData]
    public class Trade : NetworkObject
    {
        [NetworkObjectAttributeAlias("index")]
        public long Index;

        [NetworkObjectAttributeAlias("locked")]
        public Field<bool> Locked;

        [NetworkObjectAttributeAlias("creation")]
        public Field<long> Creation;

        [NetworkObjectAttributeAlias("incoming")]
        public Field<long> Incoming;

        [NetworkObjectAttributeAlias("cooldown")]
        public Field<long> Cooldown;

        [NetworkObjectAttributeAlias("hasSold")]
        public Field<bool> hasSoldAny;

        [NetworkObjectAttributeAlias("data")]
        public TradeData Data;

        [NetworkObjectAttributeAlias("cooldownCompletedIn")]
        public FieldTime CooldownLocalCompleteAt;

        public const String REQUEST = "request";
        public const String OFFER = "offer";

        public bool willBeInCooldown
        {
            // Returns false when anything from the current offer has sold, or when the trade is a
            // request. Otherwise the trade enters cooldown only while now is still before Creation
            // plus the cancel delay. Creation is in milliseconds and the constant is in seconds,
            // so a delay of 60 adds 60000.
            get
            {
                // see if the last offer/request was sold at some point. If so we know it will not get into cooldown.
                if (hasSoldAny || (Data != null && Data.Type == REQUEST))
                {
                    // The request check reads Data only after the null test, so a trade with no
                    // Data falls through to the time check.
                    return false;
                }
                // Add the delay time
                DateTime willBeInCooldownAt = Utils.FromUnixTime(Creation + (Game.instance.data.constants.tradeCancelDelayCooldown * 1000)).ToLocalTime();
                // Check if it is in the future
                return (willBeInCooldownAt >= DateTime.Now);
            }
        }
    }

    [NetworkObjectMetaData]
    public class Tutorials : Flags
    {
        public void SetAllFlags()
        {
            foreach (TutorialData tuto in Game.instance.data.tutorials.Values)
            {
                SetFlag(tuto.index);
                Game.instance.ServerSend("command", "SetTutorial", "flag", tuto.index, "value", true);
            }
        }

        public bool HasBeenSkipped()
        {
            return Game.instance.data.tutorials.Values.All(tuto => HasFlag(tuto.index));
        }
    }
}
