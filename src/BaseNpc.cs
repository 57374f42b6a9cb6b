using System;
using System.Collections.Generic;

namespace Bellanor
{
    /// <summary>
    /// Common part of heroes (Customer) and workers (Worker): the uid, level and xp the server
    /// sends for both, as "uid", "level" and "xp".
    /// </summary>
    public abstract class BaseNpc : NetworkObject
    {
        [NetworkObjectAttributeAlias("uid")]
        public Field<string> Uid;

        [NetworkObjectAttributeAlias("level")]
        public Field<long> Level;

        [NetworkObjectAttributeAlias("xp")]
        public Field<long> Xp;

        /// <summary>
        /// Xp needed to reach the next level; each kind of npc reads it from its own level table.
        /// </summary>
        public abstract long nextLevelXp { get; }
    }
}
