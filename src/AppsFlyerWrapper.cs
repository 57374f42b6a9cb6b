using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
    public sealed class AppsFlyerWrapper
    {
        /// <summary>
        /// Set the key and app id before tracking the launch.
        /// </summary>
        public static void Init()
        {
            AppsFlyer.setAppsFlyerKey("YOUR_APPSFLYER_DEV_KEY");
            AppsFlyer.setAppID("YOUR_APP_ID");
            AppsFlyer.trackAppLaunch();
        }

        public static void TrackSignIn(string userId)
        {
            // The user id is set before the login event so the event is tied to that user.
            AppsFlyer.setCustomerUserID(userId);
            var dict = new Dictionary<string, string>();
            AppsFlyer.trackRichEvent("af_login", dict);
        }

        public static void TrackLevelUp(long level)
        {
            var dict = new Dictionary<string, string>();
            dict.Add("af_level", level.ToString());
            AppsFlyer.trackRichEvent("af_level_achieved", dict);
        }

        public static void TrackCheckout(string id, string value)
        {
            var dict = new Dictionary<string, string>();
            dict.Add("af_content_id", id);
            // An id containing "offer" is reported as gems, any other id as a package.
            dict.Add("af_content_type", Utils.FastIndexOf(id,"offer") >= 0 ? "gems" : "package");
            // Currency is always reported as USD and quantity as one; the value string is passed
            // through as given.
            dict.Add("af_currency", "USD");
            dict.Add("af_price", value);
            dict.Add("af_quantity", "1");
            AppsFlyer.trackRichEvent("af_initiated_checkout", dict);
        }

        public static void TrackPurchase(string id, string value)
        {
            var dict = new Dictionary<string, string>();
            dict.Add("af_content_id", id);
            dict.Add("af_content_type", Utils.FastIndexOf(id, "offer") >= 0 ? "gems" : "package");
            dict.Add("af_currency", "USD");
            dict.Add("af_revenue", value);
            dict.Add("af_quantity", "1");
            AppsFlyer.trackRichEvent("af_purchase", dict);
        }

        public static void TrackTutorialComplete(string id)
        {
            bool success = true;
            var dict = new Dictionary<string, string>();
            // Success is always true, so bool.ToString sends "True".
            dict.Add("af_success", success.ToString());
            dict.Add("af_content_id", id);
            AppsFlyer.trackRichEvent("af_tutorial_completion", dict);
        }

        public static void TrackAchievement(string id)
        {
            // send a rich event with description - "af_description"
            var dict = new Dictionary<string, string>();
            dict.Add("af_description", id);
            AppsFlyer.trackRichEvent("af_achievement_unlocked", dict);
        }
    }
}
