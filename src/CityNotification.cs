/*
 * Holds one city or player notification and turns it into display text. The caller fills type,
 * name and a payload, then calls FormatNotification. That method branches on type, reads the
 * payload through one of the typed accessors or the dictionary view, looks up game data and
 * localized templates through Game.instance, and writes formatedNotification, initName and
 * notificationType. The payload lives in one untyped field, so an accessor returns a non-null
 * result only when the stored object has the matching runtime type. Optional color tags wrap the
 * highlighted value in each message.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
    public class CityNotification
    {
        /// <summary>
        /// Type strings. FormatNotification compares type against the same literals rather than
        /// these constants, so changing a value here does not change which branch runs.
        /// </summary>
        public const string INVESTMENT_TYPE = "investment";

        public const string ADD_CITY_MEMBER_TYPE = "add_member";
        public const string CITY_BUILDING_UP_TYPE = "building_up";
        public const string CITY_BUILDING_DOWN_TYPE = "building_down";
        public const string CITY_BUILDING_REMOVED = "building_removed";
        public const string CITY_NEW_BUILDING = "building_new";
        public const string USER_LOGIN_NOTIFICATION = "user_login";

        public const string CRAFT_HIGH_QUALITY_NOTIFICATION = "craft_high_quality";

        public const string USER_UNLOCK_RECIPE = "user_unlock_recipe";

        public const string USER_MASTER_RECIPE = "user_master_recipe";
        public const string USER_LEVELUP_NOTIFICATION = "user_levelup";

        public const string CHEST_RECIPE_NOTIFICATION = "chest_notification";
        public const string CHEST_RARE_NOTIFICATION = "chest_rare";

        public const string QUEST_ADVENTURE_BOSS_KILL_NOTIFICATION = "adventure_boss_kill";

        public const string ACHIEVEMENT_NOTIFICATION = "achievement_notification";

        public const string CITY_INVITE_MEMBER_NOTIFICATION = "city_invite";

        public const string CITY_KICK_MEMBER_NOTIFICATION = "city_kick";

        public const string CITY_LEAVE_MEMBER_NOTIFICATION = "city_leave";

        public const string CITY_USER_HAS_BEEN_KICKED = "city_user_kicked";

        /// <summary>
        /// Selects the branch in FormatNotification. A value that matches no branch leaves
        /// formatedNotification, initName and notificationType as they were.
        /// </summary>
        public string type;

        /// <summary>
        /// Sender name, copied into initName by every Player branch.
        /// </summary>
        public string name;

        public long score;

        //Is it a building or a player
        public CityNotification.NotificationType notificationType;

        /// <summary>
        /// Label shown beside the message: the player's name for Player notifications, or the
        /// improvement's display name for Building ones.
        /// </summary>
        public string initName;

        /// <summary>
        /// Stays null until FormatNotification runs with a recognized type.
        /// </summary>
        public string formatedNotification;

        /// <summary>
        /// Shared backing store for every payload view. It holds one shape at a time, and only the
        /// accessor matching its runtime type sees it; the others get null.
        /// </summary>
        private object _data;

        public Dictionary<string, object> data
        {
            get
            {
                // `as` yields null when the payload is a typed object such as PlayerInvestment
                // rather than a dictionary.
                return this._data as Dictionary<string, object>;
            }
            set
            {
                this._data = value;
            }
        }

        public CityNotification.PlayerInvestment playerInvestment
        {
            get
            {
                // A new instance is created only when nothing is stored yet. If a different
                // payload shape is already there, the cast below returns null instead of replacing
                // it.
                if (this._data == null)
                {
                    this._data = new CityNotification.PlayerInvestment();
                }
                return this._data as CityNotification.PlayerInvestment;
            }
        }

        public CityNotification.PlayerInvestments playerInvestments
        {
            get
            {
                // Same lazy rule as playerInvestment: an empty slot gets a fresh object, while an
                // occupied slot of another type gives null.
                if (this._data == null)
                {
                    this._data = new CityNotification.PlayerInvestments();
                }
                return this._data as CityNotification.PlayerInvestments;
            }
        }

        public CityNotification.CityBuilding building
        {
            get
            {
                // Same lazy rule: an empty slot gets a fresh CityBuilding, so reading building on
                // a new notification returns an object whose family is null.
                if (this._data == null)
                {
                    this._data = new CityNotification.CityBuilding();
                }
                return this._data as CityNotification.CityBuilding;
            }
        }

        public void FormatNotification(bool useColorTags = true)
        {
            // Despite its name, this tag switches the text back to white after the colored value.
            // With tags off, both the opening style and this tag become empty, which leaves plain
            // text.
            string closeTag = useColorTags ? "<color=white>" : string.Empty;
            if (this.type == "investment")
            {
                // Prefers the city's own improvement for the family, so its current state is
                // shown. When the city has none, it falls back to the first entry of that family
                // in the static game data.
                ImprovementData improvement = Game.instance.user.City.GetImprovementData(this.playerInvestment.family);
                if (improvement == null)
                {
                    improvement = Game.instance.data.ImprovementFamilies[this.playerInvestment.family][0];
                }
                // The template receives the colored, comma-grouped total as {0} and the
                // improvement name as {1}.
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_city_investment", true)
                    , (useColorTags ? StylesUtils.HTML_NOTIF_INVESTMENT : string.Empty) + Utils.FormatNumber(this.playerInvestment.total, ',') + closeTag
                    , Game.instance.data.FindImprovementName(improvement));
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "add_member")
            {
                this.formatedNotification = Game.instance.text.GetText("notif_city_new_member", true);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "city_leave")
            {
                this.formatedNotification = Game.instance.text.GetText("notif_city_left_member", true);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "city_kick")
            {
                // The indexer throws if "id" is missing. `as` turns a non-string value into null,
                // which the concatenation renders as nothing.
                string kicker = this.data["id"] as string;
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_city_kick_member", true), (useColorTags ? StylesUtils.HTML_NOTIF_KICK : string.Empty) + kicker + closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "city_user_kicked")
            {
                string cityName = this.data["cityName"] as string;
                // A missing or non-string cityName leaves only the color tags around an empty
                // name.
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_city_user_kicked", true), (useColorTags ? StylesUtils.HTML_NOTIF_LEVEL : string.Empty) + (cityName ?? string.Empty) + closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "building_up")
            {
                ImprovementData improvement = Game.instance.user.City.GetImprovementData(this.building.family);
                if (improvement == null)
                {
                    improvement = Game.instance.data.ImprovementFamilies[this.building.family][0];
                }
                // The level comes from whichever improvement was found, so with the fallback it is
                // the first static family entry's level.
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_city_building_levelup", true), (useColorTags ? StylesUtils.HTML_NOTIF_LEVEL : string.Empty) + improvement.level + closeTag);
                this.initName = Game.instance.data.FindImprovementName(improvement);
                this.notificationType = CityNotification.NotificationType.Building;
            }
            else if (this.type == "building_down")
            {
                ImprovementData improvement = Game.instance.user.City.GetImprovementData(this.building.family);
                if (improvement == null)
                {
                    improvement = Game.instance.data.ImprovementFamilies[this.building.family][0];
                }
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_city_building_leveldown", true), (useColorTags ? StylesUtils.HTML_NOTIF_KICK : string.Empty) + improvement.level + closeTag);
                this.initName = Game.instance.data.FindImprovementName(improvement);
                this.notificationType = CityNotification.NotificationType.Building;
            }
            else if (this.type == "building_removed")
            {
                // Skips the city lookup and reads the static family list directly. The entry is
                // used only for the name, because the removal message has no placeholders.
                ImprovementData improvement = Game.instance.data.ImprovementFamilies[this.building.family][0];
                this.formatedNotification = Game.instance.text.GetText("notif_city_building_removed", true);
                this.initName = Game.instance.data.FindImprovementName(improvement);
                this.notificationType = CityNotification.NotificationType.Building;
            }
            else if (this.type == "building_new")
            {
                // The lookup only supplies the display name, because the message itself has no
                // placeholders.
                ImprovementData improvement = Game.instance.user.City.GetImprovementData(this.building.family);
                if (improvement == null)
                {
                    improvement = Game.instance.data.ImprovementFamilies[this.building.family][0];
                }
                this.formatedNotification = Game.instance.text.GetText("notif_city_building_new", true);
                this.initName = Game.instance.data.FindImprovementName(improvement);
                this.notificationType = CityNotification.NotificationType.Building;
            }
            else if (this.type == "user_login")
            {
                this.formatedNotification = Game.instance.text.GetText("notif_player_login", true);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "craft_high_quality")
            {
                // A direct cast throws if uid is not a string, unlike the `as` casts used in the
                // city branches. A missing key throws in every branch that indexes data.
                string uid = (string)this.data["uid"];
                // Convert.ToInt32 accepts the value whether it was boxed as int, long or double,
                // and throws if it is out of int range.
                int quality = System.Convert.ToInt32(this.data["qual"]);
                ItemData itemData = Game.instance.data.FindItem(uid);
                // Quality 0 gives no prefix. Quality 2 looks up the text key "item_quality_2" and
                // adds a space before the item name.
                string qualityName = quality > 0 ? Game.instance.data.GetText("item_quality_" + quality) + " " : string.Empty;
                // Item templates take {0} for the title, {1} for the opening color and {2} for the
                // closing tag. With tags on, quality must be a valid index into the quality color
                // table.
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_craft_high_quality", true), Utils.FormatTitle(qualityName + itemData.name), (useColorTags ? StylesUtils.HTML_NOTIF_ITEM_QUALITIES[quality] : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "user_unlock_recipe")
            {
                string uid = (string)this.data["uid"];
                ItemData itemData = Game.instance.data.FindItem(uid);
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_user_unlock_recipe", true), Utils.FormatTitle(itemData.name), (useColorTags ? StylesUtils.HTML_POSITIVE : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "user_master_recipe")
            {
                string uid = (string)this.data["uid"];
                ItemData itemData = Game.instance.data.FindItem(uid);
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_user_master_recipe", true), Utils.FormatTitle(itemData.name), (useColorTags ? StylesUtils.HTML_POSITIVE : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "user_levelup")
            {
                // Reading level through Convert keeps the branch working whether the number
                // arrived as int or long.
                int level = System.Convert.ToInt32(this.data["level"]);
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_user_levelup", true), level, (useColorTags ? StylesUtils.HTML_POSITIVE : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "chest_notification")
            {
                string uid = (string)this.data["uid"];
                ItemData itemData = Game.instance.data.FindItem(uid);
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_chest_recipe", true), Utils.FormatTitle(itemData.name), (useColorTags ? StylesUtils.HTML_POSITIVE : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "chest_rare")
            {
                string uid = (string)this.data["uid"];
                ItemData itemData = Game.instance.data.FindItem(uid);
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_chest_rare", true), Utils.FormatTitle(itemData.name), (useColorTags ? StylesUtils.HTML_NOTIF_CHEST_RARE : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "adventure_boss_kill")
            {
                string uid = (string)this.data["uid"];
                AdventureData adventureData = Game.instance.data.FindAdventure(uid);
                // FindAdventure's result is dereferenced directly, so the uid must name a known
                // adventure.
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_quest_adventure_boss_kill", true), adventureData.name, (useColorTags ? StylesUtils.HTML_NOTIF_QUEST_ADVENTURE_BOSS_KILL : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "achievement_notification")
            {
                string uid = (string)this.data["uid"];
                AchievementData achievementData = Game.instance.data.FindAchievement(uid);
                // The achievement's text is built by the text service from the whole
                // AchievementData, not from a single name field.
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_achievement", true), Game.instance.text.GetAchievementsText(achievementData), (useColorTags ? StylesUtils.HTML_NOTIF_ACHIEVEMENT : string.Empty), closeTag);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
            else if (this.type == "city_invite")
            {
                // The inviter comes from the payload's "name" entry, not from the name field,
                // which still supplies initName below.
                string inviter = this.data["name"] as string;
                // The color is wrapped around the name before formatting, so the template has a
                // single placeholder {0}.
                inviter = string.Format("{0}{1}{2}", (useColorTags ? StylesUtils.HTML_NOTIF_JOIN : string.Empty), inviter, closeTag);
                this.formatedNotification = string.Format(Game.instance.text.GetText("notif_player_invite", true), inviter);
                this.initName = this.name;
                this.notificationType = CityNotification.NotificationType.Player;
            }
        }

        /// <summary>
        /// Payload of the investment branch: the invested amount and the improvement family it went
        /// to.
        /// </summary>
        public class PlayerInvestment
        {
            public long total;
            public string family;
        }

        /// <summary>
        /// Payload that maps keys to amounts. FormatNotification never reads it.
        /// </summary>
        public class PlayerInvestments
        {
            public Dictionary<string, object> investments = new Dictionary<string, object>();

            /// <summary>
            /// Lazily yields only values boxed as long and skips the rest. For example, {a: 5L, b:
            /// 3 as int} yields just 5. Each enumeration reads the dictionary again.
            /// </summary>
            public IEnumerable<long> GetEnumerable()
            {
                foreach ( object increment in investments.Values )
                    if ( increment is long )
                        yield return (long)increment;
            }
        }

        /// <summary>
        /// Payload of the four building branches, which read only family; hasLeveledUp is not
        /// consulted here.
        /// </summary>
        public class CityBuilding
        {
            public bool hasLeveledUp;
            public string family;
        }

        /// <summary>
        /// Set by each branch: the four building events give Building, and every other recognized
        /// type gives Player.
        /// </summary>
        public enum NotificationType
        {
            Building,
            Player
        }
    }
}
