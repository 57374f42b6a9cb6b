/*
 * Wraps the synced map from each family to an entry whose amount key holds the invested total,
 * giving City per-family and enumerated access.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class CityInvestments : NetworkObject
    {
        [NetworkObjectAttributeAlias("investments")]
        public Field<Dictionary<string, object>> data;

        public CityInvestments()
        {
        }

        /// <summary>
        /// A family absent from the map counts as 0; a present one must hold an amount entry.
        /// </summary>
        public Int64 GetInvestment(string family)
        {
            if (data.value.ContainsKey(family))
            {
                var it = (Dictionary<string, object>)data.value[family];
                return (Int64)it["amount"];
            }
            else
            {
                return 0;
            }
        }

        public bool ContainInvestment(string family)
        {
            return data.value.ContainsKey(family);
        }

        public IEnumerable<Int64> GetEnumerable()
        {
            // Yields lazily, so each enumeration reads the current map; City sums these amounts
            // into totalInvestments.
            foreach (var element in data.value.Values)
            {
                yield return (Int64) ((Dictionary<string, object>)element)["amount"];
            }
        }
    }
}
