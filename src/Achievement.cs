using System;
using System.Collections.Generic;

namespace Bellanor
{
    /// <summary>
    /// An achievement the user has reached; claimed is set once its reward was taken.
    /// </summary>
    [NetworkObjectMetaData]
    public class Achievement : NetworkObject
    {
        /// <summary>
        /// Kinds of unlock an achievement's data can carry ("worker:uid,level", "hero:uid,level").
        /// </summary>
        public const string UNLOCK_WORKER = "worker";
        public const string UNLOCK_HERO = "hero";

        [NetworkObjectAttributeAlias("uid")]
        public string uid;

        [NetworkObjectAttributeAlias("claimed")]
        public bool claimed;

        public AchievementData data
        {
            get { return Game.instance.data.FindAchievement(uid); }
        }
    }
}
