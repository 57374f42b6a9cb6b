/*
 * Finite-state machine that owns one current State at a time. TransitionTo fires onStart on the
 * first entry, then onStateChange. It takes the old state out, brings the new one in, fires
 * onStateChanged, disposes the old state and, by default, runs Update once. Update asks the
 * current state for a Result and then continues, stops or transitions, so several transitions can
 * chain inside one call. Stop and Dispose take the current state out and dispose it. Setting
 * logEnable attaches a Log helper that subscribes to the machine's events and writes them to the
 * Fsm log category.
 */
using System;

namespace Bellanor
{
	public class Machine
		: Disposable
	{
		public class EventArgs
			: System.EventArgs
		{
			private Machine _machine;
			private State   _state;
			
			internal EventArgs(Machine machine, State state)
			{
				_machine = machine;
				_state   = state;
			}
			
			public Machine machine
			{
				get {return _machine;}
			}

			public State state
			{
				get {return _state;}
			}
			
			public override string ToString()
			{
				return Json.Construct(
					"Machine", _machine,
					"State", _state);
			}
		}

		
		public class EventArgsStateChange
			: System.EventArgs
		{
			private Machine _machine;
			private State   _previous;
			private State   _next;
			
			internal EventArgsStateChange(Machine machine, State previous, State next)
			{
				_machine  = machine;
				_previous = previous;
				_next     = next;
			}
			
			public Machine machine
			{
				get {return _machine;}
			}
			
			public State previous
			{
				get {return _previous;}
			}
			
			public State next
			{
				get {return _next;}
			}
			
			public override string ToString()
			{
				return Json.Construct(
					"Machine", _machine,
					"Previous", _previous,
					"Next", _next);
			}
		}

		public event EventHandler<EventArgs> onStart;
		public event EventHandler<EventArgs> onStop;
		public event EventHandler<EventArgsStateChange> onStateChange;
		public event EventHandler<EventArgsStateChange> onStateChanged;
		public event EventHandler<EventArgs> onDisposeMachine;
		
		public string name { get { return _name; }}
		
		/// <summary>
		/// Started means a current state exists; Stop clears it.
		/// </summary>
		public bool started
		{
			get {return _state != null;}
		}
		
		public State state 
		{
			get {return _state;}
		}
		
		public float timer 
		{
			get {return _timer;}
		}
		
		public override string ToString()
		{
			string log = Json.Construct(
				"Name", name,
				"Started", started,
				"Timer", timer,
				"Current", state);

			return log;
		}

		public Machine(string name)
		{
			_name = name;
		}
		
		public void TransitionTo<T>() where T : State, new()
		{
			this.TransitionTo<T>(true);
		}
		
		public void TransitionTo<T>(bool updateAfterTransition) where T : State, new()
		{
			// Each call creates a fresh state instance of type T.
			T state = new T();
			TransitionTo(state, updateAfterTransition);
		}
		
		public void TransitionTo(State state)
		{
			TransitionTo(state, true);
		}
		
		public void TransitionTo(State state, bool updateAfterTransition)
		{
			// A null state fails the assert, which throws before anything changes.
			Debug.Assert(state != null);
            
			if(!started)
			{
				_timer = 0;
				// onStart receives the incoming state, and _timer is reset only here, on the first
				// entry.
				Utils.Fire(onStart, this, new EventArgs(this, state));
			}

			State previousState = _state;
			// onStateChange fires before the old state leaves, so its handlers still see the old
			// state attached.
			Utils.Fire(onStateChange, this, new EventArgsStateChange(this, previousState, state));
			
			// The old state leaves first, with the new state as its target; this also clears its
			// machine reference.
			if(previousState != null)
				previousState.InternalTransitionOut(state);
			
			_state = state;
			// InternalTransitionIn asserts that the state has no machine, so a state still
			// attached to a machine cannot be entered.
			_state.InternalTransitionIn(this, previousState);
			
			Utils.Fire(onStateChanged, this, new EventArgsStateChange(this, previousState, state));
			
			if(previousState != null)
			{
				// Disposed only after onStateChanged, so handlers can still read the previous
				// state.
				previousState.Dispose();
				previousState = null;
			}
			
			if(updateAfterTransition)
			{
				// Runs the new state's Update at once; if that returns another TransitionTo, this
				// method is called again recursively, so a long chain of transitions deepens the
				// call stack.
				Update();
			}
		}

		public void Update()
		{
			// Calling Update before the first transition or after Stop fails the assert.
			Debug.Assert(started);
			
			State.Result result = _state.InternalUpdate();
			
			switch (result.type)
			{
			case State.Result.ResultType.Continue:
				break;
			case State.Result.ResultType.Stop:
				Stop();
				break;
			case State.Result.ResultType.TransitionTo:
				TransitionTo(result.transitionToState, result.updateAfterTransition);
				break;
				
			// Reached for ResultType.Unknown, which is what a default-constructed Result holds; it
			// throws.
			default:
				Debug.Exception("Bad execution return value {0}", result);
				break;
			}
		}
		
		public void Stop()
		{
			if(started)
			{
				// The state leaves with a null next state, onStop still sees it as current, and
				// only then is it disposed.
				_state.InternalTransitionOut(null);
				Utils.Fire(onStop, this, new EventArgs(this, state));
				_state.Dispose();
				_state = null;
			}
		}
		
		public bool InIn<T>()
			where T : State
		{
			// False when stopped; otherwise true if the current state is T or derives from T.
			return _state != null && _state as T != null;
		}
		
		public T GetState<T>()
			where T : State
		{
			// Null when stopped or when the current state is not a T.
			return _state as T;
		}
		
		private string _name;
		private State  _state;
		private float  _timer;

		protected override void Dispose(bool diposing)
		{
			if(diposing)
			{
				// Stop runs before onDisposeMachine, and the log is detached only afterwards, so
				// the log can still record the dispose event.
				Stop();
				Utils.Fire(onDisposeMachine, this, new EventArgs(this, null));
				logEnable = false;
			}
			
			base.Dispose(diposing);
		}
		
		public bool logEnable
		{
			get { return _log != null; }
			
			set
			{
				if(value)
				{
					if(_log == null)
					{
						// Only one Log exists at a time; setting true again keeps the existing
						// one.
						_log = new Log(this);
					}
				}
				else
				{
					if(_log != null)
					{
						_log.Dispose();
						_log = null;
					}
				}
			}
		}
		
		private class Log : Disposable
		{
			private Machine _machine;
			
			public Log(Machine machine)
			{
				_machine = machine;
				
				// These subscriptions link the Log to the machine; its Dispose removes them.
				_machine.onDisposeMachine += Machine_OnDispose;
				_machine.onStart += Machine_OnStart;
				_machine.onStateChange += Machine_OnStateChange;
				_machine.onStop += Machine_OnStop;
			}

			private void LogEvent(string evt)
			{
				LogEvent(evt, string.Empty);
			}
			
			private void LogEvent(string evt, string msg)
			{
				Logger.Log(LogCategory.Fsm, "{0}.{1} {2}", _machine.name, evt, msg);
			}

			private void Machine_OnStop(object sender, EventArgs e)
			{
				LogEvent("OnStop");
			}
			
			private void Machine_OnStateChanged(object sender, EventArgsStateChange e)
			{
				LogEvent("OnStateChanged", e.next.Name);
			}

			private void Machine_OnStateChange(object sender, EventArgsStateChange e)
			{
				LogEvent("OnStateChange", e.next.Name);
			}

			private void Machine_OnStart(object sender, EventArgs e)
			{
				LogEvent("OnStart");
			}
			
			private void Machine_OnDispose(object sender, EventArgs e)
			{
				LogEvent("OnDispose");
			}
			
			protected override void Dispose(bool diposing)
			{
				if(diposing)
				{
					_machine.onDisposeMachine -= Machine_OnDispose;
					_machine.onStart          -= Machine_OnStart;
					_machine.onStateChange    -= Machine_OnStateChange;
					_machine.onStateChanged   -= Machine_OnStateChanged;
					_machine.onStop           -= Machine_OnStop;
				}
				
				base.Dispose(diposing);
			}

		}
		
		private Log _log;
		
	}
}
