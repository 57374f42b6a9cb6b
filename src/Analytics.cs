using UnityEngine;

using GA;

namespace Bellanor
{
    public sealed class Analytics
    {
        /// <summary>
        /// Every log call checks this, so dev builds send nothing.
        /// </summary>
        public static bool Enable { get { return !Bootstrap.instance.buildSettings.IsDevVersion(); } }

        static float _beginLoadingTime;
        static bool _firstLoading;

        public static void LogSignIn(string playerId, string secretKey)
        {
            if (Enable)
            {
                SettingsGA.SetCustomUserID(playerId);
                API.GenericInfo.SetSessionUUID(System.Guid.NewGuid().ToString());
                SettingsGA.Build = Bootstrap.instance.buildSettings.GetVersion();
            }
        }

        public static void LogEvent(string e)
        {
            if (Enable)
            {
                // Value-less events are sent with a value of 1.
                API.Design.NewEvent(e, 1f);    
            }
        }

        public static void LogEvent(string e, float value)
        {
            if (Enable)
            {
                API.Design.NewEvent(e, value);
            }
        }

        public static void BeginLoading()
        {
            if (Enable)
            {
                // A missing cookie reads as 0, which counts as the first load until EndLoading
                // stores 1.
                _firstLoading = (Game.instance.gameCookie.GetInt("firstLoading") == 0);
                if (_firstLoading)
                {
                    LogEvent("Loading:FirstBegin");
                }
                else
                {
                    LogEvent("Loading:Begin");
                }
                // Time.time is stored so EndLoading can report seconds taken, e.g. begin at 2.0
                // and end at 9.5 gives 7.5.
                _beginLoadingTime = Time.time;
            }
        }

        public static void EndLoading()
        {
            if (Enable)
            {
                if (_firstLoading)
                {
                    LogEvent("Loading:FirstTotalTime", Time.time - _beginLoadingTime);

                    // The cookie is flushed at once so the first-load mark survives a crash or
                    // kill.
                    Game.instance.gameCookie.SetInt("firstLoading", 1);
                    Game.instance.gameCookie.Flush();
                }
                else
                {
                    LogEvent("Loading:TotalTime", Time.time - _beginLoadingTime);
                }
            }
        }

        public static void LogAssert(string message)
        {
            if (Enable)
            {
                API.Error.NewErrorEvent(GA_Error.SeverityType.error, message);
            }
        }
    }
}
