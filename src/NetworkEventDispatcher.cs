/*
 * Routes network events to handlers registered per event type. It keeps one listener list per
 * registry index, sorted so higher priority runs first. Dispatch walks a copy of the matching
 * list, and removals asked for during a dispatch are queued and applied once it ends, so the live
 * list isn't changed while handlers run. A listener whose handler target is a Disposable is
 * removed for that event type when the target is disposed. The constructor sizes the table from
 * the registered event count, and AddListener asserts the type's index fits, so event types are
 * expected to be registered before a dispatcher is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class NetworkEventDispatcher
    {
        /// <summary>
        /// Priorities are plain numbers compared by value: Normal is 132 and sits between Lowest
        /// (64) and Highest (196).
        /// </summary>
        public enum Priority
        {
            Minimum = 0,
            Lowest = 64,
            Normal = 128 + 4,
            Highest = 196,
            Maximum = 255
        }

        public class NetworkEventListener : IComparable<NetworkEventListener>
        {
            private Priority _priority;
            private EventHandler<EventArgs> _eventHandler;

            public NetworkEventListener(Priority priority, EventHandler<EventArgs> eventHandler)
            {
                _priority = priority;
                _eventHandler = eventHandler;
            }

            public Priority priority
            {
                get { return _priority; }
            }

            public EventHandler<EventArgs> eventHandler
            {
                get { return _eventHandler; }
            }

            public int CompareTo(NetworkEventListener other)
            {
                // Compares other against this, which reverses the natural order. Highest (196)
                // therefore sorts before Normal (132), and sorted insertion keeps the list in
                // running order.
                return other._priority.CompareTo(_priority);
            }
        }

        public class EventArgs : System.EventArgs
        {
            private NetworkEventDispatcher _dispatcher;
            private INetworkEvent _evt;

            internal EventArgs(NetworkEventDispatcher dispatcher, INetworkEvent networkEvent)
            {
                _dispatcher = dispatcher;
                _evt = networkEvent;
            }

            public NetworkEventDispatcher dispatcher
            {
                get { return _dispatcher; }
            }

            public INetworkEvent evt
            {
                get { return _evt; }
            }

            override public string ToString()
            {
                return Json.Construct("EventDispatcher", _dispatcher, "NetworkEvent", _evt);
            }
        }

        /// <summary>
        /// One slot per registry index. A slot is null until a listener is added, and it is set
        /// back to null when its list empties outside a dispatch.
        /// </summary>
        List<List<NetworkEventListener>> _listeners = new List<List<NetworkEventListener>>();
        //keeps track of the currently dispatching listeners when executing a Dispatch command
        private List<NetworkEventListener> _DispatchingListenerList;
        //Keeps track of pending removes that otherwise would alter the list during a Dispatch call
        private List<NetworkEventListener> _DispatchingListenerRemoved = new List<NetworkEventListener>();


        public NetworkEventDispatcher()
        {
            Collections.Resize(_listeners, NetworkEventRegistry.registries.Count, null);
        }


        /// <summary>
        /// Dispatches a NetworkEvent.
        /// Only one dispatch per EventDispatcher allowed at a time.
        /// To keep a very tight control and make errors easy to identify events will trigger a debugging error when attempting to dispatch something while a dispatch is in progress.
        /// Removing event listeners while dispatching is permitted.
        /// </summary>
        /// <param name="evt"></param>
        public void Dispatch(INetworkEvent evt)
        {
            // Dispatch is not re-entrant. These assertions fail if a handler dispatches again on
            // the same dispatcher before this call finishes.
            Debug.Assert(_DispatchingListenerList == null);
            Debug.Assert(_DispatchingListenerRemoved.Count == 0);

            NetworkEventRegistry registry = NetworkEventRegistry.GetRegistry(evt.GetType());
            List<NetworkEventListener> list = _listeners[registry.index];

            if (list != null)
            {
                _DispatchingListenerList = list;
                // Handlers run from a copy. A listener added during the dispatch goes into the
                // live list and first runs on the next dispatch. A removed one is skipped through
                // the pending-removal list.
                List<NetworkEventListener> listenersSnapshot = new List<NetworkEventListener>(list);

                foreach (NetworkEventListener listener in listenersSnapshot)
                {
                    if (!_DispatchingListenerRemoved.Contains(listener))
                    {
                        // Each listener gets its own EventArgs carrying this dispatcher and the
                        // event.
                        EventArgs eventArgs = new EventArgs(this, evt);
                        listener.eventHandler(this, eventArgs);
                    }
                }

                // Queued removals are applied only after every handler has run. A list emptied
                // this way stays in its slot rather than being set to null.
                list.RemoveAll((NetworkEventListener listener) => { return _DispatchingListenerRemoved.Contains(listener); });
                _DispatchingListenerRemoved.Clear();
                _DispatchingListenerList = null;
            }
        }
        /// <summary>
        /// Add a listener for passed NetworkEvent Type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="eventHandler"></param>
        /// <param name="priority"></param>
        public void AddListener<T>(EventHandler<EventArgs> eventHandler, Priority priority = Priority.Normal)
            where T : NetworkEvent
        {
            NetworkEventRegistry registry = NetworkEventRegistry.GetRegistry<T>();
            Debug.Assert(registry != null);
            Debug.Assert(registry.index < _listeners.Count);
            List<NetworkEventListener> list = _listeners[registry.index];
            if (list == null)
            {
                list = new List<NetworkEventListener>();
                _listeners[registry.index] = list;
            }

            NetworkEventListener listener = new NetworkEventListener(priority, eventHandler);

            // Remove the listener if the target is disposed
            if (eventHandler.Target != null && eventHandler.Target is Disposable)
            {
                // When the target is disposed, every type T listener whose handler belongs to that
                // target is removed, not only this one. Each AddListener call adds another such
                // subscription.
                var target = eventHandler.Target as Disposable;

                target.onDispose += (object sender, System.EventArgs e) =>
                {
                    RemoveAllListeners<T>(sender);
                };
            }

            // Insertion keeps the list ordered by CompareTo, so Dispatch needs no sort.
            Collections.SortedInsert(list, listener);
        }

        /// <summary>
        /// Permanently deletes a lsitener an object gets disposed
        /// Does nothing if no object listener exists.
        /// </summary>
        public void RemoveAllListeners<T>(object target)
            where T : NetworkEvent
        {
            NetworkEventRegistry registry = NetworkEventRegistry.GetRegistry<T>();
            Debug.Assert(registry != null);
            Debug.Assert(registry.index < _listeners.Count);
            List<NetworkEventListener> list = _listeners[registry.index];
            if (list != null)
            {
                // While this same list is being dispatched, matches are queued instead of removed.
                // They are skipped for the rest of the dispatch and removed when it ends.
                if (list == _DispatchingListenerList)
                {
                    _DispatchingListenerRemoved.AddRange(list.Where((NetworkEventListener l) => { return l.eventHandler.Target == target; }));
                }
                else
                {
                    // Matching is by reference to the handler's target object. Static handlers
                    // have a null target, so passing null matches them.
                    list.RemoveAll((NetworkEventListener l) => { return l.eventHandler.Target == target; });
                    if (list.Count == 0)
                    {
                        _listeners[registry.index] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a single event handler.
        /// Does nothing if no event handler exists.
        /// </summary>
        public void RemoveListener<T>(EventHandler<EventArgs> eventHandler)
            where T : NetworkEvent
        {
            NetworkEventRegistry registry = NetworkEventRegistry.GetRegistry<T>();
            Debug.Assert(registry != null);
            Debug.Assert(registry.index < _listeners.Count);
            List<NetworkEventListener> list = _listeners[registry.index];
            if (list != null)
            {
                if (list == _DispatchingListenerList)
                {
                    _DispatchingListenerRemoved.AddRange(list.Where((NetworkEventListener l) => { return l.eventHandler == eventHandler; }));
                }
                else
                {
                    // Delegate equality matches the same target and method, so every listener with
                    // that handler is removed, including duplicates added more than once.
                    list.RemoveAll((NetworkEventListener l) => { return l.eventHandler == eventHandler; });
                    if (list.Count == 0)
                    {
                        // An empty list is replaced by null, so Dispatch skips the slot.
                        _listeners[registry.index] = null;
                    }
                }
            }
        }
    }
}
