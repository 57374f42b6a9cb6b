/*
 * Models a hero NPC and a daily-goal record whose fields are bound to network attributes through
 * alias tags. Static hero data, level tables, quests and items are looked up on demand through
 * Game.instance.data. Per-user state comes from the user's Modifier dictionary: the unlocked-hero
 * list, boosts and the per-hero maximum level. Hero powers are gathered into PowersInfo from
 * numbered data fields and from equipped items, then summed into cached Powers objects. Init must
 * run for those caches to be cleared when Level or any equipment slot changes, and Shutdown
 * detaches the same handlers. Proficiency grades A to D set multipliers and colours, and these
 * feed item adequacy, break chance and total hero power.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Bellanor
{
    /// <summary>
    /// Relies on Uid and Level, which are used throughout but are not declared in this class.
    /// </summary>
    [NetworkObjectMetaData]
    public class Customer : BaseNpc
    {
        public const string GENERIC = "generic";
        /// <summary>
        /// Powers compares a power's target against this value, so non-leader Powers keeps only
        /// powers aimed at HERO.
        /// </summary>
        public const string HERO = "hero";
        /// <summary>
        /// These are the grade letters stored in the data's proficiency fields.
        /// GetWeaponProficiency and GetWeaponAdequacy uppercase the stored grade before comparing.
        /// GetProficiencyMultiplier compares the grade exactly as stored, so a lowercase grade
        /// yields 0 there.
        /// </summary>
        public const string
        CUSTOMER_PROFICIENCY_A = "A",
        CUSTOMER_PROFICIENCY_B = "B",
        CUSTOMER_PROFICIENCY_C = "C",
        CUSTOMER_PROFICIENCY_D = "D";

        /// <summary>
        /// The first seven values name the equipment slots. NUM_EQUIPMENT is a count, 7, and has no
        /// slot, so the slot lookups below return an empty string or null for it.
        /// </summary>
        public enum EquipmentType : int
        {
            Weapon = 0,
            BodyArmor,
            HelmetArmor,
            GloveArmor,
            BootArmor,
            Jewelry,
            Usable,
            NUM_EQUIPMENT
        }

        /// <summary>
        /// Lists the grades from A to D.
        /// </summary>
        public static readonly string[] PROFICIENCIES = { CUSTOMER_PROFICIENCY_A, CUSTOMER_PROFICIENCY_B, CUSTOMER_PROFICIENCY_C, CUSTOMER_PROFICIENCY_D };
        /// <summary>
        /// The A to D colours run from green through yellow and orange to red, and are attached to
        /// WeaponInfo results.
        /// </summary>
        public static readonly Color CUSTOMER_PROFICIENCY_A_COLOR = new Color(0f, 1f, 0f);
        public static readonly Color CUSTOMER_PROFICIENCY_B_COLOR = new Color(1f, 1f, 0f);
        public static readonly Color CUSTOMER_PROFICIENCY_C_COLOR = new Color(1f, 0.4f, 0f);
        public static readonly Color CUSTOMER_PROFICIENCY_D_COLOR = new Color(1f, 0f, 0f);


        /// <summary>
        /// Returns the two-letter code that matches the network alias of the slot field.
        /// HasEquipedType and HasBrokenEquipmentByType accept the same codes.
        /// </summary>
        public string GetEquipmentType(EquipmentType type)
        {
            switch (type)
            {
                case Customer.EquipmentType.Weapon: return "wp";
                case Customer.EquipmentType.BodyArmor: return "bd";
                case Customer.EquipmentType.HelmetArmor: return "ht";
                case Customer.EquipmentType.GloveArmor: return "gv";
                case Customer.EquipmentType.BootArmor: return "bt";
                case Customer.EquipmentType.Usable: return "us";
                case Customer.EquipmentType.Jewelry: return "jw";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Maps a slot enum to its live field. Any value outside the seven slots, NUM_EQUIPMENT
        /// included, returns null.
        /// </summary>
        public CustomerEquipment GetEquipment(EquipmentType type)
        {
            switch (type)
            {
                case Customer.EquipmentType.Weapon: return Weapon;
                case Customer.EquipmentType.BodyArmor: return BodyArmor;
                case Customer.EquipmentType.HelmetArmor: return HelmetArmor;
                case Customer.EquipmentType.GloveArmor: return GloveArmor;
                case Customer.EquipmentType.BootArmor: return BootArmor;
                case Customer.EquipmentType.Usable: return Usable;
                case Customer.EquipmentType.Jewelry: return Jewel;
                default: return null;
            }
        }

        [NetworkObjectAttributeAlias("type")]
        public Field<string> Type;
        [NetworkObjectAttributeAlias("affinity")]
        public Field<float> Affinity;
        [NetworkObjectAttributeAlias("served")]
        public Field<long> TimesServed;
        /// <summary>
        /// availableQuestData looks up quest number Story + 1, so this counts the story quests that
        /// come before the next one.
        /// </summary>
        [NetworkObjectAttributeAlias("story")]
        public Field<long> Story;
        /// <summary>
        /// Any negative value makes IsBusy true. Only exactly -1 makes InQuest true.
        /// </summary>
        [NetworkObjectAttributeAlias("questAt")]
        public Field<long> QuestAt;
        [NetworkObjectAttributeAlias("inj")]
        public Field<bool> IsInjured;
        /// <summary>
        /// IsReady compares this to DateTime.Now, and healGemCost prices the seconds that remain
        /// until it.
        /// </summary>
        [NetworkObjectAttributeAlias("secondsToQuest")]
        public FieldTime LocalNextQuestAt;
        /// <summary>
        /// Each slot exposes uid, quality, broken and callbackContext. An empty uid means nothing
        /// is equipped in that slot.
        /// </summary>
        [NetworkObjectAttributeAlias("wp")]
        public CustomerEquipment Weapon;
        [NetworkObjectAttributeAlias("bd")]
        public CustomerEquipment BodyArmor;
        [NetworkObjectAttributeAlias("ht")]
        public CustomerEquipment HelmetArmor;
        [NetworkObjectAttributeAlias("gv")]
        public CustomerEquipment GloveArmor;
        [NetworkObjectAttributeAlias("bt")]
        public CustomerEquipment BootArmor;
        [NetworkObjectAttributeAlias("us")]
        public CustomerEquipment Usable;
        [NetworkObjectAttributeAlias("jw")]
        public CustomerEquipment Jewel;

        public long oldXp;
        /// <summary>
        /// oldNextLevelXp reads this value, but nothing in this class assigns it.
        /// </summary>
        public long oldLevel;

        /// <summary>
        /// Filled on first access through the data property and never cleared afterwards.
        /// </summary>
        private CustomerData _Data;
        /// <summary>
        /// The hero's own Powers, built lazily. Level or equipment changes set it back to null once
        /// Init has run.
        /// </summary>
        private Customer.Powers _powers;
        /// <summary>
        /// The same as _powers, but built with isLeader true, so powers gated to leaders are
        /// included.
        /// </summary>
        private Customer.Powers _leaderPowers;
        /// <summary>
        /// Cleared by equipment changes and by ResetHeroPowers, but not by level changes.
        /// </summary>
        private List<Customer.PowerInfo> _powersInfo;
        /// <summary>
        /// A reverse map from grade to item types. It is built once by GetWeaponsProficiencies and
        /// never rebuilt.
        /// </summary>
        private Dictionary<string, List<string>> weaponsProficiencies;
        /// <summary>
        /// Cached WeaponInfo per item type. Nothing in this class invalidates it.
        /// </summary>
        private Dictionary<string, Customer.WeaponInfo> _weaponProficiencies = new Dictionary<string, Customer.WeaponInfo>();
        private Dictionary<string, Customer.WeaponInfo> _weaponAdequacies = new Dictionary<string, Customer.WeaponInfo>();

        /// <summary>
        /// Must be called before the power caches can react to changes. Calling it twice registers
        /// each handler twice.
        /// </summary>
        public void Init()
        {
            // A level change makes the summed powers stale, because Powers filters entries by
            // levelReq against the current Level.
            Level.onChange += new EventHandler<CallbackArg>(OnCustomerChange);

            // Subscribes to every slot from equipments, so the seven slot fields must be non-null
            // by this point.
            foreach (KeyValuePair<EquipmentType, CustomerEquipment> kvp in equipments)
            {
                kvp.Value.callbackContext.onChanges += new EventHandler<CallbackArgs>(OnEquipmentChanges);
            }
        }

        /// <summary>
        /// Delegates compare equal by target and method, so these fresh delegate instances remove
        /// the handlers that Init added.
        /// </summary>
        public void Shutdown()
        {
            Level.onChange -= new EventHandler<CallbackArg>(OnCustomerChange);
            foreach (KeyValuePair<EquipmentType, CustomerEquipment> kvp in equipments)
            {
                kvp.Value.callbackContext.onChanges -= new EventHandler<CallbackArgs>(OnEquipmentChanges);
            }
        }

        /// <summary>
        /// _powersInfo is kept here because it already lists the powers of every level. Only the
        /// level-filtered sums need rebuilding.
        /// </summary>
        private void OnCustomerChange(object sender, CallbackArg e)
        {
            _powers = null;
            _leaderPowers = null;
        }

        /// <summary>
        /// A new or removed item changes the equipment powers inside _powersInfo, so that list is
        /// cleared along with both sums.
        /// </summary>
        private void OnEquipmentChanges(object sender, CallbackArgs es)
        {
            _powers = null;
            _leaderPowers = null;
            _powersInfo = null;
        }

        /// <summary>
        /// Caches only a non-null result, so when FindCustomer returns null the lookup runs again
        /// on the next access.
        /// </summary>
        public CustomerData data
        {
            get
            {
                if (_Data == null)
                {
                    _Data = Game.instance.data.FindCustomer(Uid);
                }
                return _Data;
            }
        }

        /// <summary>
        /// Not cached. Each read looks up the unlock entry for the current Level.
        /// </summary>
        public HeroUnlockData unlock
        {
            get { return Game.instance.data.FindHeroUnlock(Uid, Level); }
        }

        /// <summary>
        /// Reads a public field by name through reflection on the data object's runtime type. An
        /// unknown name and a field holding null both return null, and callers cannot tell the two
        /// apart.
        /// </summary>
        public object GetDataField(string name)
        {
            FieldInfo field = data.GetType().GetField(name);
            if (field != null)
            {
                return field.GetValue(data);
            }
            return null;
        }

        /// <summary>
        /// Maps an item-type code to the hero's grade string in its data. Unknown codes return
        /// null. A null or empty grade means the hero cannot use that type, as CanUseItemType
        /// shows.
        /// </summary>
        public string GetProficiencyForType(string type)
        {
            switch (type)
            {
                case "ws": return data.ws;
                case "wd": return data.wd;
                case "wa": return data.wa;
                case "wp": return data.wp;
                case "wm": return data.wm;
                case "wt": return data.wt;
                case "wb": return data.wb;
                case "wg": return data.wg;
                case "ah": return data.ah;
                case "am": return data.am;
                case "al": return data.al;
                case "hh": return data.hh;
                case "hl": return data.hl;
                case "gh": return data.gh;
                case "gl": return data.gl;
                case "bh": return data.bh;
                case "bl": return data.bl;
                case "s": return data.s;
                case "uh": return data.uh;
                case "up": return data.up;
                case "us": return data.us;
                case "uw": return data.uw;
                case "xl": return data.xl;
                case "xp": return data.xp;
                case "xr": return data.xr;
                default: return null;
            }
        }

        /// <summary>
        /// A hero is locked when its uid is absent from the user's "heroes" modifier list.
        /// availableQuestData and allQuestsData apply the same test.
        /// </summary>
        public bool isLocked
        {
            get
            {
                List<object> list = Game.instance.user.Modifier.value["heroes"] as List<object>;
                return !list.Contains(Uid.value);
            }
        }

        public bool IsBusy { get { return QuestAt < 0; } }
        /// <summary>
        /// Together with the three properties around it, this splits the hero into exactly one of
        /// four states. Busy always wins. Otherwise the hero is Ready once the timer has passed.
        /// Before that, it is Healing if injured and Resting if not.
        /// </summary>
        public bool IsReady { get { return !IsBusy && LocalNextQuestAt <= DateTime.Now; } }
        public bool IsHealing { get { return !IsReady && IsInjured && !IsBusy; } }
        public bool IsResting { get { return !IsReady && !IsInjured && !IsBusy; } }
        /// <summary>
        /// Reads the "boost.&lt;uid&gt;" modifier, and GetHeroPowerInfo uses the same key for its
        /// boost multiplier.
        /// </summary>
        public bool IsBoosted { get { return Convert.ToDouble(Game.instance.user.Modifier.value["boost." + Uid]) > 0; } }

        /// <summary>
        /// Prices the time left before the next quest.
        /// </summary>
        public long healGemCost
        {
            get
            {
                // The remaining time is counted in whole seconds, rounded up. For example, 90.2
                // seconds left becomes 91 in the curve lookup.
                TimeSpan remaining = LocalNextQuestAt.Get() - DateTime.Now;
                if (remaining.TotalSeconds > 0)
                {
                    double cost = Utils.applySegmentedCurve(Game.instance.data.healCurves, (long)Math.Ceiling(remaining.TotalSeconds));
                    // The curve output is rounded up and floored at 1. A curve value of 0.4 costs
                    // 1 gem, and 2.3 costs 3. Once the timer has passed, the cost is 0.
                    return Math.Max(1, (long)Math.Ceiling(cost));
                }

                return 0;
            }
        }

        /// <summary>
        /// Subtracts the heal-all discount, rounded up in the player's favour. For example, cost 10
        /// with discount 0.25 gives ceil(2.5) = 3 off, so 7. Unlike the repair discount, there is
        /// no floor of 1 here.
        /// </summary>
        public long healDiscountedGemCost
        {
            get
            {
                long cost = healGemCost;
                return cost - Mathf.CeilToInt(cost * Game.instance.data.Constants.questHealAllDiscount);
            }
        }

        public Powers powers
        {
            get
            {
                if (_powers == null)
                {
                    _powers = new Customer.Powers(this, false);
                }
                return _powers;
            }
        }

        public Powers leaderPowers
        {
            get
            {
                if (_leaderPowers == null)
                {
                    _leaderPowers = new Customer.Powers(this, true);
                }
                return _leaderPowers;
            }
        }

        /// <summary>
        /// Lists level-gated powers from the data first, then unlocked equipment powers. The result
        /// is cached until the equipment changes or ResetHeroPowers runs.
        /// </summary>
        public List<PowerInfo> PowersInfo
        {
            get
            {
                if (_powersInfo == null)
                {
                    _powersInfo = new List<PowerInfo>();
                    object powerUid = null;
                    // Reads the pairs l1P/l1, l2P/l2 and so on, stopping at the first missing or
                    // null power uid. The level field is unboxed as int, so it must hold an int.
                    int i = 1;
                    do
                    {
                        powerUid = GetDataField("l" + i + "P");
                        if (powerUid != null)
                        {
                            // Stores the power with the level it needs. Powers later drops entries
                            // whose levelReq is above the hero's Level.
                            _powersInfo.Add(new Customer.PowerInfo(Game.instance.data.FindPower(powerUid as string), (int)GetDataField("l" + i)));
                            i++;
                        }
                    } while (powerUid != null);

                    foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> kvp_ee in equipments)
                    {
                        if (!string.IsNullOrEmpty(kvp_ee.Value.uid))
                        {
                            ItemData itemData = Game.instance.data.FindItem(kvp_ee.Value.uid);
                            if (itemData != null)
                            {
                                // The inventory entry is found through the item definition's uid,
                                // and its EquipPowers map each power uid to the minimum quality
                                // that unlocks it.
                                InventoryItem ii = Game.instance.user.FindInventoryItemByUid(itemData.uid);
                                if (ii != null && ii.EquipPowers != null && ii.EquipPowers.value != null)
                                {
                                    foreach (KeyValuePair<string, object> kvp in ii.EquipPowers.value)
                                    {
                                        // The map value must be a boxed long. With slot quality 3
                                        // and entries {p1: 2, p2: 4}, only p1 is added.
                                        if ((long)kvp.Value <= kvp_ee.Value.quality)
                                        {
                                            PowerData pd = Game.instance.data.FindPower(kvp.Key);
                                            // Equipment powers carry levelReq 0, so they apply at
                                            // any hero level.
                                            _powersInfo.Add(new Customer.PowerInfo(pd, 0));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return _powersInfo;
            }
        }

        /// <summary>
        /// The head and dialog assets are named from the data's hdAsset. The full-body asset is
        /// named from the hero uid.
        /// </summary>
        public string headTextureName { get { return data.hdAsset + "_head"; } }
        public string fullTextureName { get { return Uid + "_full"; } }
        public string dialogAssetName { get { return data.hdAsset + "_dialog"; } }

        public long oldNextLevelXp { get { return (long)Mathf.Floor(Game.instance.data.GetHeroLevel(oldLevel).xp); } }
        /// <summary>
        /// At the maximum level, the threshold of the level below is shown instead. With a maximum
        /// of 50, entry 49 is read. Both values are floored to whole XP.
        /// </summary>
        public override long nextLevelXp { get { var lvl = Level == Game.instance.data.Constants.maximumHeroLevel ? Level - 1 : Level; return (long)Mathf.Floor(Game.instance.data.GetHeroLevel(lvl).xp); } }

        /// <summary>
        /// Reads the per-user "&lt;uid&gt;_max_level" modifier and returns 0 when it is missing.
        /// allQuestsData lists quests up to this number.
        /// </summary>
        public long maxLevel
        {
            get
            {
                if (Game.instance.user.Modifier.value.ContainsKey(Uid + "_max_level"))
                {
                    return Convert.ToInt64(Game.instance.user.Modifier.value[Uid.value + "_max_level"]);
                }
                return 0;
            }
        }

        public bool InQuest { get { return QuestAt == -1; } }

        /// <summary>
        /// The thresholds are tested from highest to lowest, so the first one met sets the base
        /// count from 0 to 5.
        /// </summary>
        public long maximumQuestCompanions
        {
            get
            {
                long maxCompanions = 0;
                if (Level >= Game.instance.data.Constants.companion5Level)
                {
                    maxCompanions = 5;
                }
                else if (Level >= Game.instance.data.Constants.companion4Level)
                {
                    maxCompanions = 4;
                }
                else if (Level >= Game.instance.data.Constants.companion3Level)
                {
                    maxCompanions = 3;
                }
                else if (Level >= Game.instance.data.Constants.companion2Level)
                {
                    maxCompanions = 2;
                }
                else if (Level >= Game.instance.data.Constants.companion1Level)
                {
                    maxCompanions = 1;
                }
                // Leader powers can raise the count, but the total is capped at 5. For example, a
                // base of 3 plus 4 from leader powers gives 5.
                maxCompanions += leaderPowers.companions;
                return Math.Min(5, maxCompanions);
            }
        }

        /// <summary>
        /// Returns the next story quest only when the hero is unlocked and its Level has reached
        /// that quest's level. Otherwise it returns null.
        /// </summary>
        public QuestData availableQuestData
        {
            get
            {
                List<object> list = Game.instance.user.Modifier.value["heroes"] as List<object>;
                if (!list.Contains(Uid.value))
                {
                    return null;
                }

                // The quest id is the hero uid followed by Story + 1 padded to at least two
                // digits. Story 4 gives "05", and Story 99 gives "100".
                QuestData data = Game.instance.data.FindQuest(Uid.value + string.Format("{0:00}", Story + 1));
                if (data != null && data.level <= Level)
                {
                    return data;
                }
                else
                {
                    return null;
                }
            }
        }

        public List<QuestData> allQuestsData
        {
            get
            {
                List<object> list = Game.instance.user.Modifier.value["heroes"] as List<object>;
                if (!list.Contains(Uid.value))
                {
                    return null;
                }

                // An unlocked hero with maxLevel 0 gets an empty list. Only a locked hero gets
                // null.
                List<QuestData> allQuests = new List<QuestData>();
                // This reads the _max_level modifier through maxLevel. Building stops at the first
                // quest number that has no data.
                for (int i = 1; i <= maxLevel; i++)
                {
                    QuestData data = Game.instance.data.FindQuest(Uid.value + string.Format("{0:00}", i));
                    if (data == null)
                        break;

                    allQuests.Add(data);
                }
                return allQuests;
            }
        }

        /// <summary>
        /// Checks whether any equipped slot satisfies a quest requirement: "*" accepts anything,
        /// and a null or empty requirement always fails.
        /// </summary>
        public bool HasRequiredItem(string equipment, long quality)
        {
            if (equipment == "*")
                return true;
            if (!string.IsNullOrEmpty(equipment))
            {
                // A requirement that is an item key must match a slot's uid exactly. Anything else
                // is treated as an item type and compared with each equipped item's type. In both
                // cases the slot quality must be at least the required quality.
                bool isItem = Game.instance.data.Items.ContainsKey(equipment);
                foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> kvp in equipments)
                {
                    if (kvp.Value != null && !string.IsNullOrEmpty(kvp.Value.uid))
                    {
                        if (isItem)
                        {
                            if (kvp.Value.uid == equipment && kvp.Value.quality >= quality)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            ItemData itemData = Game.instance.data.FindItem(kvp.Value.uid);
                            if (itemData.type == equipment && kvp.Value.quality >= quality)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only the power list is dropped. Cached Powers objects keep their sums until Level or
        /// equipment changes.
        /// </summary>
        public void ResetHeroPowers()
        {
            _powersInfo = null;
        }

        /// <summary>
        /// Finds which companion position from 1 to 5 this hero holds in the quest. It then reads
        /// the matching equipmentN and qN fields by reflection. The returned pair is in the form
        /// HasRequiredItem expects.
        /// </summary>
        public KeyValuePair<string, long> GetRequiredItem(QuestData questData)
        {
            long companionIndex = 0;
            if (Uid == questData.companion1)
            {
                companionIndex = 1;
            }
            else if (Uid == questData.companion2)
            {
                companionIndex = 2;
            }
            else if (Uid == questData.companion3)
            {
                companionIndex = 3;
            }
            else if (Uid == questData.companion4)
            {
                companionIndex = 4;
            }
            else if (Uid == questData.companion5)
            {
                // If the hero is not a listed companion, the index stays 0 and the fields
                // "equipment0" and "q0" are looked up. If they do not exist, the result is an
                // empty string and 0.
                companionIndex = 5;
            }

            string equipment = string.Empty;
            long quality = 0;
            FieldInfo eInfo = questData.GetType().GetField("equipment" + companionIndex);
            if (eInfo != null)
            {
                equipment = eInfo.GetValue(questData) as string;
            }
            eInfo = questData.GetType().GetField("q" + companionIndex);
            if (eInfo != null)
            {
                // The quality field is unboxed as int, so it must be declared as int on QuestData.
                quality = (int)eInfo.GetValue(questData);
            }

            return new KeyValuePair<string, long>(equipment, quality);
        }

        public bool CanUseItemType(string itemType)
        {
            return !string.IsNullOrEmpty(GetProficiencyForType(itemType));
        }

        /// <summary>
        /// Builds a grade-to-item-types map once, from every type in InventoryItem.ITEM_TYPES that
        /// the hero has a grade for. The grade key is used as stored, not uppercased. Callers
        /// receive the cached list itself, and an unknown grade yields an empty sequence.
        /// </summary>
        public IEnumerable<string> GetWeaponsProficiencies(string proficiency)
        {
            if (weaponsProficiencies == null)
            {
                weaponsProficiencies = new Dictionary<string, List<string>>();
                foreach (List<string> itemTypes in InventoryItem.ITEM_TYPES.Values)
                {
                    foreach (string itemType in itemTypes)
                    {
                        string ip = GetProficiencyForType(itemType);
                        if (!string.IsNullOrEmpty(ip))
                        {
                            Utils.AddValueToList(weaponsProficiencies, ip, itemType);
                        }
                    }
                }
            }

            if (weaponsProficiencies.ContainsKey(proficiency))
            {
                return weaponsProficiencies[proficiency];
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Returns 0 for a missing or unmatched grade, which gives the largest penalty in
        /// GetItemAdequacy.
        /// </summary>
        public float GetProficiencyMultiplier(string itemType)
        {
            string proficiency = GetProficiencyForType(itemType);
            switch (proficiency)
            {
                case CUSTOMER_PROFICIENCY_A: return Game.instance.data.Constants.weaponProficiencyMultiplierA;
                case CUSTOMER_PROFICIENCY_B: return Game.instance.data.Constants.weaponProficiencyMultiplierB;
                case CUSTOMER_PROFICIENCY_C: return Game.instance.data.Constants.weaponProficiencyMultiplierC;
                case CUSTOMER_PROFICIENCY_D: return Game.instance.data.Constants.weaponProficiencyMultiplierD;
            }
            return 0;
        }

        /// <summary>
        /// Builds a rank, multiplier and colour for an item type and caches it per type. An unknown
        /// or missing grade gives value 0 and white, and its rank is the raw uppercased string or
        /// null.
        /// </summary>
        public WeaponInfo GetWeaponProficiency(string itemType)
        {
            if (!this._weaponProficiencies.ContainsKey(itemType))
            {
                string ip = GetProficiencyForType(itemType);
                if (!string.IsNullOrEmpty(ip))
                {
                    ip = ip.ToUpper();
                }
                double value = 0;
                Color color = Color.white;
                if (ip == Customer.CUSTOMER_PROFICIENCY_A)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_A_COLOR;
                    value = Game.instance.data.Constants.weaponProficiencyMultiplierA;
                }
                else if (ip == Customer.CUSTOMER_PROFICIENCY_B)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_B_COLOR;
                    value = Game.instance.data.Constants.weaponProficiencyMultiplierB;
                }
                else if (ip == Customer.CUSTOMER_PROFICIENCY_C)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_C_COLOR;
                    value = Game.instance.data.Constants.weaponProficiencyMultiplierC;
                }
                else if (ip == Customer.CUSTOMER_PROFICIENCY_D)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_D_COLOR;
                    value = Game.instance.data.Constants.weaponProficiencyMultiplierD;
                }
                this._weaponProficiencies.Add(itemType, new Customer.WeaponInfo(ip, value, color));
            }
            return this._weaponProficiencies[itemType];
        }

        /// <summary>
        /// Returns the first item type, in ITEM_TYPES order, whose cached value equals the A
        /// multiplier. Any other grade with the same multiplier also matches. Returns null if there
        /// is none.
        /// </summary>
        public string GetBestProficiency()
        {
            foreach (KeyValuePair<Customer.EquipmentType, List<string>> kvp in InventoryItem.ITEM_TYPES)
            {
                foreach (string itemType in kvp.Value)
                {
                    WeaponInfo aInfo = GetWeaponProficiency(itemType);
                    // The cached value came from the same float constant, so exact equality holds
                    // for A grades.
                    if (aInfo.value == Game.instance.data.Constants.weaponProficiencyMultiplierA)
                    {
                        return itemType;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A linear score: 1 minus a penalty per level of difference, minus a penalty for missing
        /// proficiency, clamped at 0. For example, hero 10 with item 7, delta value 0.05,
        /// multiplier 0.8 and proficiency value 0.5 gives 1 − 0.15 − 0.1 = 0.75.
        /// </summary>
        public float GetItemAdequacy(long itemLevel, string itemType)
        {
            float delta = Mathf.Abs(Level.value - itemLevel);
            float mult = GetProficiencyMultiplier(itemType);
            float adq = 1.0f;
            adq -= Game.instance.data.Constants.itemAdequacyLevelDeltaValue * delta;
            adq -= (1.0f - mult) * Game.instance.data.Constants.itemAdequacyProficiencyValue;
            return Math.Max(0.0f, adq);
        }

        /// <summary>
        /// Compares b to a, so higher adequacy sorts first.
        /// </summary>
        public int CompareAdequacies(object itemA, object itemB)
        {
            InventoryItem iia = itemA as InventoryItem;
            InventoryItem iib = itemB as InventoryItem;
            float ada = GetItemAdequacy(iia.itemData.level, iia.itemData.type);
            float adb = GetItemAdequacy(iib.itemData.level, iib.itemData.type);
            return adb.CompareTo(ada);
        }

        /// <summary>
        /// Passes the array to Utils.Quicksort with CompareAdequacies, which ranks the most
        /// adequate items first.
        /// </summary>
        public void SortItemsByAdequacy(InventoryItem[] items)
        {
            Utils.Quicksort(items, CompareAdequacies);
        }

        /// <summary>
        /// This score is separate from GetItemAdequacy and decays exponentially with the level gap.
        /// When the gap is 0, Pow returns 1 even for a grade with multiplier 0.
        /// </summary>
        public WeaponInfo GetWeaponAdequacy(InventoryItem ii)
        {
            string itemType = ii.itemData.type;
            // The cache is keyed by item type and the absolute level gap, and is never cleared in
            // this class.
            string cacheKey = itemType + "_" + Math.Abs(ii.itemData.level - (long)Level);
            if (!this._weaponAdequacies.ContainsKey(cacheKey))
            {
                string ip = GetProficiencyForType(itemType);
                if (!string.IsNullOrEmpty(ip))
                {
                    ip = ip.ToUpper();
                }
                // Adequacy here is the proficiency multiplier raised to the absolute level gap,
                // e.g. multiplier 0.9 with item level 7 and hero level 5 gives 0.9^2 = 0.81. The
                // result is cached per item type and level gap.
                double value = Mathf.Pow((float)GetWeaponProficiency(itemType).value, Mathf.Abs((float)(ii.itemData.level - (long)Level)));
                // The colour depends only on the grade, not on the computed value.
                Color color = Color.white;
                if (ip == Customer.CUSTOMER_PROFICIENCY_A)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_A_COLOR;
                }
                else if (ip == Customer.CUSTOMER_PROFICIENCY_B)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_B_COLOR;
                }
                else if (ip == Customer.CUSTOMER_PROFICIENCY_C)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_C_COLOR;
                }
                else if (ip == Customer.CUSTOMER_PROFICIENCY_D)
                {
                    color = Customer.CUSTOMER_PROFICIENCY_D_COLOR;
                }
                this._weaponAdequacies.Add(cacheKey, new Customer.WeaponInfo(ip, value, color));
            }
            return this._weaponAdequacies[cacheKey];
        }

        /// <summary>
        /// The base chance is 1 − adequacy^power, raised to at least minimumBreakChance, then
        /// scaled by quality. For example, adequacy 0.8 with power 2 gives 0.36, and a quality
        /// multiplier of 0.5 gives 0.18.
        /// </summary>
        public float GetItemBreakChance(float adequacy, int quality)
        {
            float result = Mathf.Max(Game.instance.data.Constants.minimumBreakChance, 1 - Mathf.Pow(adequacy, Game.instance.data.Constants.itemAdequacyToBreakChancePower));

            float qualityMult;
            switch (quality)
            {
                // Any quality outside 1 to 5 shares the unscaled case with 0.
                default:
                case 0:
                    qualityMult = 1f;
                    break;
                case 1:
                    qualityMult = Game.instance.data.Constants.breakChanceQuality1Mult;
                    break;
                case 2:
                    qualityMult = Game.instance.data.Constants.breakChanceQuality2Mult;
                    break;
                case 3:
                    qualityMult = Game.instance.data.Constants.breakChanceQuality3Mult;
                    break;
                case 4:
                    qualityMult = Game.instance.data.Constants.breakChanceQuality4Mult;
                    break;
                case 5:
                    qualityMult = Game.instance.data.Constants.breakChanceQuality5Mult;
                    break;
            }


            return result * qualityMult;
        }

        public bool HasBrokenItems
        {
            get
            {
                foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> kvp in equipments)
                {
                    if (kvp.Value != null && kvp.Value.broken)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Discounts each broken item's repair cost separately, with each floored at 1, then sums
        /// them. For example, cost 5 with discount 0.9 gives 5 − ceil(4.5) = 0, which rises to 1.
        /// </summary>
        public long BrokenItemsDiscountedRepairCost
        {
            get
            {
                float discount = Game.instance.data.Constants.questRepairAllDiscount;
                long costSum = 0;
                foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> kvp in equipments)
                {
                    if (kvp.Value != null && kvp.Value.broken)
                    {
                        long cost = InventoryItem.CalculateRepairCost(kvp.Value.uid, Convert.ToInt32(kvp.Value.quality));
                        costSum += Math.Max(1, cost - Mathf.CeilToInt(cost * discount));
                    }
                }
                return costSum;
            }
        }

        /// <summary>
        /// Counts empty slots and equipped items below the adequacy threshold. The result is true
        /// at four or more of the seven slots.
        /// </summary>
        public bool HasInadequateItems
        {
            get
            {
                int inadequateItems = 0;
                foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> kvp in equipments)
                {
                    if (kvp.Value != null && string.IsNullOrEmpty(kvp.Value.uid))
                    {
                        inadequateItems++;
                    }
                    else
                    {
                        ItemData itemData = Game.instance.data.FindItem(kvp.Value.uid);
                        // An item id with no data counts as neither adequate nor inadequate.
                        if (itemData != null)
                        {
                            float adequacy = GetItemAdequacy(itemData.level, itemData.type);
                            if (adequacy < Game.instance.data.Constants.equipmentAdequacyThreshold)
                            {
                                inadequateItems++;
                            }
                        }
                    }
                }

                return inadequateItems > 3;
            }
        }

        /// <summary>
        /// Keyed by the same two-letter slot codes as GetEquipmentType. Unknown codes return false.
        /// </summary>
        public bool HasBrokenEquipmentByType(string type)
        {
            switch (type)
            {
                case "wp": return Weapon.broken;
                case "bd": return BodyArmor.broken;
                case "ht": return HelmetArmor.broken;
                case "gv": return GloveArmor.broken;
                case "bt": return BootArmor.broken;
                case "us": return Usable.broken;
                case "jw": return Jewel.broken;
                default: return false;
            }
        }

        public bool HasEquipedType(string type)
        {
            switch (type)
            {
                case "wp": return !string.IsNullOrEmpty(Weapon.uid);
                case "bd": return !string.IsNullOrEmpty(BodyArmor.uid);
                case "ht": return !string.IsNullOrEmpty(HelmetArmor.uid);
                case "gv": return !string.IsNullOrEmpty(GloveArmor.uid);
                case "bt": return !string.IsNullOrEmpty(BootArmor.uid);
                case "us": return !string.IsNullOrEmpty(Usable.uid);
                case "jw": return !string.IsNullOrEmpty(Jewel.uid);
                default: return false;
            }
        }

        /// <summary>
        /// Yields the seven slots in a fixed order, with Usable before Jewelry, unlike the enum
        /// order. Each enumeration reads the slot fields at that moment.
        /// </summary>
        public IEnumerable<KeyValuePair<EquipmentType, CustomerEquipment>> equipments
        {
            get
            {
                yield return new KeyValuePair<EquipmentType, CustomerEquipment>(Customer.EquipmentType.Weapon, Weapon);
                yield return new KeyValuePair<EquipmentType, CustomerEquipment>(Customer.EquipmentType.BodyArmor, BodyArmor);
                yield return new KeyValuePair<EquipmentType, CustomerEquipment>(Customer.EquipmentType.HelmetArmor, HelmetArmor);
                yield return new KeyValuePair<EquipmentType, CustomerEquipment>(Customer.EquipmentType.GloveArmor, GloveArmor);
                yield return new KeyValuePair<EquipmentType, CustomerEquipment>(Customer.EquipmentType.BootArmor, BootArmor);
                yield return new KeyValuePair<EquipmentType, CustomerEquipment>(Customer.EquipmentType.Usable, Usable);
                yield return new KeyValuePair<EquipmentType, CustomerEquipment>(Customer.EquipmentType.Jewelry, Jewel);
            }
        }

        /// <summary>
        /// Totals the hero's power from equipment, the set bonus, hero level, skill weights and
        /// boost. Passing null powers leaves the two skill components at 0.
        /// </summary>
        public HeroPowerInfo GetHeroPowerInfo(Powers powers)
        {
            ConstantsData Constants = Game.instance.data.Constants;

            HeroPowerInfo pwrInfo = new HeroPowerInfo();
            // Starts true and is cleared by any slot that is empty, broken or below the adequacy
            // threshold, so the bonus needs all seven slots.
            bool hasGreatSetBonus = true;

            foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> kvp_ee in equipments)
            {
                if (kvp_ee.Value != null && !string.IsNullOrEmpty(kvp_ee.Value.uid) && !kvp_ee.Value.broken)
                {
                    var item = Game.instance.data.FindItem(kvp_ee.Value.uid);
                    var itemQuality = kvp_ee.Value.quality;

                    // Each intact item adds its power times the multiplier for its quality,
                    // rounded per item. A quality outside 0 to 5 adds nothing.
                    switch (itemQuality)
                    {
                        case 0:
                            pwrInfo.equipPower += Utils.RealRound(item.power * Constants.quality0EquipMultiplier);
                            break;
                        case 1:
                            pwrInfo.equipPower += Utils.RealRound(item.power * Constants.quality1EquipMultiplier);
                            break;
                        case 2:
                            pwrInfo.equipPower += Utils.RealRound(item.power * Constants.quality2EquipMultiplier);
                            break;
                        case 3:
                            pwrInfo.equipPower += Utils.RealRound(item.power * Constants.quality3EquipMultiplier);
                            break;
                        case 4:
                            pwrInfo.equipPower += Utils.RealRound(item.power * Constants.quality4EquipMultiplier);
                            break;
                        case 5:
                            pwrInfo.equipPower += Utils.RealRound(item.power * Constants.quality5EquipMultiplier);
                            break;
                    }

                    float adequacy = GetItemAdequacy(item.level, item.type);
                    if (adequacy < Game.instance.data.Constants.equipmentAdequacyThreshold)
                    {
                        hasGreatSetBonus = false;
                    }
                }
                else
                {
                    hasGreatSetBonus = false;
                }

            }

            if (hasGreatSetBonus)
            {
                pwrInfo.equipSetPower = pwrInfo.equipPower * Constants.equipmentSetBonus;
            }

            pwrInfo.heroPower = data.power;
            // The level table is read at Level − 1 and scaled by the hero's own multiplier.
            pwrInfo.heroPower += Game.instance.data.GetHeroLevel(Level - 1).power * data.multiplier;

            if (powers != null)
            {
                pwrInfo.heroSkillsPower = pwrInfo.heroPower * powers.hero_weight;
                pwrInfo.equipSkillsPower = pwrInfo.equipPower * powers.equip_weight;
            }

            // pwrInfo.power already sums every earlier component while boostPower is still 0. A
            // total of 1000 with boost 0.2 adds 200.
            double boost = Convert.ToDouble(Game.instance.user.Modifier.value["boost." + Uid]);
            if (boost > 0)
            {
                pwrInfo.boostPower = Utils.RealRound(pwrInfo.power * boost);
            }

            return pwrInfo;
        }

        /// <summary>
        /// Holds the parts of a hero's power separately. The power property rounds their sum to a
        /// whole number.
        /// </summary>
        public class HeroPowerInfo
        {
            public double heroPower;
            public double heroSkillsPower;
            public double equipPower;
            public double equipSetPower;
            public double equipSkillsPower;
            public double boostPower;

            public long power { get { return (long)Utils.RealRound(heroPower + heroSkillsPower + equipPower + equipSetPower + equipSkillsPower + boostPower); } }
        }

        /// <summary>
        /// The result of a proficiency or adequacy lookup. The rank may be null when the hero has
        /// no grade for the type.
        /// </summary>
        public class WeaponInfo
        {
            public string rank;
            public double value;
            public Color color;
            public WeaponInfo(string rank, double value, Color color)
            {
                this.rank = rank;
                this.value = value;
                this.color = color;
            }
        }

        /// <summary>
        /// One power with the hero level it needs. A levelReq of 0 means the power is always
        /// active.
        /// </summary>
        public class PowerInfo
        {
            public PowerData power;
            public long levelReq;
            public PowerInfo(PowerData power, long levelReq)
            {
                this.power = power;
                this.levelReq = levelReq;
            }
        }

        /// <summary>
        /// The power modifiers summed over the hero's active powers. Each field name is matched
        /// against a power's modifierField by reflection. Multipliers start at 1 and counters at 0,
        /// and every contribution is added, so xp_mult 1 + 0.1 + 0.2 gives 1.3.
        /// </summary>
        public class Powers
        {
            public long revive;
            public long repair;
            public long loot_count;
            public long loot_bonus;
            public long companions;
            public double xp_mult = 1;
            public double gold_mult = 1;
            public double cooldown = 1;
            public double injury_cooldown = 1;
            public double equip_weight;
            public double hero_weight;
            /// <summary>
            /// This initializer reads the game constants whenever a Powers is constructed,
            /// including through the parameterless constructor.
            /// </summary>
            public double party_survival = Game.instance.data.Constants.questSurvivalRateBonusPerCompanion;
            public double duration = 1;
            public double break_chance;
            public double xp_death_mult;

            public string heroUid = string.Empty;

            public Powers()
            {
            }

            public Powers(Customer hero, bool isLeader)
            {
                heroUid = hero.Uid;

                // Only powers whose level requirement the hero's current Level meets are summed.
                foreach (Customer.PowerInfo powerInfo in hero.PowersInfo.Where(x => x.levelReq <= hero.Level))
                {
                    // For a non-leader, a power is skipped when it is leader-conditioned or when
                    // it does not target HERO. A leader build includes every level-met power.
                    if (powerInfo.power.condition == "leader" && !isLeader)
                    {
                        continue;
                    }

                    if (powerInfo.power.target != Customer.HERO && !isLeader)
                    {
                        continue;
                    }

                    AddValue(powerInfo.power.modifierField, Convert.ToDouble(powerInfo.power.modifierValue));
                }
            }

            /// <summary>
            /// Adds a value to the public field with the given name, and ignores unknown names. A
            /// non-double field gets the value rounded by Convert.ToInt64, which rounds halves to
            /// even: 2.5 adds 2 and 3.5 adds 4.
            /// </summary>
            public void AddValue(string field, double value)
            {
                FieldInfo fieldInfo = GetField(field);
                if (fieldInfo != null)
                {
                    if (fieldInfo.FieldType == typeof(Double))
                    {
                        double val = Convert.ToDouble(fieldInfo.GetValue(this));
                        fieldInfo.SetValue(this, val + value);
                    }
                    else
                    {
                        long val = Convert.ToInt64(fieldInfo.GetValue(this));
                        fieldInfo.SetValue(this, val + Convert.ToInt64(value));
                    }
                }
            }

            /// <summary>
            /// Type.GetField(string) finds only public fields and matches the name
            /// case-sensitively.
            /// </summary>
            private FieldInfo GetField(string field)
            {
                return GetType().GetField(field);
            }
        }
    }

    /// <summary>
    /// A networked daily-goal record. Its static definition is found through uid.
    /// </summary>
    [NetworkObjectMetaData()]
    public class DailyGoal : NetworkObject
    {
        /// <summary>
        /// Goal type codes that can be stored in the type field.
        /// </summary>
        public const string TYPE_SELL_ITEM = "si";
        public const string TYPE_SELL_TYPE = "st";
        public const string TYPE_CRAFT_ITEM = "ci";
        public const string TYPE_CRAFT_TYPE = "ct";
        public const string TYPE_QUEST_START = "qt";
        public const string TYPE_QUEST_SI = "qs";
        public const string TYPE_CITY_INVEST = "cv";
        public const string TYPE_TRADE_BUY = "tb";
        public const string TYPE_TRADE_FILL = "tf";

        [NetworkObjectAttributeAlias("uid")]
        public string uid;
        [NetworkObjectAttributeAlias("type")]
        public string type;
        [NetworkObjectAttributeAlias("what")]
        public string what;
        [NetworkObjectAttributeAlias("quan")]
        public long quantity;
        [NetworkObjectAttributeAlias("ext")]
        public long extra;
        [NetworkObjectAttributeAlias("curr")]
        public long current;
        [NetworkObjectAttributeAlias("streak")]
        public long streak;
        [NetworkObjectAttributeAlias("start")]
        public long start;
        /// <summary>
        /// A FieldTime filled from the "secondsEndsIn" attribute.
        /// </summary>
        [NetworkObjectAttributeAlias("secondsEndsIn")]
        public FieldTime localFinishAt;

        /// <summary>
        /// An empty or null uid returns null. Otherwise the uid indexes the static dailygoals table
        /// directly, with no cache.
        /// </summary>
        public DailyGoalData data
        {
            get
            {
                if (!string.IsNullOrEmpty(uid))
                {
                    return Game.instance.data.dailygoals[uid];
                }
                return null;
            }
        }
    }
}
