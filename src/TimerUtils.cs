/*
 * Two delays. CallbackIn is a coroutine that polls Time.time each frame and then runs the
 * callback. CallbackInState is a state that adds up Time.deltaTime and then transitions to the
 * next state.
 */
using UnityEngine;
using System.Collections;

namespace Bellanor {
	public static class TimerUtils {
		public static IEnumerator CallbackIn(float intervalInSeconds, System.Action callback) {
			float endAt = Time.time + intervalInSeconds;
			while(Time.time < endAt) {
				yield return null;
			}
			callback();
		}

		public class CallbackInState : State {

			private float _waitFor;
			private float _timeWaited;
			private State _next;

			public CallbackInState(float waitFor, State next) {
				_waitFor = waitFor;
				_next = next;
			}

			protected override Result Update() {
				// The test comes before adding, and it needs a strict excess, so even a zero wait
				// continues for one frame and transitions on the next Update.
				if (_timeWaited > _waitFor) {
					return Result.TransitionTo(_next);
				}
				_timeWaited += Time.deltaTime;
				return Result.Continue;
			}

		}

	}

}
