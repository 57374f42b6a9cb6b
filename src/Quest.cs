/*
 * Server-synced quest slot holding the party, per-hero status, the type, the state and the timing.
 * Static helpers compute XP and scores for quests and adventures from game data and constants.
 * Loot counts come from party size and survivors, and gem costs come from the remaining time and
 * an adventure's loot price. CompiledPowers totals the unlocked powers of a party into one global
 * set and one set per hero. QuestReward and HeroStatus are the records the server sends for loot
 * and for each hero's outcome and broken gear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Quest Network Object.
    /// </summary>
    [NetworkObjectMetaData]
    public class Quest : NetworkObject
    {
        public const string STORY = "story";
        public const string ADVENTURE = "adventure";
        public const string QUEST_MEDALS_NOTIFICATION = "quest_medals_notification";
        public const string QUEST_STATE_DONE = "done";
        public const string QUEST_STATE_ACK = "ack";
        public const int MAX_COMPANIONS = 4;

        [NetworkObjectAttributeAlias("index")]
        public long Index;

        [NetworkObjectAttributeAlias("locked")]
        public Field<bool> Locked;

        [NetworkObjectAttributeAlias("uid")]
        public Field<string> Uid;

        [NetworkObjectAttributeAlias("type")]
        public Field<string> Type;

        [NetworkObjectAttributeAlias("begin")]
        public Field<long> Begin;

        [NetworkObjectAttributeAlias("end")]
        public Field<long> End;

        [NetworkObjectAttributeAlias("boss")]
        public Field<bool> IsBoss;

        [NetworkObjectAttributeAlias("secondsCompletedIn")]
        public FieldTime LocalCompleteAt;

        [NetworkObjectAttributeAlias("state")]
        public Field<string> State;

        [NetworkObjectAttributeAlias("party")]
        public FieldList<string> Party;

        [NetworkObjectAttributeAlias("status")]
        public FieldList<HeroStatus> Status;

        public void Reset()
        {
            // The clears are grouped between BeginUpdate and EndUpdate on the callback context.
            // Index, Locked and LocalCompleteAt are left unchanged.
            this.callbackContext.BeginUpdate();
            this.Type.value = null;
            this.IsBoss.value = false;
            this.State.value = null;
            this.Party.Clear();
            this.Begin.value = 0L;
            this.End.value = 0L;
            this.Status.Clear();
            this.Uid.value = null;
            this.callbackContext.EndUpdate();
        }

        public static long GetAdventureXp(AdventureData adventureData, bool isBoss)
        {
            // The reward data is used without a null check; its uid selects the item whose level
            // drives the XP.
            AdventureRewardData rewardData = Game.instance.user.FindAdventureRewardData(adventureData.uid);
            AdventureStatus questState = Game.instance.user.FindAdventureStatusByUid(adventureData.uid);
            ItemData itemData = Game.instance.data.FindItem(rewardData.uid);

            // Base XP is max(1, xp of hero level (level - 1) times adventureXpFactor raised to
            // max(1, level / 2)). Level 4 uses an exponent of 2; level 1 uses max(1, 0.5) = 1.
            float xp = Mathf.Max(1.0f, Game.instance.data.GetHeroLevel(itemData.level - 1).xp * Mathf.Pow(Game.instance.data.Constants.adventureXpFactor, Mathf.Max(1.0f, itemData.level / 2.0f)));
            // Scales by 1 + (item level + difficulty) × difficultyXpMultiplierPerLevel. For
            // example, level 4, difficulty 2 and 0.05 give ×1.3.
            xp *= 1.0f + ((itemData.level + adventureData.difficulty) * Game.instance.data.Constants.difficultyXpMultiplierPerLevel);
            // With no adventure status the multiplier is 1.
            xp *= questState != null ? questState.GetDifficultyMultiplier(isBoss) : 1f;

            return Utils.roundToNiceNumber(xp);
        }

        public static long GetQuestXp(QuestData questData)
        {
            // Same base curve as adventures but with questXpFactor, and with no difficulty or
            // status multiplier.
            float xp = Mathf.Max(1.0f, Game.instance.data.GetHeroLevel(questData.level - 1).xp * Mathf.Pow(Game.instance.data.Constants.questXpFactor, Mathf.Max(1.0f, questData.level / 2.0f)));
            return Utils.roundToNiceNumber(xp);
        }

        public static long GetQuestScore(QuestData questData)
        {
            return questData.level + questData.difficulty;
        }

        public static long GetAdventureScore(AdventureData adventureData)
        {
            AdventureRewardData rewardData = Game.instance.user.FindAdventureRewardData(adventureData.uid);
            // The level comes from the adventure's reward item, not from the adventure itself.
            return Game.instance.data.FindItem(rewardData.uid).level + adventureData.difficulty;
        }

        /// <summary>
        /// Returns the equipment uid for the slot the customer fills: equipment0 as hero,
        /// equipmentN as companionN. Returns an empty string if the customer is in neither role,
        /// and null if either argument is null.
        /// </summary>
        public static string GetItemRestriction(Customer customer, QuestData questData)
        {
            if (customer != null && questData != null)
            {
                String itemUid = String.Empty;

                // player is hero
                if (questData.hero == customer.Uid)
                {
                    itemUid = questData.equipment0;
                }
                else
                // check all comapnions
                {
                    for (int idx = 1; idx <= MAX_COMPANIONS; idx++)
                    {
                        // Reflection reads fields named companion1..companion4 and the matching
                        // equipment1..equipment4. Renaming them makes GetField return null, and
                        // the next line then throws.
                        FieldInfo field = questData.GetType().GetField("companion" + idx);
                        String companion = field.GetValue(questData) as String;

                        if (companion == customer.Uid)
                        {
                            field = questData.GetType().GetField("equipment" + idx);
                            itemUid = field.GetValue(questData) as String;
                            break;
                        }
                    }
                }
                return itemUid;

            }
            else
            {
                return null;
            }
            
        }

        public long LootableCount
        {
            get
            {
                // Surviving heroes, capped at the loot total allowed for the party size.
                return Math.Min(this.Status.Count(x => x.alive), this.TotalLootableCount);
            }
        }

        public long TotalLootableCount
        {
            get
            {
                // Party size is taken from the Status list, not from Party.
                int partySize = this.Status.Count;

                // Story quests never yield loot, whatever the party size.
                if (this.Type == STORY)
                {
                    return 0;
                }
                else if (partySize == 6)
                {
                    return Game.instance.data.constants.companions6Loots;
                }
                else if (partySize == 5)
                {
                    return Game.instance.data.constants.companions5Loots;
                }
                else if (partySize == 4)
                {
                    return Game.instance.data.constants.companions4Loots;
                }
                else if (partySize == 3)
                {
                    return Game.instance.data.constants.companions3Loots;
                }
                else if (partySize == 2)
                {
                    return Game.instance.data.constants.companions2Loots;
                }
                else if (partySize == 1)
                {
                    return Game.instance.data.constants.companions1Loots;
                }
                else
                {
                    return 0;
                }
            }
        }

        public long instantGemCost
        {
            get
            {
                // After completion the remaining time is negative; the seconds are rounded up
                // before the curve is applied.
                TimeSpan remaining = this.LocalCompleteAt.Get() - System.DateTime.Now;
                double gems = Utils.applySegmentedCurve(Game.instance.data.questCurves, (long) Math.Ceiling(remaining.TotalSeconds));

                return (long)Math.Ceiling(gems);
            }
        }

        public long lootAllGemCost
        {
            get
	        {
                if (this.Type == Quest.ADVENTURE)
                {
                    AdventureData adventureData = Game.instance.data.FindAdventure(this.Uid);
                    // Living heroes beyond the lootable count, floored at 0, times the adventure's
                    // lootGems. For example, 4 alive, 3 lootable and 10 gems give 10.
                    return Math.Max(0, this.Status.Count(x => x.alive) - this.LootableCount) * adventureData.lootGems;
                }
                
                return 0;
	        }
        }

        public bool hasBrokenItems
        {
            get
            {
                for (int i = 0; i < this.Party.Count; ++i)
                {
                    // Party uids with no matching customer are skipped.
                    Customer c = Game.instance.user.FindCustomerByUid(this.Party[i]);
                    if (c != null && c.HasBrokenItems)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Collects the party's power modifiers. Index j in heroes matches index j in the party
        /// list passed in.
        /// </summary>
        public class CompiledPowers
        {
            public Customer.Powers global;
            public List<Customer.Powers> heroes;
            public CompiledPowers(List<Customer> party)
            {
                global = new Customer.Powers();
                heroes = new List<Customer.Powers>();
                for (int i = 0; i < party.Count; ++i)
                {
                    heroes.Add(new Customer.Powers(party[i], false));
                }

                for (int i = 0; i < party.Count; ++i)
                {
                    Customer cst = party[i];
                    // Only powers whose level requirement the customer has reached are applied.
                    foreach (Customer.PowerInfo pw in cst.PowersInfo.Where(x => x.levelReq <= cst.Level))
                    {
                        // Powers with the "leader" condition count only when held by the first
                        // party member.
                        if (pw.power.condition == "leader" && i > 0)
                            continue;
                        // Powers targeting "hero" are skipped here entirely.
                        if (pw.power.target == "hero") continue;
                        if (pw.power.target == "global")
                        {
                            // A global power is added once to the shared total, not once per
                            // member.
                            global.AddValue(pw.power.modifierField, Convert.ToDouble(pw.power.modifierValue));
                            continue;
                        }
                        // Any other power is applied to each member, filtered only for gender or
                        // class targets. For example, a "female" power reaches only female
                        // members; an unrecognized target string reaches every member.
                        for (int j = 0; j < party.Count; ++j)
                        {
                            CustomerData cstData = party[j].data;
                            if ((pw.power.target == "male" || pw.power.target == "female") &&
                                cstData.gender != pw.power.target) continue;
                            if ((pw.power.target == "fighter" || pw.power.target == "rogue" ||
                                 pw.power.target == "magic") && cstData.classtype != pw.power.target)
                                continue;

                            heroes[j].AddValue(pw.power.modifierField, Convert.ToDouble(pw.power.modifierValue));
                        }
                    }
                }
            }
        }
    }

    [NetworkObjectMetaData]
    public class QuestReward : NetworkObject
    {
        [NetworkObjectAttributeAlias("t")]
        public String type;

        [NetworkObjectAttributeAlias("u")]
        public String rewardUid;

        [NetworkObjectAttributeAlias("q")]
        public long rewardQuality;

        [NetworkObjectAttributeAlias("a")]
        public long amount;
    }

    [NetworkObjectMetaData]
    public class HeroStatus : NetworkObject
    {
        [NetworkObjectAttributeAlias("liv")]
        public bool alive;

        [NetworkObjectAttributeAlias("wp")]
        public bool weapon;

        [NetworkObjectAttributeAlias("bd")]
        public bool body;

        [NetworkObjectAttributeAlias("ht")]
        public bool helmet;

        [NetworkObjectAttributeAlias("gv")]
        public bool glove;

        [NetworkObjectAttributeAlias("bt")]
        public bool boot;

        [NetworkObjectAttributeAlias("us")]
        public bool usable;

        [NetworkObjectAttributeAlias("jw")]
        public bool jewel;

        [NetworkObjectAttributeAlias("l")]
        public FieldList<QuestReward> loot;

        [NetworkObjectAttributeAlias("x")]
        public Int64 xp;

        /// <summary>
        /// True if any of the seven gear flags is set; GetBrokenItemsAmount counts them, from 0 to
        /// 7.
        /// </summary>
        public bool hasBrokenItems
        {
            get
            {
                return this.weapon || this.body || this.helmet || this.glove || this.boot || this.usable || this.jewel;
            }
        }

        public int GetBrokenItemsAmount()
        {
            return
                (this.weapon ? 1 : 0) +
                (this.body ? 1 : 0) +
                (this.helmet ? 1 : 0) +
                (this.glove ? 1 : 0) +
                (this.boot ? 1 : 0) +
                (this.usable ? 1 : 0) +
                (this.jewel ? 1 : 0);
        }
    }

}
