/*
 * Base class for the states that Machine runs. Subclasses override Update to return a Result that
 * continues, stops or moves to another state, and override TransitionIn and TransitionOut for
 * entry and exit work. Machine calls the internal wrappers, which set and clear the owning machine
 * and raise OnTransitionIn and OnTransitionOut after the overrides run. Result is a small value
 * type built through its static helpers.
 */
using System;

namespace Bellanor
{
	public class State
		: Disposable
	{
		public struct Result
		{
			public enum ResultType
			{
				/// <summary>
				/// Unknown is the default value, so a Result built without one of the helpers makes
				/// Machine.Update throw.
				/// </summary>
				Unknown,
				Continue,
				Stop,
				TransitionTo,
			}
			
			private ResultType _type;
			private State _transitionToState;
			private bool _updateAfterTransition;
			
			public ResultType type
			{
				get {return _type;}
			}
			
			public State transitionToState
			{
				get {return _transitionToState;}
			}

			public bool updateAfterTransition
			{
				get {return _updateAfterTransition;}
			}
			
			public static Result Continue
			{
				// Continue and Stop leave the transition state null and updateAfterTransition
				// false.
				get { return new Result() { _type = ResultType.Continue}; }
			}
			
			public static Result Stop
			{
				get { return new Result() { _type = ResultType.Stop}; }
			}
			
			public static Result TransitionTo(State state)
			{
				// By default, the new state's Update runs immediately after the transition.
				return TransitionTo(state, true);
			}
			
			public static Result TransitionTo(State state, bool updateAfterTransition)
			{
				return new Result()
				{
					_type = ResultType.TransitionTo, 
					_transitionToState = state, 
					_updateAfterTransition = updateAfterTransition
				};
			}
			
			public static Result TransitionTo<T>()
				where T : State, new()
			{
				return TransitionTo<T>(true);
			}
			
			public static Result TransitionTo<T>(bool updateAfterTransition)
				where T : State, new()
			{
				State state = new T();
				return TransitionTo(state, updateAfterTransition);
			}
		}

		public class EventArgs
			: System.EventArgs
		{
			private State _State;
			
			internal EventArgs(State state)
			{
				_State = state;
			}
			
			public State State
			{
				get {return _State;}
			}
		}

		public class EventArgsTransitionIn
			: EventArgs
		{
			private State _Previous;
			
			internal EventArgsTransitionIn(State state, State previous)
				: base(state)
			{
				_Previous = previous;
			}
			
			public State Previous
			{
				get { return _Previous; }
			}
		}
		
		public class EventArgsTransitionOut
			: EventArgs
		{
			private State _Next;

			internal EventArgsTransitionOut(State state, State next)
				: base(state)
			{
				_Next = next;
			}

			public State Next
			{
				get { return _Next; }
			}
		}
		
		public event EventHandler<EventArgsTransitionIn>  OnTransitionIn;
		public event EventHandler<EventArgsTransitionOut> OnTransitionOut;
		
		public Machine Machine
		{
			get { return _Machine; }
		}
		
		~State()
		{
		}

		public string Name
		{
			get
			{
				// Uses the runtime type name, so each subclass reports its own class name.
				return GetType().Name;
			}
		}

		public State()
		{
		}
		
		public override string ToString()
		{
			return Json.Construct(
				"Name", Name,
				"Machine", Machine != null ? Machine.name : null);
		}
		
		protected virtual Result Update()
		{
			// The default keeps the state running until something else transitions or stops the
			// machine.
			return Result.Continue;
		}
		
		internal Result InternalUpdate()
		{
			return this.Update();
		}
		
		protected virtual void TransitionIn(State previous)
		{
		}
		
		internal void InternalTransitionIn(Machine machine, State previous)
		{
			// A state can belong to only one machine at a time; entering while still attached
			// fails the assert.
			Debug.Assert(_Machine == null);
			// Set before the override runs, so TransitionIn can already use Machine.
			_Machine = machine;
			TransitionIn(previous);
			
			Utils.Fire(OnTransitionIn, this, new EventArgsTransitionIn(this, previous));
		}
		
		protected virtual void TransitionOut(State next)
		{
		}
		
		internal void InternalTransitionOut(State next)
		{
			// Machine stays set during TransitionOut and its event, and is cleared only
			// afterwards.
			TransitionOut(next);
			Utils.Fire(OnTransitionOut, this, new EventArgsTransitionOut(this, next));
			
			_Machine = null;
		}
		
		protected Machine _Machine;
	}
}
