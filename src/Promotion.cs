/*
 * Server-synced promotions, each with region and platform strings, a begin and end time, localized
 * texts, images and a list of actions. getText returns the text at an index in the current
 * language, falling back to the default language. isValid checks whether the current local time
 * lies strictly between begin and end.
 */
using System;
using System.Collections.Generic;


namespace Bellanor {
    [NetworkObjectMetaData]
    public class PromotionAction : NetworkObject
    {
        public enum Action
        {
            OpenWebpage,
            OpenMenu
        }

        [NetworkObjectAttributeAlias("id")]
        public long id;
        
        [NetworkObjectAttributeAlias("data")]
        public string data;
    }


    [NetworkObjectMetaData]
    public class Promotion : NetworkObject
    {
        [NetworkObjectAttributeAlias("name")]
        public string name;
        
        [NetworkObjectAttributeAlias("region")]
        public string region;

        [NetworkObjectAttributeAlias("platform")]
        public string platform;

        [NetworkObjectAttributeAlias("begin")]
        public string begin;

        [NetworkObjectAttributeAlias("end")]
        public string end;

        [NetworkObjectAttributeAlias("texts")]
        public List<object> texts;

        [NetworkObjectAttributeAlias("images")]
        public List<object> images;

        [NetworkObjectAttributeAlias("actions")]
        public FieldList<PromotionAction> actions;

        public string getText(int index)
        {
            // An index out of range returns an empty string, and so does an entry that is not a
            // dictionary.
            if(index < 0 || texts.Count <= index)
                return string.Empty;

            Dictionary<string, object> D = texts[index] as Dictionary<string, object>;
            if (D != null)
            {
                // Both language codes are upper-cased before lookup, so text keys must be
                // upper-case. If the default language is missing as well, the dictionary indexer
                // throws.
                string lang = Game.instance.currentLanguage.ToUpper();
                if(D.ContainsKey(lang))
                    return D[lang] as string;
                else
                    return D[Game.instance.defaultLanguage.ToUpper()] as string;
            }

            return string.Empty;
        }

        public bool isValid
        {
            get
            {
                // Convert.ToDateTime parses with the current culture, and ToLocalTime treats a
                // time with no stated kind as UTC.
                DateTime beginTime = Convert.ToDateTime(this.begin).ToLocalTime();
                DateTime endTime = Convert.ToDateTime(this.end).ToLocalTime();

                // Both bounds are exclusive.
                return DateTime.Now > beginTime && endTime > DateTime.Now;
            }
        }
    }
}
