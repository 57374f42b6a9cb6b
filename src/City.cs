/*
 * Holds the client's view of a player city, synced as a network object, and derives game state
 * from it. Init wires member and modifier change events. Each modifier change reloads investments
 * and improvements from the user's modifier, totals the investments, clears the cached improvement
 * uid lists and raises onChange. Each member change clears the cached mayor fields and raises
 * onMayorChange when the recomputed mayor differs. Improvement lookups read the global improvement
 * catalog by uid, family and level, and walk parent or previous-level links. MergeNotifications
 * turns raw server notification entries into CityNotification objects, merging investments and
 * inferring building changes, sorted newest first.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MiniJSON;
using System.Linq;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class City : NetworkObject
    {
        /// <summary>
        /// A single space, which GetName returns unchanged because it is neither null nor empty.
        /// </summary>
        public const string TEMPORARY_EMPTY_NAME = " ";

        [NetworkObjectAttributeAlias("uid")]
        public string id;
        [NetworkObjectAttributeAlias("name")]
        public Field<string> name;
        [NetworkObjectAttributeAlias("members")]
        public FieldList<CityMember> members;
        /// <summary>
        /// Not mapped to a network key; it is created in Init and filled from initNotifications.
        /// </summary>
        public List<CityNotification> notifications;

        [NetworkObjectAttributeAlias("pop")]
        public Field<Int64> pop;
        [NetworkObjectAttributeAlias("cap")]
        public Field<Int64> cap;
        [NetworkObjectAttributeAlias("free")]
        public Field<Int64> free;
        [NetworkObjectAttributeAlias("avg")]
        public Field<Int64> avg;

        [NetworkObjectAttributeAlias("mLvl")]
        public Field<Int64> minLevel;
        [NetworkObjectAttributeAlias("uRes")]
        public Field<Int64> unlockedResources;
        [NetworkObjectAttributeAlias("uWrk")]
        public Field<Int64> unlockedWorkers;
        [NetworkObjectAttributeAlias("uHrs")]
        public Field<Int64> unlockedHeroes;

        [NetworkObjectAttributeAlias("boost")]
        public FieldList<CityBoost> boosts;
        [NetworkObjectAttributeAlias("mPick")]
        public Field<string> mayorPick;
        /// <summary>
        /// MergeNotifications checks this list for the local user's id to add a kick notice.
        /// </summary>
        [NetworkObjectAttributeAlias("kick")]
        public List<object> kickList;

        public CityImprovements improvements;
        public CityInvestments investments;
        /// <summary>
        /// Raw notification entries, each a list whose first item is a JSON string and whose second
        /// item is a time; Init consumes them and then clears the field.
        /// </summary>
        public List<object> initNotifications;

        /// <summary>
        /// Sum of every family amount, recomputed on each modifier change.
        /// </summary>
        public Int64 totalInvestments;
        public Action onMayorChange;

        /// <summary>
        /// Lazy caches for the uid getters: null marks a cache as stale, and OnModifierChange
        /// resets both.
        /// </summary>
        private List<string> _currentImprovementsUid;
        private List<string> _nextImprovementsUid;
        /// <summary>
        /// Lazy mayor caches: null means stale and string.Empty means computed with no result;
        /// OnMembersChange resets all three.
        /// </summary>
        private string _mayorId;
        private string _mayorName;
        private string _mayorPlayerName;
        /// <summary>
        /// Splits an improvement uid into a run of letters and underscores (the family) and the
        /// digits that follow (the level); the pattern is not anchored, so the first such run
        /// anywhere in the uid is used.
        /// </summary>
        readonly Regex _improvementUidRx = Utils.CreateRegex(@"([_a-zA-Z]+)([0-9]+)");

        public event EventHandler onChange;

        public City()
        {
        }

        /// <summary>
        /// members must already be deserialized, since its events are subscribed here. The user
        /// argument is used only for the modifier subscription; the data itself is read from
        /// Game.instance.user.
        /// </summary>
        public void Init(User user)
        {
            if (user != null)
            {
                user.Modifier.onChange += OnModifierChange;
            }

            notifications = new List<CityNotification>();
            investments = new CityInvestments();
            improvements = new CityImprovements();

            members.onChange += OnMembersChange;
            members.onChildChange += OnMembersChange;

            // Runs the modifier handler once by hand, so investments, improvements and
            // totalInvestments hold data before the merge below or any getter reads them.
            OnModifierChange(null, null);

            if (initNotifications != null)
            {
                // In an offline merge, activity notifications are dropped, and a kick notice is
                // added if the local user is in kickList.
                notifications.AddRange(MergeNotifications(initNotifications, true));

                // Iterates Game.instance.user.City.notifications rather than this object's own
                // list, sending each entry to chat.
                foreach (CityNotification notify in Game.instance.user.City.notifications)
                {
                    Game.instance.chat.SendNotification(notify);
                }

                // Cleared so the same raw entries are not merged again.
                initNotifications = null;
            }
        }

        /// <summary>
        /// Compares the cached mayor with a fresh count. If the cache was never filled, the old
        /// value is null while the getter never returns null, so the first member change fires the
        /// event.
        /// </summary>
        void OnMembersChange(object sender, CallbackArg e)
        {
            string oldMayorid = _mayorId;

            _mayorId = null;
            _mayorName = null;
            _mayorPlayerName = null;

            if (oldMayorid != mayorId)
            {
                Utils.Fire(onMayorChange);
            }
        }

        /// <summary>
        /// Both arguments may be null, which is how Init calls it.
        /// </summary>
        void OnModifierChange(object sender, CallbackArg e)
        {
            _nextImprovementsUid = null;
            _currentImprovementsUid = null;

            investments.UpdateFrom(Game.instance.user.Modifier.value);
            improvements.UpdateFrom(Game.instance.user.Modifier.value);

            totalInvestments = 0;

            foreach (Int64 amount in investments.GetEnumerable())
            {
                totalInvestments += amount;
            }

            Utils.Fire(onChange, this);
        }

        public string GetName()
        {
            return GetName(name.value);
        }

        public static string GetName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;
            else
                return name;
        }

        #region uids

        /// <summary>
        /// Keeps the highest level per family among owned uids and formats each with at least two
        /// digits. Example: owned mill01, mill03 and forge2 give mill03 and forge02. Uids with no
        /// letter-then-digit run are skipped. The result stays cached until the next modifier
        /// change.
        /// </summary>
        public List<string> currentImprovementsUid
        {
            get
            {
                if (_currentImprovementsUid == null)
                {
                    _currentImprovementsUid = new List<string>();

                    var familyDict = new Dictionary<string, int>();

                    foreach (string improvementUid in improvements.data)
                    {
                        if (_improvementUidRx.IsMatch(improvementUid))
                        {
                            Match itemMatch = _improvementUidRx.Match(improvementUid);
                            if (familyDict.ContainsKey(itemMatch.Groups[1].Value) == false)
                            {
                                familyDict.Add(itemMatch.Groups[1].Value, int.Parse(itemMatch.Groups[2].Value));
                            }
                            else
                            {
                                if (familyDict[itemMatch.Groups[1].Value] < int.Parse(itemMatch.Groups[2].Value))
                                {
                                    familyDict[itemMatch.Groups[1].Value] = int.Parse(itemMatch.Groups[2].Value);
                                }
                            }
                        }
                    }

                    foreach (var iter in familyDict)
                    {
                        // {1,2:00} pads the level to two digits with a leading zero; levels above
                        // 99 keep all their digits.
                        _currentImprovementsUid.Add(string.Format("{0}{1,2:00}", iter.Key, iter.Value));
                    }
                }

                return _currentImprovementsUid;
            }
        }

        /// <summary>
        /// Lists each catalog improvement that is not owned yet, whose previous level in its family
        /// is owned or does not exist, and whose parent is empty or owned. Example: with only
        /// mill01 owned, mill02 qualifies if it has no parent, but mill03 does not because mill02
        /// is missing.
        /// </summary>
        public List<string> nextImprovementsUid
        {
            get
            {
                if (_nextImprovementsUid == null)
                {
                    _nextImprovementsUid = new List<string>();

                    foreach (var item in Game.instance.data.Improvements)
                    {
                        if (!improvements.ContainsImprovement(item.Value.uid))
                        {
                            ImprovementData prev = GetPreviousImprovementData(item.Value);
                            bool checkPrev = (prev == null || improvements.ContainsImprovement(prev.uid));
                            bool checkParent = (string.IsNullOrEmpty(item.Value.parent) || improvements.ContainsImprovement(item.Value.parent));

                            if (checkPrev && checkParent)
                            {
                                _nextImprovementsUid.Add(item.Value.uid);
                            }
                        }
                    }
                }

                return _nextImprovementsUid;
            }
        }

        /// <summary>
        /// Builds the uid of level minus one from the family and that level padded to two digits:
        /// family mill at level 3 gives mill02, and at level 11 gives mill10. Returns null for
        /// level 1 or below; when the catalog has no such key, it logs the key and returns null.
        /// </summary>
        public ImprovementData GetPreviousImprovementData(ImprovementData data)
        {
            if (data.level > 1)
            {
                Int64 level = data.level - 1;
                if (!Game.instance.data.Improvements.ContainsKey(data.family + (level > 9 ? string.Empty : "0") + level))
                {
                    Logger.Log(LogCategory.All, "{0}", data.family + (level > 9 ? string.Empty : "0") + level);
                    return null;
                }
                else
                {
                    return Game.instance.data.Improvements[data.family + (level > 9 ? string.Empty : "0") + level];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the owned improvement with the highest level in the family, or null when none is
        /// owned; on equal levels the first one found stays. Each owned uid is indexed directly in
        /// the catalog.
        /// </summary>
        public ImprovementData GetImprovementData(string family)
        {
            ImprovementData curIData = null;

            foreach (string improvementUid in improvements.GetEnumerable())
            {
                ImprovementData newIData = Game.instance.data.Improvements[improvementUid];
                if (newIData.family != family)
                    continue;

                if (curIData == null)
                {
                    curIData = newIData;
                }
                else if (newIData.level > curIData.level)
                {
                    curIData = newIData;
                }
            }

            return curIData;
        }

        /**
         * 返回该类型的改进的下一个数据
         */ 
        public ImprovementData GetNextFamilyImprovementData(string family)
        {
            // Reads the cached candidate list, so it returns null when nothing in this family is
            // currently unlockable.
            foreach (var uid in nextImprovementsUid)
            {
                ImprovementData data = Game.instance.data.Improvements[uid];
                if (data.family == family)
                    return data;
            }
            return null;
        }

        /// <summary>
        /// Returns the item itself when it is owned. Otherwise it walks up the parent or
        /// previous-level chain: validData moves only when the chain enters a new family, and the
        /// first owned ancestor ends the walk by returning validData. Example: mill03, mill02 and
        /// mill01 are unowned, mill01's parent forge02 is unowned and forge01 is owned, so forge02
        /// is returned. If mill01 were owned instead, mill03 would be returned. Returns null when
        /// no ancestor is owned.
        /// </summary>
        public ImprovementData GetNextStepToUnlock(ImprovementData iData)
        {
            if (improvements.ContainsImprovement(iData.uid))
            {
                return iData;
            }
            else
            {
                ImprovementData validData = iData;

                for (ImprovementData iter = GetParentImprovementData(iData); iter != null; iter = GetParentImprovementData(iter))
                {
                    if (improvements.ContainsImprovement(iter.uid))
                    {
                        return validData;
                    }
                    else if(validData.family != iter.family)
                    {
                        validData = iter;
                    }
                }
                return null;
            }
        }

        // 获得上个建筑的信息.先检查parent属性，如果为空检查这个family下的上一级信息
        public ImprovementData GetParentImprovementData(ImprovementData iData)
        {
            // The parent link takes precedence; only an item without a parent falls back to its
            // previous level. The parent uid is indexed directly, so it must exist in the catalog.
            if (!string.IsNullOrEmpty(iData.parent))
                return Game.instance.data.Improvements[iData.parent];

            return GetPreviousImprovementData(iData);
        }

        /**
         * 判断这个建筑是否是这类建筑的第一个需要建造的
         */ 
        public bool IsImprovementFirstStep(ImprovementData iData)
        {
            // An item with its own parent is never a first step. Otherwise the chain is walked,
            // and any ancestor in another family makes the result false, for example when a lower
            // level of the same family has a parent elsewhere.
            if (!string.IsNullOrEmpty(iData.parent))
                return false;

            for (ImprovementData iter = GetParentImprovementData(iData); iter != null; iter = GetParentImprovementData(iter))
            {
                if (iter.family != iData.family)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Maps a gold amount through the investment curve and rounds up to whole gems, so a curve
        /// result of 12.2 costs 13.
        /// </summary>
        public static Int64 GemsCostForGoldInvestment(Int64 gold)
        {
            var res =  Utils.applySegmentedCurve(Game.instance.data.investCurve, gold);
            return (Int64) (Math.Ceiling(res));
        }

        /// <summary>
        /// Per-family record for MergeNotifications: score is the latest notification time seen,
        /// and value starts at the current investment and is adjusted by each merged event.
        /// </summary>
        private class InvestmentHistory
        {
            public Int64 score;
            public Int64 value;

            public InvestmentHistory(Int64 score, Int64 value)
            {
                this.score = score;
                this.value = value;
            }
        }
        #region members
        /// <summary>
        /// Counts votes per candidate, ignoring null or empty votes. The top candidate becomes
        /// mayor only with strictly more votes than the runner-up; a tie or no votes gives
        /// string.Empty. Example: votes A, A, B give A, while A, B give an empty id. The query is
        /// deferred, so Count and each ElementAt run the grouping again.
        /// </summary>
        public string mayorId
        {
            get
            {
                if (_mayorId == null)
                {
                    var member = members
                        .GroupBy((CityMember x) => { return x.vote; })
                        .Where((IGrouping<string, CityMember> x) => { return !string.IsNullOrEmpty(x.Key); })
                        .Select((IGrouping<string, CityMember> y) => { return new MayorVoteCount<string, int>(y.Key, y.Count()); })
                        .OrderByDescending((MayorVoteCount<string, int> z) => { return z.count; });

                    int membersCount = member.Count();
                    if (membersCount > 1)
                    {
                        MayorVoteCount<string, int> first = member.ElementAt(0);
                        MayorVoteCount<string, int> second = member.ElementAt(1);

                        _mayorId = first.count > second.count ? first.mayorId : string.Empty;
                    }
                    else if (membersCount == 1)
                    {
                        _mayorId = member.ElementAt(0).mayorId;
                    }
                    else
                    {
                        _mayorId = string.Empty;
                    }
                }
                return _mayorId;
            }
        }

        /// <summary>
        /// Counts members whose vote equals the given id by string equality, so a null argument
        /// counts members with no vote.
        /// </summary>
        public int VoteCount(string memberId)
        {
            return members.Count(x => x.vote == memberId);
        }

        /// <summary>
        /// Name of the member whose id equals mayorId, or string.Empty when no member matches;
        /// cached until the next member change.
        /// </summary>
        public string mayorName
        {
            get
            {
                if (_mayorName == null)
                {
                    _mayorName = string.Empty;

                    string id = mayorId;

                    foreach (CityMember member in members)
                    {
                        if (id == member.id)
                        {
                            _mayorName = member.name;
                            break;
                        }
                    }
                }

                return _mayorName;
            }
        }

        /// <summary>
        /// Same lookup as mayorName, but returns the playername field.
        /// </summary>
        public string mayorPlayerName
        {
            get
            {
                if (_mayorPlayerName == null)
                {
                    _mayorPlayerName = string.Empty;

                    string id = mayorId;

                    foreach (CityMember member in members)
                    {
                        if (id == member.id)
                        {
                            _mayorPlayerName = member.playername;
                            break;
                        }
                    }
                }

                return _mayorPlayerName;
            }
        }

        /// <summary>
        /// Matches the argument against either id or playername. A missing sign-in or sign-out time
        /// counts as DateTime.MinValue, so a member with neither is offline, and a member is online
        /// only when sign-in is strictly later than sign-out. Returns false for an id not in the
        /// city. Convert.ToDateTime parses with the current culture and throws on text it cannot
        /// parse.
        /// </summary>
        public bool isOffline(string id)
        {
            foreach (CityMember member in members)
            {
                if (member.id == id || member.playername == id)
                {
                    var signin = DateTime.MinValue;
                    if (!string.IsNullOrEmpty(member.signin))
                    {
                        signin = Convert.ToDateTime(member.signin);
                    }
                    var signout = DateTime.MinValue;
                    if (!string.IsNullOrEmpty(member.signout))
                    {
                        signout = Convert.ToDateTime(member.signout);
                    }
                    return signin <= signout;
                }
            }
            return false;
        }

        #endregion
        #region notifications

        /// <summary>
        /// Each data entry is a list whose first item is a JSON string with user, type and data
        /// keys and whose second item is the time. Reads the local user's city, so its investments
        /// and improvements must already be loaded. With isOfflineMerge, activity types are dropped
        /// and the kick notice can be added. Types not listed below are skipped.
        /// </summary>
        public static List<CityNotification> MergeNotifications(List<object> data, bool isOfflineMerge)
        {
            var playerCity = Game.instance.user.City;
            var list = new List<CityNotification>();
            var notificationByUser = new Dictionary<string, Dictionary<string, Dictionary<string, CityNotification>>>(); // user_name -> type -> family
            // Per-family history that the final loop uses to compare the reconstructed earlier
            // value with the current one.
            var investments = new Dictionary<string, InvestmentHistory>();

            foreach (List<object> obj in data)
            {
                var notification = Json.Deserialize(obj[0] as string) as Dictionary<string, object>;
                var notificationTime = Convert.ToInt64(obj[1]);
                var user = notification["user"] as string;
                var type = notification["type"] as string;
                if (!notificationByUser.ContainsKey(user))
                {
                    notificationByUser.Add(user, new Dictionary<string, Dictionary<string, CityNotification>>());
                }
                if (!notificationByUser[user].ContainsKey(type))
                {
                    notificationByUser[user].Add(type, new Dictionary<string, CityNotification>());
                }
                // Merge offline investments
                if (type == "investment")
                {
                    // Keeps one notification per user and family: repeated investments add to its
                    // total, and its score becomes the time of the last such entry in input order.
                    var byType = notificationByUser[user][type];

                    var investment = notification["data"] as Dictionary<string, object>;
                    var family = investment["family"] as string;
                    CityNotification not;
                    if (!byType.ContainsKey(family))
                    {
                        not = new CityNotification();
                        byType.Add(family, not);
                        list.Add(not);
                    }
                    else
                    {
                        not = byType[family];
                    }

                    not.type = type;
                    not.name = user;
                    not.score = notificationTime;

                    not.playerInvestment.family = family;
                    var amount = (Int64)investment["amount"];
                    not.playerInvestment.total += amount;

                    if (!investments.ContainsKey(family))
                    {
                        // The first entry for a family seeds value with the current investment,
                        // and each investment is then subtracted. Example: a current total of 500
                        // with merged investments of 100 and 50 gives 350.
                        investments.Add(family, new InvestmentHistory(notificationTime, playerCity.investments.GetInvestment(family)));
                    }
                    if (investments[family].score < notificationTime)
                    {
                        investments[family].score = notificationTime;
                    }
                    investments[family].value -= amount;
                }
                else if (type == "add_member" || type == "city_leave" || type == "city_kick")
                {
                    var not = new CityNotification();
                    list.Add(not);

                    Dictionary<string, object> memberInvestments;

                    // For kicks the amounts sit under an invst key, or are empty when that key is
                    // absent, and the full data is kept on the notification; for joins and leaves
                    // the data itself is the amount map.
                    if (type == "city_kick")
                    {
                        memberInvestments = notification["data"] as Dictionary<string, object>;
                        if (memberInvestments.ContainsKey("invst"))
                        {
                            memberInvestments = memberInvestments["invst"] as Dictionary<string, object>;
                        }
                        else
                        {
                            memberInvestments = new Dictionary<string, object>();
                        }
                        not.data = notification["data"] as Dictionary<string, object>;
                    }
                    else
                    {
                        memberInvestments = notification["data"] as Dictionary<string, object>;
                        not.playerInvestments.investments = memberInvestments;
                    }
                    not.type = type;
                    not.name = user;
                    not.score = notificationTime;

                    foreach(KeyValuePair<string, object> pair in memberInvestments)
                    {
                        var family = pair.Key;
                        if (!investments.ContainsKey(family))
                        {
                            investments.Add(family, new InvestmentHistory(notificationTime, playerCity.investments.GetInvestment(family)));
                        }
                        if (investments[family].score < notificationTime)
                        {
                            investments[family].score = notificationTime;
                        }
                        // A join is subtracted, and a leave or kick is added back.
                        if(type == "add_member")
                            investments[family].value -= (Int64)pair.Value;
                        else
                            investments[family].value += (Int64)pair.Value;
                    }
                }
                else if (type == "city_invite")
                {
                    var not = new CityNotification();
                    list.Add(not);
                    not.type = type;
                    not.name = user;
                    not.score = notificationTime;
                    not.data = notification["data"] as Dictionary<string, object>;
                }
                else if (type == "user_login" ||
                    type == "craft_high_quality" ||
                    type == "user_unlock_recipe" ||
                    type == "user_master_recipe" ||
                    type == "user_levelup" ||
                    type == "chest_notification" ||
                    type == "chest_rare" ||
                    type == "adventure_boss_kill" ||
                    type == "achievement_notification")
                {
                    // Activity types are kept only in a live merge.
                    if (!isOfflineMerge)
                    {
                        var not = new CityNotification();
                        list.Add(not);
                        not.type = type;
                        not.name = user;
                        not.score = notificationTime;
                        not.data = notification["data"] as Dictionary<string, object>;
                    }
                }
            }
            // Compares each family's reconstructed earlier value with its current investment. A
            // changed level after a drop gives building_down, a family that started at zero gives
            // building_new, a lower earlier value gives building_up, and a family no longer owned
            // gives building_removed. Equal values emit nothing.
            foreach (var family in investments)
            {
                // ContainsFamily matches by substring within the owned uids.
                if (playerCity.improvements.ContainsFamily(family.Key))
                {
                    var playerInvestment = Game.instance.user.City.investments.GetInvestment(family.Key);
                    // 如果离线派系投入大于玩家
                    if (investments[family.Key].value > playerInvestment)
                    {
                        // 降低了派系，如果本来的派系和现有的派系等级不一样则通知
                        if (Game.instance.data.FindImprovementLevel(family.Key, investments[family.Key].value) != Game.instance.data.FindImprovementLevel(family.Key, playerInvestment))
                        {
                            var not = new CityNotification();
                            not.name = Game.instance.text.GetText("city", true);
                            not.building.hasLeveledUp = true;
                            not.building.family = family.Key;
                            not.type = "building_down";
                            not.score = investments[family.Key].score;
                            list.Add(not);
                        }
                    }
                    else if (investments[family.Key].value < playerInvestment)
                    {
                        // 如果派系之前不存在
                        if (investments[family.Key].value == 0)
                        {
                            // A family whose first level has amount 0 and no parent gets no
                            // building_new notice.
                            var firstLevel = Game.instance.data.ImprovementFamilies[family.Key][0];
                            if (firstLevel.amount == 0 && string.IsNullOrEmpty(firstLevel.parent))
                            {
                                continue;
                            }
                            var not = new CityNotification();
                            not.name = Game.instance.text.GetText("city", true);
                            not.building.hasLeveledUp = true;
                            not.building.family = family.Key;
                            not.type = "building_new";
                            not.score = investments[family.Key].score;
                            list.Add(not);
                        }
                        else
                        {
                            // 如果只是level up
                            var currentLevel = Game.instance.user.City.GetImprovementData(family.Key);
                            // Example: with an earlier value of 350, a current value of 500 and an
                            // owned top level of amount 400, building_up is sent; with a level
                            // amount of 300, nothing is sent.
                            if (investments[family.Key].value < currentLevel.amount)
                            {
                                var not = new CityNotification();
                                not.name = Game.instance.text.GetText("city", true);
                                not.building.hasLeveledUp = true;
                                not.building.family = family.Key;
                                not.type = "building_up";
                                not.score = investments[family.Key].score;
                                list.Add(not);
                            }
                        }
                    }
                }
                else
                {
                    var not = new CityNotification();
                    not.name = Game.instance.text.GetText("city", true);
                    not.building.hasLeveledUp = false;
                    not.building.family = family.Key;
                    not.type = "building_removed";
                    not.score = investments[family.Key].score;
                    list.Add(not);
                }
            }
            // Timed at the current moment, which puts it ahead of older entries after the sort.
            if (isOfflineMerge && Game.instance.user.City.kickList.Contains(Game.instance.user.Id))
            {
                var not = new CityNotification();
                not.name = string.Empty;
                not.type = "city_user_kicked";
                not.data = new Dictionary<string, object> { { "cityName", Game.instance.user.City.name.value } };
                not.score = Utils.NowUnixTime();
                list.Add(not);
            }
            // Sorts by score in descending order, newest first.
            list.Sort((CityNotification x, CityNotification y) => { return y.score.CompareTo(x.score); });
            return list;
        }
        #endregion
    }
}
