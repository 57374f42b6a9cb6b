/*
 * Network-synced customer equipment entry: item uid, quality and broken flag, each serialized
 * under a one-letter alias.
 */
namespace Bellanor
{
[NetworkObjectMetaData]
    public class CustomerEquipment : NetworkObject
    {
        [NetworkObjectAttributeAlias("u")]
        public Field<string> uid;

        [NetworkObjectAttributeAlias("q")]
        public Field<long> quality;

        [NetworkObjectAttributeAlias("b")]
        public Field<bool> broken;
    }
}
