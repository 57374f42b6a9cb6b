/*
 * Server-synced user settings: display toggles, push notification flags and the sound volumes.
 * SetSetting writes the local member mapped to a network alias through reflection, so other
 * readers see the new value at once, and then sends a SaveSetting command. Push tokens are added
 * and removed through a separate ServerCommand. GetSetting reads back only the four push flags, by
 * name.
 */
using System;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class Settings : NetworkObject
    {
        public const String CRAFT_PUSH_NOTIFICATIONS_NAME = "craft_push_notifications";
        public const String QUEST_PUSH_NOTIFICATIONS_NAME = "quest_push_notifications";
        public const String TRADE_PUSH_NOTIFICATIONS_NAME = "trade_push_notifications";
        public const String MODULE_UPGRADE_PUSH_NOTIFICATIONS_NAME = "module_upgrade_push_notifications";

        /// <summary>
        /// One command object is reused for every push token request.
        /// </summary>
        private ServerCommand _command = new ServerCommand();

        public void SetSetting<T>(String name, T value)
        {
            // The name is the network alias; the metadata maps it to the member to update.
            NetworkObjectMetaData metaData = this.GetMetaData();
            System.Reflection.MemberInfo memberInfo;
            //we need to update the value because other objects like town, in getters of properties doesn't rely on signals... they just read from here
            if (metaData.memberInfos.TryGetValue(name, out memberInfo))
            {
                System.Reflection.FieldInfo fieldInfo = this.GetType().GetField(memberInfo.Name);
                if (fieldInfo != null)
                {
                    // Members of a Field type are updated through TrySetValue. Plain fields are
                    // set directly, so the value's type must match the field's type or SetValue
                    // throws.
                    if (typeof(Field).IsAssignableFrom(fieldInfo.FieldType))
                    {
                        (fieldInfo.GetValue(this) as Field).TrySetValue(value);
                    }
                    else
                    {
                        fieldInfo.SetValue(this, value);
                    }
                }
            }
            // Sent even when the name matches no local member.
            Game.instance.ServerSend("command", "SaveSetting", "name", name, "value", value);
        }

        public void AddToken(String platform, String id)
        {
            this._command.Send("command", "AddPushToken", "platform", platform, "value", id);
        }

        public void RemoveToken(String platform, String id)
        {
            this._command.Send("command", "RemovePushToken", "platform", platform, "value", id);
        }

        [NetworkObjectAttributeAlias("hide_uncraftable")]
        public bool hideUncraftable;

        [NetworkObjectAttributeAlias("multicraft")]
        public bool multicraft;

        [NetworkObjectAttributeAlias("city_notifications")]
        public bool cityNotifications;

        [NetworkObjectAttributeAlias("world_notifications")]
        public bool worldNotifications;

        [NetworkObjectAttributeAlias("refill_energy_prompt")]
        public bool refillEnergyPrompt;

        // PUSH NOTIFICATION SETTINGS
        [NetworkObjectAttributeAlias("craft_push_notifications")]
        public bool craftPushNotifications;

        [NetworkObjectAttributeAlias("quest_push_notifications")]
        public bool questPushNotifications;

        [NetworkObjectAttributeAlias("trade_push_notifications")]
        public bool tradePushNotifications;

        [NetworkObjectAttributeAlias("module_upgrade_push_notifications")]
        public bool moduleUpgradePushNotifications;

        // SOUND settings
        [NetworkObjectAttributeAlias("music_volume")]
        public Field<float> musicVolume;

        [NetworkObjectAttributeAlias("sound_volume")]
        public Field<float> soundVolume;

        // Generic getter
        public bool GetSetting(String name)
        {
            // The cases compare the name against the push constants, which equal the aliases that
            // SetSetting takes.
            switch (name)
            {
                case CRAFT_PUSH_NOTIFICATIONS_NAME:
                    return this.craftPushNotifications;
                case QUEST_PUSH_NOTIFICATIONS_NAME:
                    return this.questPushNotifications;
                case TRADE_PUSH_NOTIFICATIONS_NAME:
                    return this.tradePushNotifications;
                case MODULE_UPGRADE_PUSH_NOTIFICATIONS_NAME:
                    return this.moduleUpgradePushNotifications;
                // Any other name returns false, including other settings such as multicraft.
                default:
                    return false;
            }
        }
    }
}
