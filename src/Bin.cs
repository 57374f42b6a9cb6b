using System;
using System.Collections.Generic;

namespace Bellanor
{
    /// <summary>
    /// The resource bin of one module: Id is the module id, Quantity what it holds now, and
    /// Begin/End (milliseconds) with LocalNextAt the current fill period. Comparable to the raw
    /// dictionary of a bin by its id, so that a resource's updated list keeps the same Bin objects
    /// (the module bubbles hold them).
    /// </summary>
    [NetworkObjectMetaData]
    public class Bin : NetworkObject, IComparable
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

        public int CompareTo(object obj)
        {
            var dict = obj as Dictionary<string, object>;
            return Id.CompareTo(dict["id"]);
        }
    }
}
