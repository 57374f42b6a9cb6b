using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
    /// <summary>
    /// The running totals that achievements are measured against. Each field is named after the
    /// achievement family it counts, so GetValue(family) finds it by name.
    /// </summary>
    [NetworkObjectMetaData]
    public class AchievementStats : NetworkObject
    {
        [NetworkObjectAttributeAlias("gold")]
        public Field<long> gold;

        [NetworkObjectAttributeAlias("investor")]
        public Field<long> investor;

        [NetworkObjectAttributeAlias("blades")]
        public Field<long> blades;

        [NetworkObjectAttributeAlias("sticks")]
        public Field<long> sticks;

        [NetworkObjectAttributeAlias("range")]
        public Field<long> range;

        [NetworkObjectAttributeAlias("tank")]
        public Field<long> tank;

        [NetworkObjectAttributeAlias("spell")]
        public Field<long> spell;

        [NetworkObjectAttributeAlias("rogue")]
        public Field<long> rogue;

        [NetworkObjectAttributeAlias("royals")]
        public Field<long> royals;

        [NetworkObjectAttributeAlias("trader")]
        public Field<long> trader;

        [NetworkObjectAttributeAlias("factory")]
        public Field<long> factory;

        [NetworkObjectAttributeAlias("appealScore")]
        public Field<long> appealScore;

        /// <summary>
        /// Milliseconds played.
        /// </summary>
        [NetworkObjectAttributeAlias("timePlayed")]
        public Field<long> timePlayed;

        /// <summary>
        /// The total of an achievement family; 0 for a family this object has no field for.
        /// </summary>
        public long GetValue(string family)
        {
            FieldInfo info = string.IsNullOrEmpty(family) ? null : GetType().GetField(family);
            Field<long> field = info != null ? info.GetValue(this) as Field<long> : null;
            return field != null ? field.value : 0;
        }
    }
}
