/*
 * Server-synced player resource with a stored amount and a list of bins. Capacity and storage
 * limits are read from the user's modifier table under keys built from the uid. Boost detection
 * scans active city boosts, and the gem price of an amount comes from one of three segmented
 * curves chosen by the resource uid.
 */
using System;
using System.Linq;

namespace Bellanor
{
    /// <summary>
    /// Resources Network Object.
    /// </summary>
    [NetworkObjectMetaData]
    public class Resource : NetworkObject
    {
        [NetworkObjectAttributeAlias("uid")]
        public string Uid;

        [NetworkObjectAttributeAlias("stored")]
        public Field<long> Stored;

        [NetworkObjectAttributeAlias("bins")]
        public FieldList<Bin> Bins;

        public string GetQuantityUiName()
        {
            return Uid + "ResourceQuantityControl";
        }

        public bool CanStore()
        {
            // True only while Stored is strictly below Storage.
            return this.Storage - (long)this.Stored > 0;
        }


        public bool IsBoosted
        {
            get
            {
                
                // Any active boost whose improvement targets this resource uid counts.
                foreach (var cityBoost in Game.instance.user.City.boosts.Where(x => x.isActive && x.improvementData != null))
                {
                    if (cityBoost.improvementData.resource == this.Uid)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public long Capacity
        {
            get
            {
                // The modifier key is the uid plus "_capacity"; the value is cast to long.
                return (long)Game.instance.user.Modifier.value[this.Uid + "_capacity"];
            }
        }

        public long Storage
        {
            get
            {
                return (long)Game.instance.user.Modifier.value[this.Uid + "_storage"];
            }
        }

        public long TotalAmount
        {
            get
            {
                long accum = 0;
                
                // Sums the quantities of all bins; this is 0 when there are no bins.
                foreach (Bin bin in this.Bins)
                {
                    accum += bin.Quantity.value;
                }

                return accum;
            }
        }

        //Get the Gem cost of this resource amount
        public long GemCost(long amount)
        {
            // Gems and mana use the tier-3 curve; steel, hardwood, fabric and oil use tier 2;
            // every other uid uses tier 1.
            double gems = Utils.applySegmentedCurve((this.Uid == "gems" || this.Uid == "mana" ? Game.instance.data.resourceT3Curves : (this.Uid == "steel" || this.Uid == "hardwood" || this.Uid == "fabric" || this.Uid == "oil" ? Game.instance.data.resourceT2Curves : Game.instance.data.resourceT1Curves)), amount);
            // Rounded up and never below 1, so even an amount of 0 costs one gem.
            return Math.Max(1, (long)Math.Ceiling(gems));
        }
    }


}
