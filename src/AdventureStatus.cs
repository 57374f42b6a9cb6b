using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
    /// <summary>
    /// The user's progress in one adventure: boss is the number of floor bosses beaten and clears
    /// the explorations done on the current floor. The floor's clear threshold (ex1..ex5), its
    /// reward range (q0..q5) and its difficulty (explore/boss multipliers) come from static data.
    /// </summary>
    [NetworkObjectMetaData]
    public class AdventureStatus : NetworkObject
    {
        /// <summary>
        /// Static data holds five floors: ex1..ex5, explore1Mult..explore5Mult, boss1Mult..boss5Mult.
        /// </summary>
        const int FLOORS = 5;

        [NetworkObjectAttributeAlias("uid")]
        public string uid;

        [NetworkObjectAttributeAlias("boss")]
        public long boss;

        [NetworkObjectAttributeAlias("clears")]
        public long clears;

        /// <summary>
        /// The floor being explored, 1 to 5; a completed adventure stays on its last floor.
        /// </summary>
        int floor
        {
            get { return (int)Math.Max(1, Math.Min(FLOORS, boss + 1)); }
        }

        public bool isCompleted
        {
            get { return boss >= Math.Min(FLOORS, Game.instance.data.Constants.maximumAdventureFloors); }
        }

        /// <summary>
        /// Explorations needed on the current floor before its boss can be fought.
        /// </summary>
        public long threshold
        {
            get
            {
                AdventureData data = Game.instance.data.FindAdventure(uid);
                return Convert.ToInt64(typeof(AdventureData).GetField("ex" + floor).GetValue(data));
            }
        }

        public bool canBattleBoss
        {
            get { return !isCompleted && clears >= threshold; }
        }

        /// <summary>
        /// The reward range grows with each boss beaten (q0 before the first, q5 after the last).
        /// </summary>
        public AdventureRewardData rewardData
        {
            get { return Game.instance.data.FindAdventureRewardData(uid, Math.Max(0, Math.Min(FLOORS, boss))); }
        }

        /// <summary>
        /// The reward of an adventure the user has no status for yet.
        /// </summary>
        public static AdventureRewardData GetRewardData(string adventureUid)
        {
            return Game.instance.data.FindAdventureRewardData(adventureUid, 0);
        }

        public float GetDifficultyMultiplier(bool isBoss)
        {
            ConstantsData c = Game.instance.data.Constants;
            float[] multipliers = isBoss
                ? new float[] { c.boss1Mult, c.boss2Mult, c.boss3Mult, c.boss4Mult, c.boss5Mult }
                : new float[] { c.explore1Mult, c.explore2Mult, c.explore3Mult, c.explore4Mult, c.explore5Mult };
            return multipliers[floor - 1];
        }
    }
}
