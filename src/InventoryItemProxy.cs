/*
 * Presents one quality tier (0 to 5) of an InventoryItem as if it were an item of its own, so
 * callers can read and write that tier's stock, price and power. Quantity picks one of six
 * counters on the wrapped item by Quality and adds a temporary delta on reads only. Price and
 * DefaultPrice scale a base price by the per-tier multiplier from game constants and floor the
 * result. Disabling, toggling, power and repair cost are passed on to the wrapped item or its
 * static helpers.
 */
using System;

namespace Bellanor
{
    public class InventoryItemProxy
    {
        private InventoryItem _InventoryItem;
        /// <summary>
        /// Picks which counter Quantity uses and which multiplier the prices use; no range check is
        /// made, so values outside 0..5 fall into each member's default branch.
        /// </summary>
        private int _Quality;
        /// <summary>
        /// Added to every Quantity read but never stored. For example, with Q2 = 10 and a delta of
        /// -3, a quality-2 proxy reads 7.
        /// </summary>
        private int _tempQuantityDelta;

        /// <summary>
        /// The delta starts at 0. A null item is not rejected here; it only fails when a member
        /// dereferences it.
        /// </summary>
        public InventoryItemProxy(InventoryItem ii, int quality)
        {
            this._InventoryItem = ii;
            this._Quality = quality;
        }

        // Getters
        public InventoryItem InventoryItem
        {
            get
            {
                return this._InventoryItem;
            }
        }

        public ItemData ItemData
        {
            get
            {
                return this._InventoryItem.itemData;
            }
        }

        public int Quality
        {
            get
            {
                return this._Quality;
            }
        }

        public string Uid
        {
            get
            {
                return this._InventoryItem.Uid;
            }
        }

        public int TempQuantityDelta
        {
            get
            {
                return this._tempQuantityDelta;
            }
            set
            {
                this._tempQuantityDelta = value;
            }
        }

        public long Quantity
        {
            get
            {
                // Each counter is converted to long before the int delta is added, so the sum is
                // computed in 64 bits.
                switch (this.Quality)
                {
                    case 0: return (long) this._InventoryItem.Q + this._tempQuantityDelta;
                    case 1: return (long) this._InventoryItem.Q1 + this._tempQuantityDelta;
                    case 2: return (long) this._InventoryItem.Q2 + this._tempQuantityDelta;
                    case 3: return (long) this._InventoryItem.Q3 + this._tempQuantityDelta;
                    case 4: return (long) this._InventoryItem.Q4 + this._tempQuantityDelta;
                    case 5: return (long) this._InventoryItem.Q5 + this._tempQuantityDelta;
                    // Any quality outside 0..5 reads the base counter Q, the same one the setter's
                    // default branch writes.
                    default: return (long) this._InventoryItem.Q + this._tempQuantityDelta;
                }
            }

            set
            {
                // The value is written as given, without taking the delta off; with a delta of 2,
                // writing 10 and reading back gives 12.
                switch (this.Quality)
                {
                    case 0:
                    default:
                        this._InventoryItem.Q.value = value;
                        break;
                    case 1:
                        this._InventoryItem.Q1.value = value;
                        break;
                    case 2:
                        this._InventoryItem.Q2.value = value;
                        break;
                    case 3:
                        this._InventoryItem.Q3.value = value;
                        break;
                    case 4:
                        this._InventoryItem.Q4.value = value;
                        break;
                    case 5:
                        this._InventoryItem.Q5.value = value;
                        break;
                }
            }
        }

        public long Price
        {
            get
            {
                // Quality 0 or below returns the item's Price unchanged apart from the cast; tiers
                // 1 to 5 are scaled. For example, a price of 100 with a tier-3 multiplier of 1.5
                // gives 150.
                if (this.Quality > 0)
                {
                    double tmp = this.InventoryItem.Price;
                    switch (this.Quality)
                    {
                        case 1:
                            tmp *= Game.instance.data.Constants.quality1Multiplier;
                            break;
                        case 2:
                            tmp *= Game.instance.data.Constants.quality2Multiplier;
                            break;
                        case 3:
                            tmp *= Game.instance.data.Constants.quality3Multiplier;
                            break;
                        case 4:
                            tmp *= Game.instance.data.Constants.quality4Multiplier;
                            break;
                        case 5:
                            tmp *= Game.instance.data.Constants.quality5Multiplier;
                            break;
                    }
                    // Floored before the cast so fractional prices round down. A quality above 5
                    // matches no case, so the base price is only floored.
                    return (long) Math.Floor(tmp);
                }
                return (long) this.InventoryItem.Price;
            }
        }

        public long DefaultPrice
        {
            get
            {
                if (this.Quality > 0)
                {
                    // Same tier scaling as Price, but it starts from the item data's price rather
                    // than the item's own Price.
                    double tmp = this.InventoryItem.itemData.price;
                    switch (this.Quality)
                    {
                        case 1:
                            tmp *= Game.instance.data.Constants.quality1Multiplier;
                            break;
                        case 2:
                            tmp *= Game.instance.data.Constants.quality2Multiplier;
                            break;
                        case 3:
                            tmp *= Game.instance.data.Constants.quality3Multiplier;
                            break;
                        case 4:
                            tmp *= Game.instance.data.Constants.quality4Multiplier;
                            break;
                        case 5:
                            tmp *= Game.instance.data.Constants.quality5Multiplier;
                            break;
                    }
                    return (long) Math.Floor(tmp);
                }
                return this.InventoryItem.itemData.price;
            }
        }

        public long Power
        {
            get
            {
                // Math.Round(double) rounds halves to the nearest even number, so 2.5 becomes 2
                // and 3.5 becomes 4.
                return (long) Math.Round(InventoryItem.GetItemPower(this.ItemData, this.Quality));
            }
        }

        public bool IsQualityDisabled
        {
            get
            {
                return this.InventoryItem.IsQualityDisabled(this.Quality);
            }
        }

        public bool ToggleQuality()
        {
            return this.InventoryItem.ToggleQuality(this.Quality);
        }

        public long RepairGemCost
        {
            get
            {
                // Passes this proxy rather than the bare item, so the calculation receives this
                // tier's view.
                return InventoryItem.CalculateRepairCost(this);
            }
        }
        
    }
}
