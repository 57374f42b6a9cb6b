/*
 * Implements a change-notification system in which an object's public `Callback`-typed fields
 * (`Field<T>`, `FieldList<T>`, `FieldTime`, `FieldAction`) report their changes through one
 * `CallbackContext` per owning object. The context finds those fields by reflection, creates and
 * binds them, and for each change first raises the object-wide `onChanges`, then each member's own
 * handler, then forwards the batch to the parent member that holds the object. Between
 * `BeginUpdate` and `EndUpdate`, changes are queued and delivered as a single batch. The file also
 * holds `Cookie`, a wrapper over `PlayerPrefs` that wipes stale data when its stored version
 * differs, and `CrashHandler`, which filters error logs, shows error dialogs and sends one crash
 * report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

using UnityEngine;

namespace Bellanor {

/// <summary>
/// Base for every observable member: after `Bind`, each change is wrapped in a `CallbackArg` and
/// sent to the owning context, which later calls back `TriggerOnChange` or `TriggerOnChildsEvent`.
/// </summary>
public class Callback {
	// Internal property
	protected CallbackDescriptor _descriptor;
	public CallbackDescriptor descriptor { get { return _descriptor; } }

	// Internal property
	protected CallbackContext _context;
	public CallbackContext context { get { return _context; } }

	public event EventHandler<CallbackArg> onChange;
	/// <summary>
	/// Passed as the arg's member handler; the context invokes it with itself as sender, so the
	/// sender is ignored and `this` member is reported instead.
	/// </summary>
	protected void TriggerOnChange(object sender, CallbackArg e) {
		Utils.Fire(onChange, this, e);
	}

	public event EventHandler<CallbackArg> onChildChange;
	/// <summary>
	/// Reached when an object stored in this member reports its own batch of changes through
	/// `FireChangeToParent`.
	/// </summary>
	protected void TriggerOnChildsEvent(object sender, CallbackArg e) {
		Utils.Fire(onChildChange, this, e);
	}

	/// <summary>
	/// Bind must have run first, since the descriptor is only set there.
	/// </summary>
	public int id { get { return _descriptor.id; } }

	// For internal
	public void Bind(CallbackContext context, CallbackDescriptor descriptor) {
		// Called only by the owning `CallbackContext` constructor, which creates the member and
		// binds it in the same step.
		_context = context;
		_descriptor = descriptor;
	}

	/// <summary>
	/// Stamps the descriptor so that listeners of the object-wide `onChanges` can tell which member
	/// changed.
	/// </summary>
	protected void Fire(CallbackArg arg) {
		arg.descriptor = _descriptor;
		_context.Fire(arg);
	}

	/// <summary>
	/// Detaches a value that is leaving this member, so its later changes no longer bubble up
	/// through here.
	/// </summary>
	protected void UnregisterParentCallback(object value) {
		if (value != null && value is ICallbackObject) {
			(value as ICallbackObject).callbackContext.parentCallback = null;
		}
	}

	/// <summary>
	/// Makes this member the parent of a nested callback object; an object can have only one
	/// parent, so the last member to store it wins.
	/// </summary>
	protected void RegisterParentCallback(object value) {
		if (value != null && value is ICallbackObject) {
			(value as ICallbackObject).callbackContext.parentCallback = this;
		}
	}

	/// <summary>
	/// Re-wraps a child object's whole batch as one `ChildCallbackArg` in this member's owning
	/// context, so it is queued or fired like any local change and can keep bubbling upward.
	/// </summary>
	public void FireChangeToParent(CallbackArgs callbackArgs) {
		var arg = new ChildCallbackArg(TriggerOnChildsEvent, callbackArgs);
		arg.descriptor = _descriptor;
		_context.Fire(arg);
	}
}

/// <summary>
/// One change record: `obj` and `descriptor` are filled in when the change is fired, and
/// `onCallbackEvent` is the member handler the context calls after the object-wide event.
/// </summary>
public class CallbackArg : EventArgs {
	// The callback object
	ICallbackObject _obj;
	public ICallbackObject obj { get { return _obj; } set { _obj = value; } }

	CallbackDescriptor _descriptor;
	public CallbackDescriptor descriptor { get { return _descriptor; } set { _descriptor = value; } }

	public int id { get { return _descriptor.id; } }

	// For internal, not visible for user
	internal EventHandler<CallbackArg> onCallbackEvent;

	/// <summary>
	/// Internal constructor, so only the callback types in this assembly create args.
	/// </summary>
	internal CallbackArg(EventHandler<CallbackArg> onMemberEvent) {
		this.onCallbackEvent = onMemberEvent;
	}
}

/// <summary>
/// Carries a nested object's batch up to the member that holds it.
/// </summary>
public class ChildCallbackArg : CallbackArg {
	CallbackArgs _callbackArgs;
	public CallbackArgs callbackArgs { get { return _callbackArgs; } }

	// For internal
	internal ChildCallbackArg(EventHandler<CallbackArg> onMemberEvent, CallbackArgs callbackArgs) : base(onMemberEvent){
		_callbackArgs = callbackArgs;
	}
}

// An array of callback arg
public class CallbackArgs : EventArgs, IEnumerable, IEnumerable<CallbackArg> {
	/// <summary>
	/// The batch handed to listeners; `count` is 0 only if built from an empty array, which
	/// `FireNow` never does.
	/// </summary>
	CallbackArg[] _eventsArgs;

	IEnumerator IEnumerable.GetEnumerator() {
		return _eventsArgs.GetEnumerator();
	}
	
	// Direct access
	public CallbackArg this[int index] { get { return _eventsArgs[index]; } }
	
	public int count { get { return _eventsArgs.Length; } }
		
	// IEnumerable
	public IEnumerator<CallbackArg> GetEnumerator() {
		// The array enumerator is non-generic, so `Cast` adapts it to `IEnumerator<CallbackArg>`.
		return _eventsArgs.Cast<CallbackArg>().GetEnumerator();
	} 
	
	// For internal
	internal CallbackArgs(params CallbackArg[] eventsArgs) {
		_eventsArgs = eventsArgs;
	}
}

// Information for a callback member
public class CallbackDescriptor {
	MemberInfo _memberInfo;
	public MemberInfo memberInfo { get { return _memberInfo; } }
	
	int _id;
	public int id { get { return _id; } }
	
	/// <summary>
	/// Created once per field per type; ids come from a process-wide counter and so are unique
	/// across all types.
	/// </summary>
	public CallbackDescriptor(MemberInfo memberInfo, int id) {
		_memberInfo = memberInfo;
		_id = id;
	}

	/// <summary>
	/// Assumes the member is a field; returns null when the field's current value is not a `T`.
	/// </summary>
	public T GetMember<T>(System.Object obj) where T : Callback {
		FieldInfo fieldInfo = memberInfo as FieldInfo;
		var value = fieldInfo.GetValue(obj);
		return value as T;
	}
}

/// <summary>
/// Ready-made base: deriving from it creates and binds every public `Callback` field during
/// construction.
/// </summary>
public class CallbackObject : ICallbackObject {
	CallbackContext _callbackContext;
	public CallbackContext callbackContext { get { return _callbackContext; } }
		
	public CallbackObject() {
		// In C#, derived field initializers run before this base constructor, so a derived
		// `Callback` field must be declared without an initializer or it will reach the non-null
		// branch of the context constructor and not be bound.
		_callbackContext = new CallbackContext(this);
	}
}

// Per object context
public class CallbackContext {
	// Per object instance context
	public event EventHandler<CallbackArgs> onChanges;

	/// <summary>
	/// The owner, stamped into every arg and used as the sender of `onChanges`.
	/// </summary>
	ICallbackObject _obj;

	// Per object type context
	List<CallbackDescriptor> _descriptors;
	/// <summary>
	/// This list is shared by every instance of the same type through the static cache and must not
	/// be changed.
	/// </summary>
	public IEnumerable<CallbackDescriptor> descriptors { get { return _descriptors; } }

	// Per type static context
	static Dictionary<Type, List<CallbackDescriptor>> _typeDescriptors = new Dictionary<Type, List<CallbackDescriptor>>();
	/// <summary>
	/// Next id to hand out, starting at 1. For example, if the first type registered has two
	/// callback fields they get ids 1 and 2, and the next type's first field gets 3.
	/// </summary>
	static int _memberId = 1;
	
	
	/// <summary>
	/// Only the outermost `BeginUpdate` sets this; it is reset to true when the outermost scope
	/// ends.
	/// </summary>
	bool _fireUpdate;
	// See BeginUpdate and EndUpdate
	int _scopeCount;
	List<CallbackArg> _scopeEvents;
	/// <summary>
	/// A scope is open exactly while the queue list exists, from the outermost `BeginUpdate` to the
	/// matching `EndUpdate`.
	/// </summary>
	public bool updateScoped { get { return _scopeEvents != null; } }

	Callback _parentCallback;
	/// <summary>
	/// Set by the member of another object that currently holds this object; null for a top-level
	/// object.
	/// </summary>
	public Callback parentCallback
	{
		set
		{
			_parentCallback = value;
		}
		get { return _parentCallback; }
	}

	// Only use for Callback instance
	internal void Fire(CallbackArg evt) {
		// The owner is stamped here, so members never need a reference to it.
		evt.obj = _obj;

		if (updateScoped) {
			_scopeEvents.Add(evt);
		} else {
			FireNow(evt);
		}
	}
	

	
	/// <summary>
	/// Dispatch order is fixed: the object-wide event first with the whole batch, then each arg's
	/// member handler in queue order, then the parent.
	/// </summary>
	void FireNow(params CallbackArg[] evts) {
		// An update scope that recorded nothing ends here without raising any event.
		if (evts.Length == 0)
			return;

		var args = new CallbackArgs(evts);

		// Fire object instance event
		Utils.Fire(onChanges, _obj, args);

		// Fire class member Callback
		// Assume that for each MemberInfo, there is a EventArg
		foreach (var evt in args) {
			// Args built by members always carry a handler, but the check keeps args without one
			// from failing.
			if (evt.onCallbackEvent != null)
				evt.onCallbackEvent(this, evt);
		}

		// The parent receives the same batch after all local listeners, so a change in a deeply
		// nested object climbs one level per context.
		if (parentCallback != null)
			parentCallback.FireChangeToParent(args);
	}
	

	public void BeginUpdate() { BeginUpdate(true); } // The events will be fired at the end of the update.

	/// <summary>
	/// Scopes nest and only the outermost flag counts. For example, `BeginUpdate(false)`,
	/// `BeginUpdate(true)`, `EndUpdate`, `EndUpdate` moves the count 0→1→2→1→0, and the queued
	/// events are dropped because the outer call passed false.
	/// </summary>
	public void BeginUpdate(bool fireUpdate) { // If false, no events be fired.
		// Top-level, initialize the scope
		if (_scopeCount == 0)
		{
			_fireUpdate = fireUpdate; // Keep track of the fire event or not
			_scopeEvents = new List<CallbackArg> ();
		}
		_scopeCount ++;
	}

	public void EndUpdate() {
		// Each `BeginUpdate` must be paired with exactly one `EndUpdate`.
		_scopeCount --;
		Debug.Assert (_scopeCount >= 0, "Too many EndUpdate for BeginUpdate on {0}", _obj);

		if (_scopeCount == 0) { // End of the top-level
			if (_fireUpdate) { // If the fire event, we will send them
				// The whole scope goes out as one `CallbackArgs`, so `onChanges` runs once per
				// scope rather than once per change.
				FireNow(_scopeEvents.ToArray()); // Fire now at the end of update
			}
			_scopeEvents = null; // Remove the events
			_fireUpdate = true; // Default to fire
		}
	}
	
	/// <summary>
	/// Runs during construction of the owner, so the members exist by the time derived constructor
	/// bodies run.
	/// </summary>
	public CallbackContext(ICallbackObject obj) {
		_fireUpdate = true; // Default to fire
		_obj = obj;

		Type type = obj.GetType();

		// Descriptors are built only for the first instance of each runtime type, so all instances
		// of a type share the same ids.
		if (!_typeDescriptors.TryGetValue(type, out _descriptors)) {

			_descriptors = new List<CallbackDescriptor>();
			// `FlattenHierarchy` with `Instance` still returns inherited public instance fields,
			// so callback fields declared in base classes are included.
			FieldInfo[] fieldInfos = type.GetFields(BindingFlags.Instance 
				| BindingFlags.Public | BindingFlags.FlattenHierarchy);
			foreach (FieldInfo fieldInfo in fieldInfos) {

				// `IsSubclassOf` is strict: a field declared as exactly `Callback` is skipped,
				// while any subclass such as `Field<int>` is included.
				if (fieldInfo.FieldType.IsSubclassOf(typeof(Callback))) {
					var info = new CallbackDescriptor(fieldInfo, _memberId++);
					_descriptors.Add(info);
				}
			}
			_typeDescriptors.Add(type, _descriptors);
		}

		foreach (var descriptor in _descriptors) {
			if (descriptor.memberInfo is FieldInfo) {
				var fieldInfo = descriptor.memberInfo as FieldInfo;
				var value = fieldInfo.GetValue(obj);

				// Only empty fields are created and bound; a field that already holds an instance
				// is passed to `Debug.Exception` and is neither bound nor replaced.
				if (value == null) {
					value = Reflection.CreateInstance(fieldInfo.FieldType);
					Callback callback = value as Callback;
					callback.Bind(this, descriptor);
					fieldInfo.SetValue(obj, value);
				}
				else {
					Debug.Exception("Support field reference");
				}
			}
		}
	}
}

/// <summary>
/// Change record for single-value fields; `FireChangeEvent` sends it with both values equal.
/// </summary>
public class FieldArg : CallbackArg {
	object _oldValue;
	public object valueOld { get { return _oldValue; } }
	
	object _newValue;
	public object valueNew { get { return _newValue; } }

	// Constructor
	internal FieldArg(EventHandler<CallbackArg> onMemberEvent, object newValue, object oldValue) : base(onMemberEvent) {
		_newValue = newValue;
		_oldValue = oldValue;
	}
}

/// <summary>
/// Untyped access used where the value type is not known statically, for example when filling
/// fields from loosely typed data.
/// </summary>
abstract public class Field : Callback {
	public abstract bool TrySetValue(object value);
	public abstract object GetValue();

	protected Field() {}

	public FieldInfo FieldInfo { get { return _descriptor.memberInfo as FieldInfo; } }
}

/// <summary>
/// Typed value member that raises `onChange` only when the value really changes.
/// </summary>
public class Field<T> : Field {
	T _value;

	public Field() {}
	
	// To get or set value
	public T value
	{
		get { return _value; }
		set { Set(value);  }
	}

	public T Get() {
		return _value;
	}

	public void Set(T value) {
		// `object.Equals` compares by value, so setting an equal value, or null over null, fires
		// nothing.
		if (object.Equals(_value, value)) 
			return;

		var oldValue = _value;
		
		_value = value;
		
		// The event is fired, or queued, before the parent links move, so a handler still sees the
		// old value attached to this member.
		Fire(new FieldArg(TriggerOnChange, value, oldValue));

		// For callback objects this moves the parent link from the old value to the new one, so
		// only the current value bubbles changes up through this field.
		UnregisterParentCallback(oldValue);
		RegisterParentCallback(value);
	}
	
	/// <summary>
	/// Forces a notification without a change, with old and new both equal to the current value.
	/// </summary>
	public void FireChangeEvent() {
		Fire(new FieldArg(TriggerOnChange, value, value));
	}

	// User might override
	public override bool TrySetValue(object value) {
		try {
			// Null is mapped to zero for `long` and `double` so clearing those fields succeeds.
			if (value == null) {
				if (typeof(T) == typeof(Int64)) {
					value = 0L;
				} else if (typeof(T) == typeof(double)) {
					value = 0.0;
				}
			}

			// For example, "42" converts to 42 for `Field<int>`. Null with any other value type,
			// or a value that does not implement `IConvertible`, throws `InvalidCastException`,
			// and the method returns false.
			object value2 = Convert.ChangeType(value, typeof(T));
			if (value2 != null) {
				Set((T)value2);
			}
			else if (value == null)
			{
				// Only reachable for reference-type `T` given null, which clears the field.
				Set(default(T));
			}
			else {
				// Error? the conversion isn't correct
				return false;
			}
			return true;
		}
		catch(InvalidCastException) {
			return false;
		}
		catch(NullReferenceException) {
			return false;
		}
	}

	public override object GetValue () {
		return value;
	}

	public override string ToString() {
		// A field holding null returns a null string.
		if (_value == null) return null;
		return _value.ToString();
	}

	public static implicit operator T(Field<T> o) {
		return o._value;
	}
}

/// <summary>
/// Records the sender and arguments of one action call until the context dispatches it.
/// </summary>
public class FieldActionArg : CallbackArg {
	object _sender;
	public object sender { get { return _sender; } }
	
	EventArgs _args;
	public EventArgs args { get { return _args; } }

	internal FieldActionArg(EventHandler<CallbackArg> onMemberEvent, object sender, EventArgs args) : base(onMemberEvent) {
		_sender = sender;
		_args = args;
	}
}

/// <summary>
/// Event-like member: calls go through the context, so they are batched by update scopes, seen by
/// `onChanges` and passed to parents, but never raise this member's `onChange`.
/// </summary>
public class FieldAction<T> : Callback where T : EventArgs {
	// The event handler. User can add to the trigger method
	public event EventHandler<T> onTrigger;
	
	/// <summary>
	/// Registered as the arg's member handler; it restores the original sender and arguments before
	/// raising `onTrigger`.
	/// </summary>
	void OnMemberEvent(object sender, CallbackArg e) {
		var args = e as FieldActionArg;
		Utils.Fire(onTrigger, args.sender, args.args as T);
	}
	
	/// <summary>
	/// Public overload beside the base `Fire(CallbackArg)`; it only builds the arg and leaves
	/// delivery to the context.
	/// </summary>
	public void Fire(object sender, T args) {
		Fire(new FieldActionArg(OnMemberEvent, sender, args));
	}

	public override string ToString()
	{
		return string.Format ("Trigger<{0}>", typeof(T).Name);
	}
}

/// <summary>
/// Parameterless action; each call sends a fresh, empty `EventArgs`.
/// </summary>
public class FieldAction : FieldAction<EventArgs> {
	// Local Procedure Call
	public void Fire(object sender) {
		Fire(sender, new EventArgs());
	}

	public override string ToString()
	{
		return "Trigger";
	}
}

/// <summary>
/// Base for list change records, so listeners can tell list changes apart with a single type test.
/// </summary>
public class FieldListArg : CallbackArg {
	internal FieldListArg(EventHandler<CallbackArg> onMemberEvent) : base(onMemberEvent) {}
}

public class FieldListReplacedArg : FieldListArg {
	int _index;
	public int index { get { return _index; } }
	
	object _oldValue;
	public object oldValue { get { return _oldValue; } }
	
	object _newValue;
	public object newValue { get { return _newValue; } }
	
	internal FieldListReplacedArg(EventHandler<CallbackArg> onMemberEvent, int index, object newValue,
		object oldValue) : base(onMemberEvent) {
		_index = index;
		_newValue = newValue;
		_oldValue = oldValue;
	}
}

public class FieldListInsertedArg : FieldListArg {
	int _index;
	public int index { get { return _index; } }

	object _newValue;
	public object newValue { get { return _newValue; } }
	
	internal FieldListInsertedArg(EventHandler<CallbackArg> onMemberEvent, int index, object newValue) : base(onMemberEvent) {
		_index = index;
		_newValue = newValue;
	}
}

public class FieldListRemoveArg : FieldListArg {
	int _index;
	public int index { get { return _index; } }

	object _oldValue;
	public object oldValue { get { return _oldValue; } }
	
	internal FieldListRemoveArg(EventHandler<CallbackArg> onMemberEvent, int index, object oldValue) : base(onMemberEvent) {
		_index = index;
		_oldValue = oldValue;
	}
}

/// <summary>
/// Sent once after `UpdateFrom` in place of per-element events, since the whole list was rebuilt.
/// </summary>
public class CallbackUpdatedFromArg : FieldListArg {
	internal CallbackUpdatedFromArg(EventHandler<CallbackArg> onMemberEvent) : base(onMemberEvent) {}
}

/// <summary>
/// Observable list: every change made through this wrapper fires an indexed change record and keeps
/// parent links for callback-object elements.
/// </summary>
public class FieldList<T> : Callback, System.Collections.IEnumerable, IFieldList, IList<T>
{
	private List<T> _list = new List<T>();

	public FieldList() {}

	IEnumerator IEnumerable.GetEnumerator() {
		return _list.GetEnumerator();
	}

	/// <summary>
	/// Replacement fires even when the new element equals the old one, since the indexer does not
	/// compare them.
	/// </summary>
	void FireReplacedEvent(int index, T newValue, T oldValue) {
		Fire(new FieldListReplacedArg(TriggerOnChange, index, newValue, oldValue));
		UnregisterParentCallback(oldValue);
		RegisterParentCallback(newValue);
	}
	
	void FireInsertedEvent(int index, T newValue) {
		Fire(new FieldListInsertedArg(TriggerOnChange, index, newValue));
		RegisterParentCallback(newValue);
	}
	
	void FireRemovedEvent(int index, T oldValue) {
		Fire(new FieldListRemoveArg(TriggerOnChange, index, oldValue));
		UnregisterParentCallback(oldValue);
	}

	/// <summary>
	/// Public so callers can signal a wholesale change after editing elements in place.
	/// </summary>
	public void FireUpdatedFrom() {
		Fire(new CallbackUpdatedFromArg(TriggerOnChange));
	}
	
	// For internal
	public void UpdateFrom(List<object> src) {
		// Unregister parent first
		foreach (var element in _list) {
			// Every old element is detached first, because the list may be rebuilt with new or
			// reused instances.
			UnregisterParentCallback (element);
		}

		// If it's a complex type array, we may allocate new instances.
		// Otherwise, we just copy the elements.
		// So that the references may stay in the right place.

		var isNetworkObject = typeof(T).IsSubclassOf(typeof(NetworkObject));
		var isComparable = typeof(IComparable).IsAssignableFrom(typeof(T));
		var isNetworkObjectAndComparable = isNetworkObject && isComparable;

		// When `T` is a comparable network object, existing instances are reused where possible,
		// so references other code holds stay valid across updates.
		if (isNetworkObjectAndComparable) {
			// Find the instance first. If not found then only create new instance.
			List<T> list = new List<T> ();
			foreach (var element in src) {
				// Each existing item is compared with the raw source element; the first with
				// `CompareTo` equal to 0 is reused, and items that match nothing are dropped.
				var value = _list.Find ((i) => {
					return (i as IComparable).CompareTo (element) == 0;
				});
				// Creates a new `T` only when no existing item matched this source element.
				if (value == null)
					value = Activator.CreateInstance<T> ();
				(value as NetworkObject).UpdateFrom(element as Dictionary<string, object>);
				list.Add (value);
			}
			_list = list;
		} else {
			// Otherwise the list is rebuilt in place: network objects are created fresh from their
			// dictionaries, and plain elements are cast directly.
			_list.Clear ();
			foreach (var element in src) {
				if (isNetworkObject) {
					var value = Activator.CreateInstance<T> ();
					(value as NetworkObject).UpdateFrom(element as Dictionary<string, object>);
					_list.Add(value);
				} else {
					_list.Add((T)element);
				}
			}
		}

		// Register parent after finish adding everything into the list
		foreach (var element in _list) {
			// Links are restored only after the list is final, so reused and new items both end up
			// parented to this list.
			RegisterParentCallback (element);
		}
		
		FireUpdatedFrom();
	}
	
	public int IndexOf(T item) {
        return _list.IndexOf(item);
    }

    public void Insert(int index, T item) {
		_list.Insert(index, item);
		FireInsertedEvent(index, item);
	}

    public void RemoveAt(int index) {
		// The element is read before removal so the event can report it.
		var oldValue = _list[index];
		_list.RemoveAt(index);
		FireRemovedEvent(index, oldValue);
	}

    public T this[int index] {
        get {
            return _list[index];
        }
        set {
			// The old value is captured before it is overwritten so listeners and the parent
			// unlinking receive it.
			var oldValue = _list[index];
			_list[index] = value;

			FireReplacedEvent(index, value, oldValue);
        }
    }
	

    public void Add(T item) {
		_list.Add(item);
		// After `Add`, the new item's index is always `Count - 1`.
		FireInsertedEvent(_list.Count-1, item);
	}

    public void Clear() {
		// The list is swapped out before any events, so handlers already see an empty list. The
		// indices reported are the old positions without shifting: clearing [a, b, c] reports
		// removals at 0, 1 and 2.
		var oldList = _list;
		_list = new List<T> ();
		for (int i = 0; i < oldList.Count; i ++)
			FireRemovedEvent(i, oldList[i]);
    }

    public bool Contains(T item) {
        return _list.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex) {
        _list.CopyTo(array, arrayIndex);
    }

    public int Count {
        get {
            return _list.Count;
        }
    }

    public bool IsReadOnly {
        get {
            return false;
        }
    }

    public bool Remove(T item) {
		// The index is taken first; `List.Remove` deletes the first equal element, which is the
		// one `IndexOf` found, so the reported index matches.
		var index = _list.IndexOf(item);
		var succeed = _list.Remove(item);
		if (succeed) {
			FireRemovedEvent(index, item);
		}
		return succeed;
	}

    public IEnumerator<T> GetEnumerator() {
		foreach (T value in _list)
		{
			yield return value;	
		}
    }

	public bool IsFixedSize {
		get {
			return false;
		}
	}
}

/// <summary>
/// Countdown value: `value` is a number of seconds from the moment it was set, and the absolute
/// deadline is kept in `_time`.
/// </summary>
public class FieldTime : Field {
	public delegate void OnChangeEvent(double newValue, double oldValue);
	
	protected DateTime _time;
	protected double _value;

	public FieldTime() {}

	// To get or set value
	public double value
	{
		get { return _value; }
		set { Set(value);  }
	}
	
	public DateTime Get() {
		return _time;
	}
	
	public TimeSpan GetTimeSpan() {
		// Time remaining until the deadline, which becomes negative once it has passed.
		return _time - DateTime.Now;
	}
	
	/// <summary>
	/// Always fires, even when the value is unchanged, since the deadline moves with each call. For
	/// example, `Set(90)` at 12:00:00 gives a deadline of 12:01:30.
	/// </summary>
	public virtual void Set(double value) {
		var oldValue = _value;
		
		_value = value;
		_time = DateTime.Now.AddSeconds(value);
		
		Fire(new FieldArg(TriggerOnChange, value, oldValue));
	}
	
	// User might override
	public override bool TrySetValue(object value) {
		try {

			Set(Convert.ToDouble(value));

			return true;
		}
		catch(InvalidCastException) {
			return false;
		}
		catch(NullReferenceException) {
			return false;
		}
	}
	
	/// <summary>
	/// Returns the deadline rather than the number of seconds.
	/// </summary>
	public override object GetValue () {
		return _time;
	}
	
	public override string ToString() {
		return _time.ToString();
	}
	
	// Implicit cast to full type
	public static implicit operator double(FieldTime o) {
		return o._value;
	}

	public static implicit operator DateTime(FieldTime o) {
		return o._time;
	}
}

/// <summary>
/// Variant where `value` is milliseconds since 1970-01-01 instead of seconds from now.
/// </summary>
public class FieldTimeMillisecond : FieldTime {
	public override void Set(double value) {
		if (!object.Equals(_value, value)) {
			var oldValue = _value;

			_value = value;

			// The epoch `DateTime` has unspecified kind, which `ToLocalTime` treats as UTC. For
			// example, 86400000 gives 1970-01-02 00:00 UTC, shown in local time.
			_time = new DateTime (1970, 1, 1).AddMilliseconds(value).ToLocalTime();

			Fire(new FieldArg(TriggerOnChange, value, oldValue));
		}
	}
}

/// <summary>
/// Thin wrapper over `PlayerPrefs` that also holds the shared key names.
/// </summary>
public class Cookie {
	// MessgeServer and WebServer may be different
	public const string server = "ccserver";
	public const string dataServer = "ccdataserver";
	public const string chatServer = "ccchatserver";

	public const string promocode = "promocode";

	public const string language = "language";
	
	const string versionkey = "cookieversion";
	/// <summary>
	/// Changing this constant wipes every stored preference at the next construction.
	/// </summary>
	const int version = 11;
	
	public Cookie() {
		// Missing storage reads as 0, so a fresh install, or any version mismatch, clears all
		// preferences and records the current version.
		if (GetInt(versionkey) != version) {
			DeleteAll();
			SetInt(versionkey, version);
		}
	}

	// Direct access to PlayerPref,  we can directly reference to these functions if we want
	public void DeleteAll() {
		UnityEngine.PlayerPrefs.DeleteAll();
	}
	
	public void DeleteKey(string key) {
		UnityEngine.PlayerPrefs.DeleteKey(key);
	}
	
	public float GetFloat(string key, float defaultValue = 0f) {
		return UnityEngine.PlayerPrefs.GetFloat(key, defaultValue);
	}
	
	public int GetInt(string key, int defaultValue = 0) {
		return UnityEngine.PlayerPrefs.GetInt(key, defaultValue);
	}
	
	public string GetString(string key, string defaultValue = "") {
		return UnityEngine.PlayerPrefs.GetString(key, defaultValue);
	}

	public List<string> GetStringList(string key) {
		// Lists are stored as a single JSON string; a missing key, empty text or non-array JSON
		// gives null, and non-string items become null.
		var val = UnityEngine.PlayerPrefs.GetString(key, null);
		if(String.IsNullOrEmpty(val)) return null;
		
		var list = MiniJSON.Json.Deserialize(val) as List<object>;
		if (list == null) return null;
		return list.Select(o => o as string).ToList();
	}

	public bool HasKey(string key) {
		return UnityEngine.PlayerPrefs.HasKey(key);
	}
	
	public void Flush() {
		UnityEngine.PlayerPrefs.Save();
	}
	
	public void SetFloat(string key, float value) {
		UnityEngine.PlayerPrefs.SetFloat(key, value);
	}

	public void SetInt(string key, int value) {
		UnityEngine.PlayerPrefs.SetInt(key, value);
	}
	
	public void SetString(string key, string value) {
		UnityEngine.PlayerPrefs.SetString(key, value);
	}

	public void SetStringList(string key, List<string> value) {
		// Null or empty lists delete the key instead of storing "[]", which matches the reader
		// returning null for a missing key.
		if (value != null && value.Count > 0) {
			UnityEngine.PlayerPrefs.SetString(key, MiniJSON.Json.Serialize(value));
		}
		else {
			UnityEngine.PlayerPrefs.DeleteKey(key);
		}
	}
}

	/// <summary>
	/// Watches log output for errors; development builds queue them to show as dialogs, and other
	/// builds send a single crash report to the server and analytics.
	/// </summary>
	public class CrashHandler : MonoBehaviour {
		/// <summary>
		/// Two errors shown less than this many seconds apart lead to the fatal dialog, which quits
		/// the app.
		/// </summary>
		public const float QUIT_ERROR_INTERVAL_SEC = 30;
		
		public static CrashHandler instance { get; private set; }

		/// <summary>
		/// Hooks into log history only while enabled, and exposes the active instance through
		/// `instance`.
		/// </summary>
		void OnEnable() {
			instance = this;
			Opencoding.LogHistory.LogHandler.RegisterLogCallback (AddMessage);
		}
		
		void OnDisable() {
			Opencoding.LogHistory.LogHandler.UnRegisterLogCallback (AddMessage);
			instance = null;
		}

		/// <summary>
		/// Static, so a `Disable` scope silences every instance; while it is non-zero, error logs
		/// are dropped.
		/// </summary>
		static int _disableCounter = 0;
		
		public void AddMessage(string message, string stackTrace, LogType type) {
			// Only errors, assertions and exceptions continue; plain logs and warnings are
			// ignored.
			if (type == LogType.Warning || type == LogType.Log) {
                return;
			}

			// Exceptions named after `Debug.AssertException` are skipped here.
			if (type == LogType.Exception && message.StartsWith(typeof(Debug.AssertException).Name)) {
				return;
			}
			
			if (CrashHandler._disableCounter != 0) return;
			
			// Known, harmless platform messages are recognised by prefix and never reported.
			if (message.StartsWith("Failed downloading https://graph.facebook.com")
			|| message.StartsWith("Cannot load from https://fbcdn")
			|| message.StartsWith("Default audio device was changed")
			|| message.StartsWith("Fullscreen mode can only be enabled in the web player")
			|| message.StartsWith("Could not find requested mode.")
			|| message.StartsWith("Warning: PlayerPrefs will not be saved")
			|| message.StartsWith("Exception: No such proxy method: UnityEngine.AndroidJavaRunnableProxy.toString()")
			|| message.StartsWith("<I> ")
			|| message.StartsWith("System paste buffer is not accessible in WebPlayer")
			|| message.StartsWith("Stale touch detect!")
			|| message.StartsWith("<RI> ")
			) {
				return;
			}
			
			var log = new Log(message, stackTrace, type);
			EnqueueLog (log);
		}
		
		/// <summary>
		/// Use in a `using` block to suppress crash reporting for the code inside it; scopes can
		/// nest.
		/// </summary>
		public class Disable : System.IDisposable {
			public Disable() {
				System.Threading.Interlocked.Increment(ref _disableCounter);
			}

			public void Dispose() {
				System.Threading.Interlocked.Decrement(ref _disableCounter);
			}
		}
		
		void OnGUI() {
			// Takes the next queued log whose hash is not in the skip list; the log stays current
			// until its dialog is closed.
			if (_currentLog == null) {
				_currentLog = DequeueLog ();
				while (_currentLog != null) {
					if (!_skipHashLog.Contains (_currentLog.clientHash))
						break;
					_currentLog = DequeueLog ();
				}
			}
			
			if (_currentLog != null && _lastErrorPopup == null) {
				// `_lastErrorTime` starts at -1, so the first error always gets the reload dialog.
				// For example, errors at times 100 and 120 are 20 seconds apart, which is under
				// 30, so the second one gets the quit dialog.
				var hasQuitError = _lastErrorTime != -1 && Time.time - _lastErrorTime < QUIT_ERROR_INTERVAL_SEC;

				_lastErrorTime = Time.time;
				
				if (hasQuitError) {
					// Both dialog callbacks clear the current log and popup state, optionally open
					// the help conversation, then quit the app or re-log.
					_lastErrorPopup = ErrorPopupControl.ShowDialog(string.Format("{0} ({1})", Game.instance.text.GetText("assert_body_fatal"), _currentLog.clientHash), delegate(bool report) {
						_currentLog = null;
						_lastErrorPopup = null;
						
						if (report) {
							Help.instance.onShowConversationClick();
						}
						
						Utils.Quit();
					}, true);
					_lastErrorPopup.okButton.text = Game.instance.text.GetText("assert_button_quit");
					_lastErrorPopup.reportButton.text = Game.instance.text.GetText("assert_button_report");
				} else {
					// Less severe path: after the dialog closes, the game re-logs instead of
					// quitting.
					_lastErrorPopup = ErrorPopupControl.ShowDialog(string.Format("{0} ({1})", Game.instance.text.GetText("assert_body"), _currentLog.clientHash), delegate(bool report) {
						_currentLog = null;
						_lastErrorPopup = null;

						if (report) {
							Help.instance.onShowConversationClick();
						}
						
						Game.instance.Relog();
					}, true);
					_lastErrorPopup.okButton.text = Game.instance.text.GetText("assert_button_reload");
					_lastErrorPopup.reportButton.text = Game.instance.text.GetText("assert_button_report");
				}
			}
		}

		/// <summary>
		/// Snapshot of one log entry, with a short hash shown to the user so reports can be
		/// matched.
		/// </summary>
		public class Log {
			public Log(string message, string stackTrace, LogType logType) {
				this.message = message;
				this.stackTrace = stackTrace;
				this.logType = logType;

				if (string.IsNullOrEmpty(stackTrace)) {
					// The hash is cut to 16 bits and printed in hex, so it has at most four
					// digits, and a hash whose low 16 bits are all set prints as "FFFF". It comes
					// from the stack trace when there is one, else from the message.
					clientHash = ((short)message.GetHashCode()).ToString("X");
				} else {
					clientHash = ((short)stackTrace.GetHashCode()).ToString("X");
				}
			}
			
			public string message { get; private set; }
			public string stackTrace { get; private set; }
			public LogType logType { get; private set; }

			public string clientHash { get; private set; }
		}

		Log _currentLog = null;
		/// <summary>
		/// Limits crash reports to one per instance; it is never reset in this class.
		/// </summary>
		bool _crashSended = false;
		ErrorPopupControl _lastErrorPopup = null;

		Queue<Log> _logs = new Queue<Log> ();
		object _logsLock = new object(); 
		
		/// <summary>
		/// Hashes listed here are skipped by `OnGUI` rather than shown.
		/// </summary>
		List<string> _skipHashLog = new List<string>();
		
		/// <summary>
		/// Time, in seconds, when the previous dialog was shown; -1 means no dialog has been shown
		/// yet.
		/// </summary>
		float _lastErrorTime = -1;
		
		void EnqueueLog(Log log) {
			// Only development builds queue logs, so error dialogs appear only there.
			if (Bootstrap.instance.buildSettings.IsDevVersion()) {
				lock (_logsLock) {
					_logs.Enqueue (log);
				}
			}
			
			// Outside development builds, only the first error after this instance is created is
			// sent, together with build and device details.
			if (!Bootstrap.instance.buildSettings.IsDevVersion() && !_crashSended) {
				_crashSended = true;
					
				var list = new Dictionary<string, string> ();
				list.Add ("clientHash", log.clientHash);
				list.Add ("version", Bootstrap.instance.buildSettings.GetVersion ());
				list.Add ("platform", LoadingUtils.GetTarget(Application.platform).ToString());
				if (Game.instance.ServerVersion != null) list.Add ("serverVersion", Game.instance.ServerVersion);

				list.Add ("message", log.message);
				list.Add ("stack", log.stackTrace);

				list.Add("operatingSystem", SystemInfo.operatingSystem);
				list.Add("processorType", SystemInfo.processorType);
				list.Add("deviceModel", SystemInfo.deviceModel);
				list.Add("deviceName", SystemInfo.deviceName);
				list.Add("systemMemorySize", SystemInfo.systemMemorySize.ToString());
				list.Add("graphicsDeviceName", SystemInfo.graphicsDeviceName);
				list.Add("graphicsMemorySize", SystemInfo.graphicsMemorySize.ToString());

				Game.instance.RawServerSend(Json.Construct(new object[] { "command", "ReportError", "err", list }));
				Analytics.LogAssert(Json.Construct(new object[] { "crash", list }));
			}
		}
		
		/// <summary>
		/// Takes the lock so queueing and reading the log queue never overlap.
		/// </summary>
		Log DequeueLog() {
			lock (_logsLock) {
				if (_logs.Count != 0) {
					return _logs.Dequeue ();
				}
				return null;
			}
		}
	}
}
