/*
 * Holds the signed-in player's synchronized state (currency, level, inventory, slots, staff,
 * quests, trades and more) as network-object fields keyed by alias names, and adds client-side
 * derived data and feature checks on top of it. Init must run once after the fields are populated.
 * It subscribes change handlers on the inventory, modules and predicted count, builds the
 * inventory proxy index, computes the derived counts, initializes child objects and game managers,
 * and then registers for push notifications. Shutdown removes the field and payment subscriptions
 * and does nothing before Init. The Find* helpers search the synchronized lists, and the Can*
 * methods gate features by level, tutorial flags and public Force* overrides.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    [
        NetworkObjectMetaData()
    ]
    public class User : NetworkObject
    {
        private const string ANDROID_APP_ID = "YOUR_GCM_SENDER_ID";
        /// <summary>
        /// These four strings match the aliases of the Slots, Employees, Quests and Trades lists
        /// declared below, so one value can name both a slot kind and its list.
        /// </summary>
        public static readonly string UNLOCK_SLOT_CRAFT = "slots";
        public static readonly string UNLOCK_SLOT_EMPLOYEE = "employees";
        public static readonly string UNLOCK_SLOT_QUEST = "quests";
        public static readonly string UNLOCK_SLOT_TRADE = "trades";
        
        public City City;

        [NetworkObjectAttributeAlias("id")]
        public string Id;

        [NetworkObjectAttributeAlias("name")]
        public string Name;

        [NetworkObjectAttributeAlias("playername")]
        public Field<string> PlayerName;

        [NetworkObjectAttributeAlias("facebookId")]
        public string FacebookId;

        [NetworkObjectAttributeAlias("deviceId")]
        public string DeviceId;

        [NetworkObjectAttributeAlias("gamecenterId")]
        public string GameCenterId;

        [NetworkObjectAttributeAlias("googleplayId")]
        public string GooglePlayId;

        [NetworkObjectAttributeAlias("secondsSinceCreation")]
        public FieldTime Created;

        public string SecretKey;

        [NetworkObjectAttributeAlias("gold")]
        public Field<long> Gold;

        [NetworkObjectAttributeAlias("gems")]
        public Field<long> Gems;

        [NetworkObjectAttributeAlias("level")]
        public Field<long> Level;

        [NetworkObjectAttributeAlias("xp")]
        public Field<long> Xp;
        
        [NetworkObjectAttributeAlias("tutInv")]
        public Field<long> TutorialInvest;

        [NetworkObjectAttributeAlias("sLevel")]
        public Field<long> ShopLevel;

        [NetworkObjectAttributeAlias("bGems")]
        public Field<bool> HasBoughtGems;

        /// <summary>
        /// Free-form server dictionary read by key elsewhere in this class. StorageCapacity needs
        /// "storage_capacity", CurrentDisciplines needs each discipline key and its "_capacity"
        /// key, and availableAdventures needs "adventures". A missing key throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        [NetworkObjectAttributeAlias("modifier")]
        public Field<Dictionary<string, object>> Modifier;

        [NetworkObjectAttributeAlias("inventory")]
        public FieldList<InventoryItem> Inventory;

        [NetworkObjectAttributeAlias("mUpgrade")]
        public Slot ModuleUpgrade;

        [NetworkObjectAttributeAlias("slots")]
        public FieldList<Slot> Slots;

        [NetworkObjectAttributeAlias("customers")]
        public FieldList<Customer> Customers;

        [NetworkObjectAttributeAlias("visitors")]
        public FieldList<Visitor> Visitors;

        [NetworkObjectAttributeAlias("resources")]
        public FieldList<Resource> Resources;

        [NetworkObjectAttributeAlias("modules")]
        public FieldList<Module> Modules;

        [NetworkObjectAttributeAlias("workers")]
        public FieldList<Worker> Workers;

        [NetworkObjectAttributeAlias("employees")]
        public FieldList<Employee> Employees;

        [NetworkObjectAttributeAlias("quests")]
        public FieldList<Quest> Quests;

        [NetworkObjectAttributeAlias("trades")]
        public FieldList<Trade> Trades;

        [NetworkObjectAttributeAlias("advStatuses")]
        public FieldList<AdventureStatus> AdventureStatuses;

        [NetworkObjectAttributeAlias("achievements")]
        public FieldList<Achievement> Achievements;

        [NetworkObjectAttributeAlias("promotions")]
        public FieldList<Promotion> Promotions;

        [NetworkObjectAttributeAlias("tavernPatrons")]
        public FieldList<TavernPatron> tavernPatrons;

        [NetworkObjectAttributeAlias("roulette")]
        public Roulette Roulette;

        [NetworkObjectAttributeAlias("flags")]
        public Flags Flags;

        [NetworkObjectAttributeAlias("tutorials")]
        public Tutorials Tutorials;

        [NetworkObjectAttributeAlias("settings")]
        public Settings Settings;

        [NetworkObjectAttributeAlias("shopkeeper")]
        public Shopkeeper Shopkeeper;

        [NetworkObjectAttributeAlias("achStats")]
        public AchievementStats AchievementStats;

        [NetworkObjectAttributeAlias("tempPwrs")]
        public TemporaryPowers TemporaryPowers;
        
        [NetworkObjectAttributeAlias("daily")]
        public DailyGoal dailyGoal;

        [NetworkObjectAttributeAlias("bpf")]
        public Field<long> bluePrintFragments;
        
        [NetworkObjectAttributeAlias("energy")]
        public Field<long> Energy;

        [NetworkObjectAttributeAlias("vote")]
        public Field<string> vote;

        [NetworkObjectAttributeAlias("invitations")]
        public FieldList<string> invitations;
        
        [NetworkObjectAttributeAlias("dGems")]
        public Field<long> dailyGems;
        
        [NetworkObjectAttributeAlias("dGemsCompletedIn")]
        public FieldTime dailyGemsLocalCompletedAt;
        
        [NetworkObjectAttributeAlias("canJoinCityIn")]
        public FieldTime canJoinCityLocalAt;
        
        [NetworkObjectAttributeAlias("banned")]
        public FieldTime bannedLocalAt;
        
        [NetworkObjectAttributeAlias("cBanned")]
        public FieldTime chatBannedLocalAt;

        /// <summary>
        /// One proxy per (item uid, quality) pair, built by SynchronizeInventoryProxy. The list
        /// keeps insertion order for iteration, and InventoryProxyIndex below gives keyed lookup of
        /// the same objects.
        /// </summary>
        public List<InventoryItemProxy> InventoryProxy = new List<InventoryItemProxy>();
        public Dictionary<KeyValuePair<string, long>, InventoryItemProxy> InventoryProxyIndex = new Dictionary<KeyValuePair<string, long>, InventoryItemProxy>();

        /// <summary>
        /// Added on top of the counted inventory quantity in UpdateInventoryCount, so changing it
        /// changes InventoryCount through OnPredictedCountChange.
        /// </summary>
        public Field<long> PredictedCount;
        /// <summary>
        /// Derived value kept current by UpdateInventoryCount whenever the inventory or
        /// PredictedCount changes.
        /// </summary>
        public Field<long> InventoryCount;

        /// <summary>
        /// Set at the end of Init and cleared by Shutdown. Init asserts it is false, and Shutdown
        /// returns early while it is false, so handlers are never removed before they were added.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Cached result of OnModulesChange, exposed through ModulesCount so readers do not walk
        /// Modules each time.
        /// </summary>
        private int _modulesCount;
        /// <summary>
        /// Local clock reading taken in Init. TimePlayed measures the current session from this
        /// point.
        /// </summary>
        private DateTime _loginLocalTime;
        
        /// <summary>
        /// Order matters. Handlers are attached before the first proxy sync and count so later
        /// changes keep the derived data current. The proxies are built before
        /// UpdateInventoryCount, and the child objects and managers are initialized before
        /// _initialized is set and push registration starts.
        /// </summary>
        public void Init()
        {
            // Running Init twice would attach every handler twice, so each change would be
            // processed twice.
            Debug.Assert(!_initialized);

            Utils.Init();

            // Inventory and Modules are watched both for list changes (onChange) and for changes
            // inside an element (onChildChange). Either one rebuilds the derived data.
            PredictedCount.onChange += OnPredictedCountChange;

            Inventory.onChange += OnInventoryChange;
            Inventory.onChildChange += OnInventoryChange;

            Modules.onChange += OnModulesChange;
            Modules.onChildChange += OnModulesChange;
            // Passing true clears the proxy list before rebuilding it from the current inventory.
            SynchronizeInventoryProxy(true);
            UpdateInventoryCount();
            this.Roulette.Init();
            this.City.Init(this);
            // The handler only fires on later changes, so it is called once here with null
            // arguments to fill _modulesCount from the initial module list. It ignores both
            // arguments.
            OnModulesChange(null, null);

            // Starts the session clock. TotalTimePlayed adds this session's length to the stored
            // play time.
            _loginLocalTime = DateTime.Now;

            ModuleUpgrade.Init();

            foreach (var x in Slots)
            {
                x.Init();
            }

            foreach (var x in Customers)
            {
                x.Init();
            }

            Game.instance.settingsManager.UpdateSettings();    
            Game.instance.persistentData.Init();
            Game.instance.paymentsManager.Initialize();
            // Each consumed purchase reaches OnConsumePackage. Shutdown removes this handler, so a
            // user that was shut down no longer reacts to purchases.
            Game.instance.paymentsManager.onConsume += OnConsumePackage;
            Game.instance.adNetworksManager.Initialize();
            Game.instance.recentUnlockManager.Init();
            Game.instance.ServerSend("command", "SaveSetting", "name", "lang", "value", Game.instance.currentLanguage);
            Game.instance.startUpManager.Init();

            // Set before push registration, so a Shutdown that happens while registration is
            // pending still unhooks the field handlers.
            _initialized = true;
            
            Prime31.GoogleCloudMessagingManager.registrationSucceededEvent += RegisterSucceed;
            Prime31.GoogleCloudMessagingManager.registrationFailedEvent += RegisterFail;
            Prime31.GoogleCloudMessagingManager.notificationReceivedEvent += ReceivePush;
            Prime31.GoogleCloudMessaging.register(ANDROID_APP_ID);
            Prime31.GoogleCloudMessaging.checkForNotifications();
        }

        private void RegisterSucceed(string id)
        {
            Settings.AddToken("android", id);
            Prime31.GoogleCloudMessagingManager.registrationSucceededEvent -= RegisterSucceed;
        }
        
        private void ReceivePush(Dictionary<string, object> message){
            Prime31.GoogleCloudMessagingManager.registrationFailedEvent -= RegisterFail;
        }

        private void RegisterFail(string message){
            UnityEngine.Debug.Log (message);
            Prime31.GoogleCloudMessagingManager.notificationReceivedEvent -= ReceivePush;
        }
        
        /// <summary>
        /// Mirrors Init: it detaches the PredictedCount, Inventory, Modules and payment handlers
        /// and shuts down the module upgrade slot, every slot, every customer, the roulette and the
        /// recent-unlock manager. Afterwards Init can run again.
        /// </summary>
        public void Shutdown()
        {
            // Calling Shutdown before Init, or calling it twice, returns here without touching any
            // subscription.
            if (!_initialized) {
                return;
            }

            PredictedCount.onChange -= OnPredictedCountChange;

            Inventory.onChange -= OnInventoryChange;
            Inventory.onChildChange -= OnInventoryChange;
            
            Modules.onChange -= OnModulesChange;
            Modules.onChildChange -= OnModulesChange;
            ModuleUpgrade.Shutdown();
            foreach (var x in Slots)
            {
                x.Shutdown();
            }

            foreach (var x in Customers)
            {
                x.Shutdown();
            }
            this.Roulette.Shutdown();
            Game.instance.paymentsManager.onConsume -= OnConsumePackage;
            Game.instance.recentUnlockManager.Shutdown();
            _initialized = false;
        }

        public bool hasFakeFreeGems { get; set; }
        public long FakeGemAmount = 25;

        /// <summary>
        /// Counts only modules that are not in limbo and whose data has an appealScore of zero. See
        /// OnModulesChange.
        /// </summary>
        public int ModulesCount 
        {
            get { return _modulesCount; }
        }

        /// <summary>
        /// SingleOrDefault returns null when nothing matches and throws InvalidOperationException
        /// when more than one element matches. This lookup and the other SingleOrDefault lookups
        /// below therefore expect the key to be unique within its list.
        /// </summary>
        public Achievement FindAchievementByUid(string uid)
        {
            return Achievements.SingleOrDefault(x => x.uid == uid);
        }

        public Slot FindSlotByIndex(long index)
        {
            return Slots.SingleOrDefault(x => x.Index == index);
        }

        public Module FindModuleById(string id)
        {
            return Modules.SingleOrDefault(x => x.Id == id);
        }

        public Customer FindCustomerByUid(string uid)
        {
            return Customers.SingleOrDefault(x => x.Uid == uid);
        }

        public Worker FindWorkerByUid(string uid)
        {
            return Workers.SingleOrDefault(x => x.Uid == uid);
        }

        public Employee FindEmployeeByIndex(long index)
        {
            return Employees.SingleOrDefault(x => x.Index == index);
        }

        public Employee FindEmployeeByUid(string uid)
        {
            return Employees.SingleOrDefault(x => x.Uid == uid);
        }

        public Quest FindQuestByIndex(long index)
        {
            return Quests.SingleOrDefault(x => x.Index == index);
        }

        public Trade findTradeByIndex(long index)
        {
            return Trades.SingleOrDefault(x => x.Index == index);
        }

        public Resource FindResourceByUid(string uid)
        {
            return Resources.SingleOrDefault(x => x.Uid == uid);
        }

        public Visitor FindVisitorByIndex(long index)
        {
            return Visitors.SingleOrDefault(x => x.Index == index);
        }

        public InventoryItem FindInventoryItemByUid(string itemUid)
        {
            return Inventory.SingleOrDefault(x => x.Uid == itemUid);
        }

        /// <summary>
        /// Exact lookup in InventoryProxyIndex by uid and one quality. With the default quality 0,
        /// it finds only the quality-0 proxy.
        /// </summary>
        public InventoryItemProxy FindInventoryItemProxyByUid(string itemUid, long quality = 0)
        {
            var key = new KeyValuePair<string, long>(itemUid, quality);
            if (InventoryProxyIndex.ContainsKey(key))
            {
                return InventoryProxyIndex[key];
            }

            return null;
        }

        /// <summary>
        /// Walks quality upward from minQuality through InventoryItem.QUALITY5 and returns the
        /// first proxy with at least minQuantity. The result is the lowest quality that satisfies
        /// the request. For example, with minQuality 2, quality 2 at 0 units and quality 3 at 4
        /// units, the quality-3 proxy is returned. It returns null when no quality qualifies or
        /// when minQuality is above QUALITY5.
        /// </summary>
        public InventoryItemProxy FindInventoryItemProxy(string itemUid, long minQuality, long minQuantity = 1)
        {
            for (var q = minQuality; q <= InventoryItem.QUALITY5; q++)
            {
                var key = new KeyValuePair<string, long>(itemUid, q);
                if (InventoryProxyIndex.ContainsKey(key) && InventoryProxyIndex[key].Quantity >= minQuantity)
                {
                    return InventoryProxyIndex[key];
                }
            }

            return null;
        }

        /// <summary>
        /// FirstOrDefault picks the earliest locked employee in list order, so the server's list
        /// order decides which employee unlocks next.
        /// </summary>
        public Employee FindNextEmployeeToUnlock()
        {
            return Employees.FirstOrDefault(x => x.Locked);
        }

        /// <summary>
        /// With skipAuto true, auto slots are excluded. Otherwise the first free slot of either
        /// kind is returned. Both cases return null when every slot is busy.
        /// </summary>
        public Slot FindFreeSlot(bool skipAuto=false)
        {
            if (skipAuto) {
                return Slots.FirstOrDefault(x => x.IsFree && !x.Auto);
            }

            return Slots.FirstOrDefault(x => x.IsFree);
        }

        public Slot FindFreeAutoSlot()
        {
            return Slots.FirstOrDefault(x => x.IsFree && x.Auto.value);
        }

        /// <summary>
        /// Counts the slots whose Auto flag is set and returns the price of the next one. With 0
        /// owned, it returns precraftSlot1Price; with 2 owned, precraftSlot3Price.
        /// </summary>
        public int GetNextAutoSlotPrice() {
            var count = 0;
            foreach (var myslot in Slots)
            {
                if (myslot.Auto)
                {
                    count++;
                }
            }
            switch (count)
            {
                case 0:
                    return Game.instance.data.constants.precraftSlot1Price;
                case 1:
                    return Game.instance.data.constants.precraftSlot2Price;
                case 2:
                    return Game.instance.data.constants.precraftSlot3Price;
                case 3:
                    return Game.instance.data.constants.precraftSlot4Price;
                case 4:
                    return Game.instance.data.constants.precraftSlot5Price;
                case 5:
                    return Game.instance.data.constants.precraftSlot6Price;
                case 6:
                    return Game.instance.data.constants.precraftSlot7Price;
                case 7:
                    return Game.instance.data.constants.precraftSlot8Price;
                case 8:
                    return Game.instance.data.constants.precraftSlot9Price;
            }
            // Reached when nine or more auto slots exist. -1 is returned as a price, so callers
            // must treat a negative result as "no further slot".
            return -1;
        }

        /// <summary>
        /// A free employee position has no uid and is unlocked. Locked positions are skipped even
        /// when empty.
        /// </summary>
        public Employee FindFreeEmployee()
        {
            return Employees.FirstOrDefault(x => x.Uid.value == null && !x.Locked.value);
        }

        /// <summary>
        /// A quest slot is free only when it has no uid, is unlocked and has a null State. An empty
        /// slot that still has a state is not returned.
        /// </summary>
        public Quest FindFreeQuest()
        {
            return Quests.FirstOrDefault(x => x.Uid.value == null && !x.Locked.value && x.State.value == null);
        }

        /// <summary>
        /// A trade slot is free when nothing was created in it (Creation is 0), it is unlocked and
        /// its cooldown end time has passed on the local clock.
        /// </summary>
        public Trade FindFreeTrade()
        {
            return Trades.FirstOrDefault(x => x.Creation == 0 && !x.Locked.value && x.CooldownLocalCompleteAt <= DateTime.Now);
        }

        public AdventureStatus FindAdventureStatusByUid(string adventureUid)
        {
            return AdventureStatuses.SingleOrDefault(x => x.uid == adventureUid);
        }

        /// <summary>
        /// Prefers the reward data stored on the player's status for this adventure. If the player
        /// has no status for it, the static reward data from AdventureStatus.GetRewardData is used.
        /// </summary>
        public AdventureRewardData FindAdventureRewardData(string adventureUid)
        {
            var adventureStatus = FindAdventureStatusByUid(adventureUid);
            if (adventureStatus != null)
            {
                return adventureStatus.rewardData;
            }

            return AdventureStatus.GetRewardData(adventureUid);
        }

        /// <summary>
        /// Adds a proxy for every (inventory item, quality) pair that has no index entry yet.
        /// Existing proxies are kept, so repeated calls from OnInventoryChange only append proxies
        /// for new items. Items removed from the inventory keep their proxies.
        /// </summary>
        public void SynchronizeInventoryProxy(bool clearProxy)
        {
            if (clearProxy)
            {
                InventoryProxy.Clear();
            }

            if (InventoryProxy != null)
            {
                foreach (var item in Inventory)
                {
                    foreach (var quality in InventoryItem.QUALITIES)
                    {
                        // Checking the index first prevents Dictionary.Add from throwing on a
                        // duplicate key.
                        var proxy = FindInventoryItemProxyByUid(item.Uid, quality);
                        if (proxy == null)
                        {
                            proxy = new InventoryItemProxy(item, quality);
                            // The proxy goes into both the index and the list, so the two
                            // collections hold the same proxy objects.
                            InventoryProxyIndex.Add(new KeyValuePair<string, long>(item.Uid, Convert.ToInt64(quality)), proxy);
                            InventoryProxy.Add(proxy);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new list on every read. It keeps the entries of Game.instance.data.Adventures
        /// whose key is contained in Modifier "adventures". If that entry is missing, the indexer
        /// throws. If it is not a List&lt;object&gt;, the cast gives null and Contains throws.
        /// </summary>
        public List<AdventureData> availableAdventures 
        {
            get { 
                var adventures = Modifier.value["adventures"] as List<object>;
                var o = from x in Game.instance.data.Adventures
                    where adventures.Contains(x.Key)
                    select x.Value;
                return o.ToList();
            }
        }

        /// <summary>
        /// Sums TotalQuantity over inventory items whose type is neither "si" nor "ch", then adds
        /// PredictedCount. For example, items of 3 and 5 units plus a predicted 2 give an
        /// InventoryCount of 10.
        /// </summary>
        void UpdateInventoryCount()
        {
            long count = 0;

            foreach (var item in Inventory.Where(x => x.itemData.type != "si" && x.itemData.type != "ch"))
            {
                count += item.TotalQuantity();
            }

            InventoryCount.value = count + PredictedCount;
        }

        /// <summary>
        /// Keeps InventoryCount in step when only the predicted part changes.
        /// </summary>
        void OnPredictedCountChange(object sender, CallbackArg e)
        {
            UpdateInventoryCount();
        }

        /// <summary>
        /// Both list-level and element-level inventory changes come here. New items get proxies
        /// first, then the count is recomputed.
        /// </summary>
        void OnInventoryChange(object sender, CallbackArg e)
        {
            SynchronizeInventoryProxy(false);
            UpdateInventoryCount();
        }

        /// <summary>
        /// Recounts from scratch on any module change. The sender and argument are ignored, which
        /// lets Init call it with nulls.
        /// </summary>
        void OnModulesChange(object sender, CallbackArg e)
        {
            var count = 0;
            foreach (var data in Modules)
            {
                if (!data.inLimbo && data.Data.appealScore == 0) {
                    count++;
                }
            }

            _modulesCount = count;
        }

        /// <summary>
        /// Unboxes Modifier "storage_capacity" directly to long, so the stored value must be a
        /// boxed long. A boxed int throws InvalidCastException.
        /// </summary>
        public long StorageCapacity {
            get {
                return (long) Game.instance.user.Modifier.value["storage_capacity"];
            }
        }

        /// <summary>
        /// For each discipline in StaticData.DISCIPLINES, the value is true only when both the
        /// discipline value and its "_capacity" value are positive, because the smaller of the two
        /// must exceed 0. Values 3 and 0 give false, and 3 and 2 give true. Both keys must exist
        /// and be boxed longs.
        /// </summary>
        public Dictionary<string, bool> CurrentDisciplines 
        {
            get {
                Dictionary<string, bool> disciplines = new Dictionary<string, bool>();
                foreach (string discipline in StaticData.DISCIPLINES)
                {
                    disciplines.Add(discipline, Math.Min((long)Modifier.value[discipline], (long)Modifier.value[discipline+"_capacity"]) > 0);
                }
                return disciplines;
            }
        }

        /// <summary>
        /// True when at least one inventory item of the given type has CanCraft set.
        /// </summary>
        public bool HasRecipeForItemType(String type) 
        {
            return Inventory.Where(x => x.CanCraft && x.itemData.type == type).Count() > 0;
        }

        /// <summary>
        /// True when any unlocked worker has a discipline value above 0 for the speciality. Unlike
        /// HasEmployeeWithSpeciality, it looks at workers rather than hired employees.
        /// </summary>
        public bool HasUnlockedWorkerWithSpeciality(string speciality) 
        {
            var worker = Workers.FirstOrDefault(x => x.isUnlocked && x.GetDiscipline(speciality) > 0);
            return worker != null;
        }

        /// <summary>
        /// Employees with no Worker assigned are skipped, so only positions holding a worker count.
        /// </summary>
        public bool HasEmployeeWithSpeciality(string speciality)
        {
            var employee = Employees.FirstOrDefault(x => x.Worker != null && x.Worker.GetDiscipline(speciality) > 0);
            return employee != null;
        }

        /// <summary>
        /// Either the refuse_customer tutorial flag is set or the tutorials were skipped as a
        /// whole.
        /// </summary>
        public bool HasDoneRefuseTutorial() 
        {
            var refuseTuto = Game.instance.data.tutorials["refuse_customer"];
            return Tutorials.HasFlag(refuseTuto.index) || Game.instance.user.Tutorials.HasBeenSkipped();
        }

        public bool HasUnlockedCarpenter()
        {
            var hireWorkerTuto = Game.instance.data.tutorials["hire_worker"];
            return Tutorials.HasFlag(hireWorkerTuto.index);
        }
        
        #region User conditions to unlock features
        /// <summary>
        /// Most checks in this region follow one rule: the feature is open when the player's level
        /// is strictly above the tutorial's level, when that tutorial's flag is set, or when a
        /// matching Force* field is true. With a tutorial level of 4, a level-4 player without the
        /// flag is refused and a level-5 player is allowed.
        /// </summary>
        public bool CanCollectResources()
        {
            var tuto = Game.instance.data.tutorials["collect_resource"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanCollectResource;
        }

        public bool CanHireWorker()
        {
            var tuto = Game.instance.data.tutorials["unlock_worker_slot"];            
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanHireWorker;
        }

        public bool CanUpgradeShop()
        {
            var tuto = Game.instance.data.tutorials["shop_expansion"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanUpgradeShop;
        }

        public bool CanBuyModules()
        {
            var tuto = Game.instance.data.tutorials["purchase_bin"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanBuyModules;
        }
        
        public bool CanFireEmployee() {
            return Level >= 5;
        }
        
        public bool CanResetEmployeeSkills() {
            return Level >= 5;
        }

        /// <summary>
        /// Same rule as above, but skipping the tutorials also grants the feature, and no Force*
        /// field applies.
        /// </summary>
        public bool CanTrashItems()
        {
            var tuto = Game.instance.data.tutorials["equip_hero"];
            return Level > tuto.level || Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index);
        }

        public bool CanHireAllWorkers()
        {
            var tuto = Game.instance.data.tutorials["hire_worker"];
            return Level > tuto.level || Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index);
        }

        public bool CanViewItemInfo()
        {
            var tuto = Game.instance.data.tutorials["sell_item"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanDialog()
        {
            return Level >= 3;
        }

        public bool CanRoulette() 
        {
            return Level >= 5;
        }

        public bool CanDisable() 
        {
            return Level >= 5;
        }

        /// <summary>
        /// A non-null ForceCanUpgradeModule overrides the level and tutorial rule in both
        /// directions. Only the module whose GameObject name matches is clickable, and every other
        /// module is refused even for a high-level player.
        /// </summary>
        public bool CanClickModule(GameModule module)
        {
            if (ForceCanUpgradeModule != null)
            {
                return module.gameObject.name == ForceCanUpgradeModule;
            }

            var tuto = Game.instance.data.tutorials["crafting_walkingstick"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanSpeakToVisitor()
        {
            var tuto = Game.instance.data.tutorials["sell_item"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanClickOnVisitor;
        }

        public bool CanRefuseVisitor()
        {
            var tuto = Game.instance.data.tutorials["sell_item"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanCraft() 
        {
            var tuto = Game.instance.data.tutorials["crafting_knife"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanCraft;
        }

        public bool CanSpeedUpCraft()
        {
            var tuto = Game.instance.data.tutorials["sell_item"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanUnlockSlot() 
        {
            var tuto = Game.instance.data.tutorials["collect_shortsword"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanUnlockCraftingSlot;
        }

        public bool CanUnlockQuestSlot() 
        {
            var tuto = Game.instance.data.tutorials["open_chest"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanBuyCustomizations() 
        {
            var tuto = Game.instance.data.tutorials["upgrade_inventory"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        /// <summary>
        /// ForceCannotPayWithGems vetoes gem payment before any level or tutorial check runs.
        /// </summary>
        public bool CanPayWithGems() 
        {
            if (ForceCannotPayWithGems) 
                return false;

            var tuto = Game.instance.data.tutorials["unlock_craftingSlot"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanCancelCraft() 
        {
            return Level > 2;
        }

        public bool CanBuySpecialOffers() 
        {
            return Level >= 2;
        }

        public bool CanViewHeroes()
        {
            var tuto = Game.instance.data.tutorials["equip_hero"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanViewHeroes;
        }

        public bool CanViewWorkers() 
        {
            var tuto = Game.instance.data.tutorials["collect_resource"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanViewUpgradeShop() 
        {
            var tuto = Game.instance.data.tutorials["hire_worker"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanUpgradeShopLevel() 
        {
            var tuto = Game.instance.data.tutorials["purchase_bin"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanScrollWorkers() 
        {
            var tuto = Game.instance.data.tutorials["hire_worker"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanScrollModules() 
        {
            var tuto = Game.instance.data.tutorials["purchase_bin"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanUpgradeShopWithGold() 
        {
            var tuto = Game.instance.data.tutorials["shop_expansion"];
            return Level > tuto.level || Tutorials.HasFlag(tuto.index);
        }

        public bool CanChat()
        {
            return Game.instance.user.Tutorials.HasBeenSkipped() || Level >= 3;
        }

        /// <summary>
        /// The loading requirement (currentLoadLevel of at least 2) applies even when tutorials
        /// were skipped. Skipping only satisfies the first group.
        /// </summary>
        public bool CanGoInCity()
        {
            var tuto = Game.instance.data.tutorials["upgrade_inventory"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Level > tuto.level || Tutorials.HasFlag(tuto.index)) && LoadingManager.instance.currentLoadLevel >= 2;
        }

        /// <summary>
        /// Either amount unlocks the city: TutorialInvest reaching cityUnlockInvestTotal, or a
        /// level of 5 or higher.
        /// </summary>
        public bool UnlockedCity()
        {
            return Game.instance.user.TutorialInvest >= Game.instance.data.Constants.cityUnlockInvestTotal || Game.instance.user.Level >= 5;
        }

        public bool CanViewBuildings()
        {
            var tuto = Game.instance.data.tutorials["invest_city"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Level > tuto.level || Tutorials.HasFlag(tuto.index)) && LoadingManager.instance.currentLoadLevel >= 2;
        }

        /// <summary>
        /// Requires UnlockedCity and also either the go_in_city tutorial flag or level 5 or higher.
        /// Investment alone is not enough.
        /// </summary>
        public bool UnlockedCityFromInn()
        {
            var tuto = Game.instance.data.tutorials["go_in_city"];
            return UnlockedCity() && (Tutorials.HasFlag(tuto.index) || Game.instance.user.Level >= 5);
        }

        /// <summary>
        /// ForceCanGoInTavern can stand in for the level and tutorial conditions, but the loading
        /// requirement still applies, and ForceCanotGoInTavern refuses entry whatever else is true.
        /// </summary>
        public bool CanGoInTavern()
        {
            var tuto = Game.instance.data.tutorials["go_in_inn"];
            return (ForceCanGoInTavern || Level > tuto.level || Tutorials.HasFlag(tuto.index)) && LoadingManager.instance.currentLoadLevel >= 2 && !ForceCanotGoInTavern;
        }

        public bool CanGoInTradeHouse()
        {
            var tuto = Game.instance.data.tutorials["go_in_trade"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Level > tuto.level || ForceCanGoInTrade || Tutorials.HasFlag(tuto.index);
        }

        /// <summary>
        /// This check and the ones after it compare Level with &gt;= against the tutorial level,
        /// not with &gt;. With a tutorial level of 4, a level-4 player is already allowed.
        /// </summary>
        public bool CanOpenInventoryCardChest()
        {
            var tuto = Game.instance.data.tutorials["open_chest"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level;
        }

        public bool CanOpenChest()
        {
            var tuto = Game.instance.data.tutorials["finish_quest"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level;
        }

        public bool HasOpenedChest()
        {
            var tuto = Game.instance.data.tutorials["open_chest"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= 5;
        }

        public bool CanGoOutOfInn()
        {
            var tuto = Game.instance.data.tutorials["equip_hero"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level;
        }

        public bool CanUnequip()
        {
            var tuto = Game.instance.data.tutorials["equip_hero"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level;
        }

        public bool CanPutModuleInLimbo()
        {
            var tuto = Game.instance.data.tutorials["upgrade_bin"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level;
        }

        public bool CanSeeCraftingSI()
        {
            return Level >= 5;
        }

        public bool CanSeeLimitedOffer()
        {
            return Level >= 2;
        }

        public bool HasFakeFreeGems()
        {
            return this.hasFakeFreeGems;
        }

        public bool HasInvestCity()
        {
            var tuto = Game.instance.data.tutorials["invest_city"];
            return Game.instance.user.Tutorials.HasFlag(tuto.index);
        }

        public bool CanUpgradeModule()
        {
            var tuto = Game.instance.data.tutorials["upgrade_bin"];
            return Game.instance.user.Tutorials.HasFlag(tuto.index) || Level >= 5 || ForceCanUpgradeModule != null;
        }

        /// <summary>
        /// Level &gt; 5 means level 6 or higher qualifies by level alone. Several other checks
        /// allow level 5.
        /// </summary>
        public bool CanJoinCity()
        {
            var tuto = Game.instance.data.tutorials["join_city"];
            return Game.instance.user.Tutorials.HasFlag(tuto.index) || Level > 5 || ForceCanJoinCity;
        }

        /// <summary>
        /// Walks the chest definitions in order and returns true at the first one present in the
        /// inventory. An empty chest list gives false.
        /// </summary>
        public bool HasChest()
        {
            for (var i = 0; i < Game.instance.data.Chests.Count; i++ )
            {
                InventoryItem itemUse = FindInventoryItemByUid(Game.instance.data.Chests[i].uid);
                if(itemUse != null)
                {
                    return true;
                }
            }
            return false;
        }

        public bool CanSeeNews
        {
            get
            {
                return Level >= 5;
            }
        }
        #endregion

        public bool IsPushNotificationTutorialDone()
        {
            var tuto = Game.instance.data.tutorials["push_notifications"];
            return Game.instance.user.Tutorials.HasFlag(tuto.index);
        }

        /// <summary>
        /// Adds the stored play time (AchievementStats.timePlayed, in milliseconds) to the current
        /// session. For example, 3,600,000 ms stored plus a 20-minute session gives 1 hour 20
        /// minutes.
        /// </summary>
        public TimeSpan TotalTimePlayed
        {
            get
            {
                TimeSpan timeSpent = TimeSpan.FromMilliseconds((long)AchievementStats.timePlayed);
                return TimePlayed + timeSpent;
            }
        }

        /// <summary>
        /// Local elapsed time since Init stamped _loginLocalTime. A change to the device clock
        /// changes this value.
        /// </summary>
        public TimeSpan TimePlayed
        {
            get
            {
                return DateTime.Now - _loginLocalTime;
            }
        }

        public int RefillEnergyCost
        {
            get
            {
                return Game.instance.data.Constants.energyRefillCost;
            }
        }

        /// <summary>
        /// True when any slot's Uid equals the item's Uid, so the check is by item uid and not by
        /// quality.
        /// </summary>
        public bool isCrafting(InventoryItem ii)
        {
            return Slots.Count( x=> x.Uid == ii.Uid) > 0;
        }

        /// <summary>
        /// Public switches read by the checks above. For example, ForceCanCraft feeds CanCraft,
        /// ForceCannotPayWithGems blocks CanPayWithGems and ForceCanUpgradeModule feeds
        /// CanClickModule and CanUpgradeModule.
        /// </summary>
        public bool triggerRefuseTutorial;
        public bool ForceCanCollectResource;
        public bool ForceCanHireWorker;
        public bool ForceCanUpgradeShop;
        public bool ForceCanBuyModules;
        public bool ForceCanClickOnVisitor;
        public bool ForceCanCraft;
        public bool ForceCanUnlockCraftingSlot;
        public bool ForceCannotPayWithGems;
        public bool ForceCanViewHeroes;
        public string ForcedModuleToBuy;
        public bool ForceCanGoInTavern;
        public bool ForceCanotGoInTavern;
        public bool ForceCanGoInTrade;
        public string ForceCanUpgradeModule;
        public bool ForceCanJoinCity;
        public bool FreeChest;
        public bool CanCloseChestPopupWindow = true;
        public Vector2i ForcedModulePosition  = new Vector2i(33, 17);
        public bool ForceModulePosition;
        public bool ForceModuleFlip = true;
        public bool ForceModuleFreeGems;
        public string ForceBuildingClick;
        public string ForceSelectQuestReward;
        public string ForceSelectHero;
        public string ForceSelectItem;
        public bool FreeSpeedUp;
        public bool ForceCanotCraft;

        /// <summary>
        /// Runs for each package the payments manager reports as consumed. It always marks the user
        /// as a gem buyer, applies the daily-gem extension for "offer0" and sets the
        /// starter-package flag when the id is a known starter package.
        /// </summary>
        public void OnConsumePackage(string id)
        {
            Game.instance.user.HasBoughtGems.Set(true);
            // The id check and the starter-package check below are independent, so one id can
            // trigger both branches.
            if(id == "offer0")
            {
                dailyGems.Set(dailyGems + 3000);
                // If the daily-gem period is still running, 30 days (30*24*3600 = 2,592,000
                // seconds) are added to the remaining time. With 10 days left (864,000 s), the
                // value set is 3,456,000 s. Otherwise a fresh 30-day period starts.
                if (dailyGemsLocalCompletedAt > DateTime.Now)
                {
                    dailyGemsLocalCompletedAt.Set((dailyGemsLocalCompletedAt - DateTime.Now).TotalSeconds + 30*24*3600);
                }
                else
                {
                    dailyGemsLocalCompletedAt.Set(30*24*3600);
                }
            }
            // ContainsKey guards the indexer against KeyNotFoundException for ids that are not
            // starter packages. A null entry or a flag of 0 or less sets no flag.
            if(Game.instance.data.starterPackages.ContainsKey(id))
            {
                StarterPackageData steData = Game.instance.data.starterPackages[id];
                if(steData != null && steData.flag > 0)
                {
                    this.Flags.SetFlag(steData.flag, true);
                }
            }
        }
    }
}
