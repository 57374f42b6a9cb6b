/*
 * Represents a timed city boost synced from the server, reporting whether it is still running and
 * which owned improvement it relates to.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class CityBoost : NetworkObject, IComparable
    {
        [NetworkObjectAttributeAlias("uid")]
        public string uid;
        [NetworkObjectAttributeAlias("secondsCompletedIn")]
        public FieldTime localCompleteAt;

        private ImprovementData _improvementData;

        public CityBoost()
        {
        }

        public bool isActive
        {
            get
            {
                // Compares the completion time, cast to DateTime, with the local clock, so the
                // result depends on the device time.
                return (DateTime)localCompleteAt > DateTime.Now;
            }
        }

        public ImprovementData improvementData
        {
            get
            {
                // Recomputed on each access by passing uid as the family argument of
                // GetImprovementData; the backing field holds only the last result.
                _improvementData = Game.instance.user.City.GetImprovementData(uid);
                return _improvementData;
            }
        }

        /// <summary>
        /// Expects the raw dictionary form of another boost and orders the two by uid.
        /// </summary>
        public int CompareTo(object obj)
        {
            var dict = obj as Dictionary<string, object>;
            return uid.CompareTo(dict["uid"]);
        }
    }
}
