/*
 * Animates a double, Current, toward a target with an easing curve, using a state machine that the
 * game scheduler updates. TweenTo sends the machine to Wait when there is a delay, or straight to
 * Tween. Wait moves to Tween once the delay has passed. Tween samples the easing each frame and,
 * unless it hands over to another Wait or Tween, snaps to the target value and fires onComplete.
 * Each change of Current calls the subclass's Update.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// The members the tween states use on their target.
	/// </summary>
	public interface ITweener {
		void Init(MonoBehaviour owner, double startingValue);
		bool IsTweening { get; set; }
		double Current { get; set; }
	};

	public abstract class Tweener : ITweener {

		protected abstract void Update();
		/// <summary>
		/// NaN compares unequal to every value, so the first assignment to Current always runs
		/// Update.
		/// </summary>
		private double _current = double.NaN;
		/// <summary>
		/// A struct, so each state holds its own copy of the tween parameters.
		/// </summary>
		private struct TweenInfo {
			public ITweener target;
			public double toVal;
			public double duration;
			public TweenerEasing easing;
			public System.Action onComplete;
			public float delay;
		}

		private class Wait : State {
			float _time;
			TweenInfo _ti;

			public Wait(TweenInfo ti) {
				_ti = ti;
			}

			protected override void TransitionIn(State previous) {
				base.TransitionIn(previous);
				// IsTweening is already true during the delay, before any value changes.
				_ti.target.IsTweening = true;
			}

			protected override Result Update() {
				_time += Time.deltaTime;

				// The delay is counted in per-frame deltaTime, so Tween starts on the first frame
				// where the total reaches it.
				if (_time >=_ti.delay) {
					return Result.TransitionTo(new Tween(_ti));
				}

				return Result.Continue;
			}

		}

		private class Tween : State {
			private TweenInfo _ti;
			private double _startTime;
			private double _fromVal;

			public Tween(TweenInfo ti) {
				_ti = ti;
			}

			protected override void TransitionIn(State previous) {
				base.TransitionIn(previous);
				_ti.target.IsTweening = true;
				// Start time and start value are taken on entry, not in TweenTo. A tween that
				// replaces a running one therefore starts from the value reached mid-tween.
				_startTime = Time.time;
				_fromVal = _ti.target.Current;
			}

			protected override Result Update() {
				// Example: Linear from 0 to 100 over 2 seconds gives 25 after 0.5 seconds. After
				// the duration, Stop leads to TransitionOut, which sets the exact end value.
				if (_ti.target != null && Time.time <= _startTime + _ti.duration) {
					// Arguments: elapsed time, start value, change, duration.
					_ti.target.Current = GetEasingFunction(_ti.easing)(Time.time - _startTime, _fromVal, _ti.toVal - _fromVal, _ti.duration);
					return Result.Continue;
				}
				return Result.Stop;
			}

			protected override void TransitionOut(State next) {
				base.TransitionOut(next);

				// Snaps to the exact end value whatever the frame timing, unless a new tween takes
				// over. onComplete runs while IsTweening is still true.
				if (!(next is Tween) && !(next is Wait)) {
					_ti.target.Current = _ti.toVal;
					Utils.Fire(_ti.onComplete);
				}
				_ti.target.IsTweening = false;
			}

		}

		private Machine _machine;

		public Tweener() {
			_machine = new Machine("Tweener");
		
			// Each new instance registers for scheduler updates; UpdateFsm removes the
			// registration once the machine is idle.
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
		}

		~Tweener() {
			if (Game.instance != null) {
				Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
			}
		}

		public void Init(MonoBehaviour owner, double startingValue) {
			Current = startingValue;
		}

		public double Current {
			get {
				return _current;
			}
			set {
				// Assigning the same value does nothing, so Update runs only on real changes.
				if (_current != value) {
					_current = value;
					Update();
				}
			}
		}

		public bool IsTweening { get; set;}

		public void TweenTo(double toVal, double duration = 1, TweenerEasing easing = TweenerEasing.Linear, System.Action onComplete = null, float delay = 0)
		{
			TweenInfo ti = new TweenInfo {
				target = this,
				toVal = toVal,
				duration = duration,
				easing = easing,
				onComplete = onComplete,
				delay = delay
			};

			State toState;
			// A zero or negative delay skips Wait entirely.
			if (delay > 0) {
				toState = new Wait(ti);
			} else {
				toState = new Tween(ti);
			}
			// An idle tweener leaves the scheduler (see UpdateFsm), so a tween from idle registers
			// again; a running one is registered already.
			if (!_machine.started) {
				Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
			}
			_machine.TransitionTo(toState);
		}

		public void Stop() {
			_machine.Stop();
		}

		private void UpdateFsm() {
			if (_machine.started) {
				_machine.Update();
			} else {
				// Unregistered while idle, so that the scheduler doesn't keep a discarded tweener.
				Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
			}
		}

		public delegate double EasingFunction(double t, double b, double c, double d);

		/// <summary>
		/// Any value not listed falls back to Linear through the default label shared with the
		/// Linear case.
		/// </summary>
		public static EasingFunction GetEasingFunction(TweenerEasing easing) {
			switch (easing) {
				case TweenerEasing.Linear:
					default:
						return Linear;
				case TweenerEasing.ExpoIn:
					return ExpoEaseIn;
				case TweenerEasing.ExpoOut:
					return ExpoEaseOut;
				case TweenerEasing.ExpoInOut:
					return ExpoEaseInOut;
				case TweenerEasing.QuadEaseOut:
					return QuadEaseOut;
				case TweenerEasing.CubicEaseOut:
					return CubicEaseOut;
			}
		}

		public static double Linear(double t, double b, double c, double d) {
			return (double)c * t / d + b;
		}

		public static double ExpoEaseIn(double t, double b, double c, double d) {
			// At t = 0 the formula would give about c/1024 above b rather than b, so that case
			// returns b exactly.
			return (t == 0) ? (double)b : (double)c * Math.Pow(2, 10 * (t / d - 1)) + b;
		}

		public static double ExpoEaseOut(double t, double b, double c, double d) {
			// At or past d it returns exactly b + c, since the formula never quite reaches it.
			return (t >= d) ? b + c : c * (-Math.Pow(2, (-10 * t / d)) + 1) + b;
		}

		/// <summary>
		/// The first half runs ExpoEaseOut over c/2 with time doubled. The second half runs
		/// ExpoEaseIn from the midpoint b + c/2.
		/// </summary>
		public static double ExpoEaseOutIn(double t, double b, double c, double d) {
			if (t < d / 2) {
				return ExpoEaseOut(t * 2, b, c / 2, d);
			}
			return ExpoEaseIn(t * 2 - d, b + c / 2, c / 2, d);
		}

		public static double ExpoEaseInOut(double t, double b, double c, double d) {
			if (t == 0) {
				return b;
			} else if (t >= d) {
				return b + c;
			}

			// t is rescaled in place to 0..2 over the duration; below 1 is the accelerating half.
			if ((t/=d/2) < 1) {
				return (double)c/2 * Math.Pow(2, 10 * (t - 1)) + b;
			}
			// The pre-decrement shifts the second half's t to 0..1 before it is used.
			return (double)c/2 * (-Math.Pow(2, -10 * --t) + 2) + b;
		}

		public static double QuadEaseOut(double t, double b, double c, double d) {
			t /= d;
			t--;
			// t is progress minus one (-1..0), and the result is b + c × (1 - t⁴). Example:
			// halfway, t = -0.5, gives b + 0.9375c.
			return -c * (t*t*t*t - 1) + b;
		}

		public static double CubicEaseOut(double t, double b, double c, double d) {
			t /= d;
			t--;
			// Example: halfway, t = -0.5, gives b + c × (1 - 0.125) = b + 0.875c.
			return (double)c * (t*t*t + 1) + b;
		}
	}
}
