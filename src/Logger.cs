using System;
using System.Collections.Generic;

namespace Bellanor
{
    /// <summary>
    /// Every live logger sits in a static list, so a logger stays registered until it is disposed.
    /// </summary>
    public class Logger : Disposable
    {
        // The current list of loggers
        private static List<Logger> _loggers = new List<Logger>();
        // The current types of all loggers together. 
        // This value is cached to avoid recalculation.
        private static LogCategory _loggersLoggingType = LogCategory.None;

        // The types of log that this logger subscribes to
        private LogCategory _loggingCategory;

        public Logger() : this(LogCategory.All)
        {

        }
        public Logger(LogCategory loggingType)
        {
            _loggingCategory = loggingType;
            // The union of categories is rebuilt on each add so Log can reject unwanted categories
            // before formatting.
            _loggers.Add(this);
            UpdateLoggersLoggingType();
        }

        // Globally enable the system, if some logger gets added it will turn on automatically.
        public static bool Enable
        {
            get { return (_loggers.Count > 0); }
        }

        public static void Log(LogCategory type, String format, params object[] args)
        {
            // A type passes only if every one of its flag bits is covered by some logger; combined
            // flags need full coverage.
            if ((_loggersLoggingType & type) != type)
            {
                return;
            }

            // The message is formatted once and the same Item goes to every matching logger.
            Item item = new Item(type, String.Format(format, args));
            foreach (Logger logger in _loggers)
            {
                // Each logger filters again, because the global union may admit a type that this
                // particular logger does not want.
                if ((logger.loggingCategory & type) == type)
                {
                    logger.DoLog(item);
                }
            }
        }

        #region Events

        // Public event that clients can subscribe to to receive log updates.
        public event EventHandler<EventArgsItem> OnLog;

        // Notify clients that there is a new log message. This can be overridden by subclasses to perform custom handling
        protected virtual void DoLog(Item item)
        {
            // Nothing is raised if nobody subscribed to OnLog; subclasses may still override DoLog
            // for custom handling.
            EventHandler<EventArgsItem> handler = OnLog;
            if (handler != null)
            {
                handler(this, new EventArgsItem(item));
            }
        }

        #endregion

        public LogCategory loggingCategory
        {
            get { return _loggingCategory; }
        }

        private void UpdateLoggersLoggingType()
        {
            _loggersLoggingType = LogCategory.None;
            foreach (Logger logger in _loggers)
            {
                _loggersLoggingType |= logger.loggingCategory;
            }
        }

        public class Item
        {
            private LogCategory _category;
            private String _msg;
            private Int64 _ticks;

            public Item(LogCategory type, String msg)
            {
                _category = type;
                _msg = msg;
                // Local wall-clock ticks; time rebuilds a DateTime from them, so it carries no UTC
                // meaning.
                _ticks = DateTime.Now.Ticks;
            }

            public LogCategory category
            {
                get { return _category; }
            }
            public String msg
            {
                get { return _msg; }
            }
            public Int64 ticks
            {
                get { return _ticks; }
            }

            public DateTime time
            {
                get { return new DateTime(_ticks); }
            }

        }
        public class EventArgsItem : EventArgs
        {
            private Item _item;

            internal EventArgsItem(Item item)
            {
                _item = item;
            }

            public Item item
            {
                get { return _item; }
            }
        }

        override protected void Dispose(bool diposing)
        {
            if (diposing)
            {
                // Removal must succeed; disposing an already-removed logger trips the check.
                Debug.Check(_loggers.Remove(this));
                // The union is recomputed so categories that only this logger wanted stop being
                // formatted.
                UpdateLoggersLoggingType();
            }

            base.Dispose(diposing);
        }
    }
}
