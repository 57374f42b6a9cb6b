/*
 * Server-synced daily roulette state: streak, last result, spins, the next spin time and a seed.
 * Level data, streak bonuses and the rolled item list are built lazily and cached. Init subscribes
 * to Seed and Streak changes, which clear these caches and fire onChange; Shutdown removes the
 * handlers and must be paired with Init. Items are rolled from the level's item list using one
 * PRNG seeded by Seed, with streak bonuses applied, and then shuffled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class Roulette : NetworkObject
    {
        [NetworkObjectAttributeAlias("streak")] public Field<long> Streak;
        [NetworkObjectAttributeAlias("last")] public Field<long> Last;
        [NetworkObjectAttributeAlias("spins")] public Field<long> Spins;
        [NetworkObjectAttributeAlias("rSpins")] public Field<long> RewardedSpins;
        [NetworkObjectAttributeAlias("secondsNextIn")] public FieldTime LocalNextAt;
        [NetworkObjectAttributeAlias("seed")] public Field<long> Seed;

        /// <summary>
        /// These caches are cleared together by OnChange when Seed or Streak changes.
        /// </summary>
        private RouletteLevelData _levelData;
        private List<RouletteItemData> _items;
        private RouletteStreaks _streaks;
        private int _streaksAt;

        public void Init()
        {
            this.Seed.onChange += this.OnChange;
            this.Streak.onChange += this.OnChange;
        }

        public void Shutdown()
        {
            this.Seed.onChange -= this.OnChange;
            this.Streak.onChange -= this.OnChange;
        }

        private void OnChange(object sender, CallbackArg e)
        {
            this._items = null;
            this._streaks = null;
            this._levelData = null;
            // Listeners are notified only after the caches are cleared, so their next reads
            // rebuild from the new values.
            Utils.Fire(this.onChange);
        }

        public Action onChange { get; set; }

        public long TotalSpins
        {
            // Regular and rewarded spins combined.
            get { return (long)this.Spins + (long)this.RewardedSpins; }
        }

        public RouletteLevelData LevelData
        {
            get
            {
                if (this._levelData == null)
                {
                    // Roulette levels are indexed by user level minus 1, so level 1 reads index 0.
                    this._levelData = Game.instance.data.rouletteLevels[Convert.ToInt32(Game.instance.user.Level - 1L)];
                }
                return this._levelData;
            }
        }

        public List<RouletteItemData> Items
        {
            get
            {
                if (this._items == null)
                {
                    this._items = new List<RouletteItemData>();

                    PRNG prng = new PRNG(this.Seed);

                    // All items draw from one generator in level-data order, so each item's rolls
                    // depend on the draws made before it.
                    foreach (RouletteLevelData.Item item in this.LevelData.Items)
                    {
                        this._items.Add(this.PrepareItem(this.LevelData, item, prng));
                    }

                    // The order is shuffled only after every item has been rolled.
                    this._items.Shuffle();
                }
                return this._items;
            }
        }

        public RouletteStreaks streaks
        {
            get
            {
                if (this._streaks == null)
                {
                    this._streaks = new RouletteStreaks();
                    this._streaksAt = 0;
                    // Streak entries are added in list order while their threshold is at or below
                    // the current Streak. The loop stops at the first threshold above it, so later
                    // entries are never checked.
                    foreach (RouletteStreakData streak in Game.instance.data.rouletteStreaks)
                    {
                        if (streak.streak > this.Streak)
                        {
                            break;
                        }
                        this._streaks.AddStreak(streak);
                        // Counts the streak entries that have been applied.
                        this._streaksAt++;
                    }
                }
                return this._streaks;
            }
        }

        public int streaksAt
        {
            get
            {
                return this._streaksAt;
            }
        }

        private RouletteItemData PrepareItem(RouletteLevelData data, RouletteLevelData.Item item, PRNG prng)
        {
            RouletteItemData result = new RouletteItemData();
            result.type = item.type;
            switch (item.type)
            {
                case RouletteLevelData.Item.Type.Gems:
                    // Gems are the level's base gems plus the item's add plus the streak bonus.
                    result.quantity = data.gems + item.add + this.streaks.gemsAdd;
                    break;
                case RouletteLevelData.Item.Type.Gold:
                    // Convert.ToInt64 rounds a double to the nearest integer, with halves going to
                    // even.
                    result.quantity = Convert.ToInt64(data.gold * item.mult * this.streaks.goldMultiplier);
                    break;
                case RouletteLevelData.Item.Type.Item:
                    List<ItemData> roulenteItemsList = new List<ItemData>(Game.instance.data.RouletteItems.Where(i =>
                    {
                        // Items of type "si" and "ch" are excluded here; "si" items are rolled
                        // only by the Si case.
                        if (i.type == "si" || i.type == "ch")
                        {
                            return false;
                        }
                        // A non-negative add gives the level range [item, item + add]; a negative
                        // add gives [item + add, item]. For example, item 10 with add -2 accepts
                        // levels 8 to 10.
                        if (item.add >= 0)
                        {
                            return (i.level >= data.item) && !(i.level > (data.item + item.add));
                        }
                        return (i.level <= data.item) && !(i.level < (data.item + item.add));
                    }));

                    int ri = Convert.ToInt32(prng.nextRange(0, roulenteItemsList.Count - 1));
                    result.uid = roulenteItemsList[ri].uid;
                    result.quantity = prng.nextRange(this.streaks.itemMinQuantity, this.streaks.itemMaxQuantity);
                    result.quality = prng.nextRange(this.streaks.itemMinQuality, this.streaks.itemMaxQuality);
                    break;
                case RouletteLevelData.Item.Type.Key:
                    result.uid = data.key;
                    result.quantity = this.streaks.keyQuantity;
                    break;
                case RouletteLevelData.Item.Type.Si:
                    List<ItemData> siItemsList = new List<ItemData>(Game.instance.data.RouletteItems.Where(i =>
                    {
                        if (i.type != "si")
                        {
                            return false;
                        }
                        if (item.add >= 0)
                        {
                            return (i.level >= data.item) && !(i.level > (data.item + item.add));
                        }
                        return (i.level <= data.item) && !(i.level < (data.item + item.add));
                    }));

                    result.uid = siItemsList[Convert.ToInt32(prng.nextRange(0, siItemsList.Count - 1))].uid;
                    result.quantity = prng.nextRange(this.streaks.siMinQuantity, this.streaks.siMaxQuantity);
                    break;
                case RouletteLevelData.Item.Type.Spin:
                    // Spins are the item's add plus the streak's spin bonus.
                    result.quantity = item.add + this.streaks.spinQuantity;
                    break;
            }
            return result;
        }
    }
}
