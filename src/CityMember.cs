/*
 * Holds one city member as synced from the server. When that member is the local user, it serves
 * level, xp, shopkeeper and achievement stats from the live user object instead of the synced
 * copy.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class CityMember : NetworkObject, IComparable
    {
        [NetworkObjectAttributeAlias("name")]
        public string name; // virtual name
        [NetworkObjectAttributeAlias("playername")]
        public string playername; // screen name
        [NetworkObjectAttributeAlias("id")]
        public string id;
        [NetworkObjectAttributeAlias("signin")]
        public string signin;
        [NetworkObjectAttributeAlias("signout")]
        public string signout;
        [NetworkObjectAttributeAlias("level")]
        public Int64 level;
        [NetworkObjectAttributeAlias("xp")]
        public Int64 xp;
        [NetworkObjectAttributeAlias("vote")]
        public string vote;
        [NetworkObjectAttributeAlias("shopkeeper")]
        public Shopkeeper shopkeeper;
        [NetworkObjectAttributeAlias("achStats")]
        public AchievementStats achievementStats;

        /// <summary>
        /// Cache for isUser: -1 means not yet checked, 0 means the local user and 1 means another
        /// player.
        /// </summary>
        private int _isUser = -1;

        public CityMember()
        {
        }

        public bool isFake { get; set; }

        /// <summary>
        /// Compares id with the local user's id on first access and caches the answer, so a later
        /// change to either id is not reflected.
        /// </summary>
        public bool isUser
        {
            get
            {
                if (_isUser == -1)
                {
                    _isUser = (Game.instance.user.Id == id) ? 0 : 1;
                }

                return _isUser == 0;
            }
        }

        /// <summary>
        /// This and the three accessors below read Game.instance.user for the local member and the
        /// synced field for everyone else.
        /// </summary>
        public Int64 currentLevel
        {
            get
            {
                return isUser ? Game.instance.user.Level : level;
            }
        }

        public Int64 currentXp
        {
            get 
            {
                return isUser ? Game.instance.user.Xp : xp;
            }
        }

        public Shopkeeper currentShopkeeper
        {
            get
            {
                return isUser ? Game.instance.user.Shopkeeper : shopkeeper;
            }
        }

        public AchievementStats currentAchievementStats
        {
            get
            {
                return isUser ? Game.instance.user.AchievementStats : achievementStats;
            }
        }

        /// <summary>
        /// Expects the raw dictionary form of another member and orders the two by id.
        /// </summary>
        public int CompareTo(object obj)
        {
            var dict = obj as Dictionary<string, object>;
            return id.CompareTo(dict["id"]);
        }
    }
}
