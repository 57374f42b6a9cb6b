/*
 * Wraps the synced list of owned improvement uids with the membership and family lookups that City
 * uses.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class CityImprovements : NetworkObject
    {
        [NetworkObjectAttributeAlias("improvements")]
        public FieldList<string> data;

        public CityImprovements()
        {
        }

        public bool ContainsImprovement(string improvement)
        {
            return data.Contains(improvement);
        }

        /// <summary>
        /// Matches by substring: family mill is found in mill02. Returns false for an empty list.
        /// </summary>
        public bool ContainsFamily(string family)
        {
            foreach (string imUid in data)
            {
                if (Utils.FastIndexOf(imUid, family) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<string> GetEnumerable()
        {
            return data.AsEnumerable();
        }
    }
}
