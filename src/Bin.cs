using System;
using System.Collections.Generic;

namespace Bellanor
{
    /// <summary>
    /// The resource bin of one module: Id is the module id, Quantity what it holds now, and
    /// Begin/End (milliseconds) with LocalNextAt the current fill period.
    /// </summary>
    [NetworkObjectMetaData]
    public class Bin : NetworkObject
    {
        [NetworkObjectAttributeAlias("id")]
        public string Id;

        [NetworkObjectAttributeAlias("quantity")]
        public Field<long> Quantity;

        [NetworkObjectAttributeAlias("begin")]
        public Field<long> Begin;

        [NetworkObjectAttributeAlias("end")]
        public Field<long> End;

        [NetworkObjectAttributeAlias("secondsNextIn")]
        public FieldTime LocalNextAt;
    }
}
