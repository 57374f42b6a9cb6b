/*
 * Formats log items for the in-game debug console, with an optional category prefix and time
 * stamp. Items are dropped while the console is inactive, and the base Logger decides which
 * categories reach DoLog at all.
 */
using UnityEngine;

namespace Bellanor
{
    public class DebugConsoleLogger : Logger
    {
        private bool _showCategory;
        private bool _showTime;

        public DebugConsoleLogger(LogCategory loggingType = LogCategory.All, bool showCategory = true, bool showTime = false) : base(loggingType)
        {
            _showCategory = showCategory;
            _showTime = showTime;
        }

        protected override void DoLog(Item item)
        {
            if (DebugConsole.instance.Active)
            {
                // The message is cut to its first 256 characters. With both flags on, a line reads
                // "Category: HH:mm:ss.ff text", where ff is hundredths of a second.
                string logMessage = string.Format("{0}{1}{2}",
                _showCategory ? string.Format("{0}: ", item.category) : string.Empty,
                _showTime ? string.Format("{0} ", item.time.ToString("HH:mm:ss.ff")) : string.Empty,
                item.msg.Substring(0, item.msg.Length > 256 ? 256 : item.msg.Length));
                DebugConsole.instance.LogMessage(logMessage);
            }
        }
    }
}
