/*
 * Loads one URL at a time through a state machine that the game scheduler drives. Load registers
 * the machine's update and enters a LoadAsset state, which starts a WWW request and stops the
 * machine once the request is done. Leaving that state hands the WWW to the callback, and the stop
 * handler then unregisters the update.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class WebAssetLoader
	{
		private class LoadAsset : State
		{
			private WWW			_loader;
			private string		_url;
			private Action<WWW> _callback;
			
			public LoadAsset (string url, Action<WWW> callback)
			{
				_url = url;
				_callback = callback;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				// The request starts when the state is entered, not when it is constructed.
				_loader = new WWW (_url);
			}
			
			protected override State.Result Update ()
			{
				if (_loader.isDone)  {
					return State.Result.Stop;
				}
				return State.Result.Continue;
			}
			
			protected override void TransitionOut (State next)
			{
				base.TransitionOut (next);
				// The callback gets the WWW once isDone is set, which holds for failed requests
				// too, so the caller checks its error.
				Utils.Fire<WWW> (_callback, _loader);
			}
		}
		
		private Machine _fsmLoader;
		
		public WebAssetLoader ()
		{
			_fsmLoader = new Machine ("WebAssetLoader");
		}
		
		public void Load (string url, Action<WWW> callback)
		{
			// A call made while a load is running is ignored, and its callback is not invoked.
			if (!_fsmLoader.started) {
				Game.instance.gameScheduler.RegisterUpdate (UpdateFsm, Scheduler.Priority.Fsm);
				_fsmLoader.onStop += OnLoaderStop;
				_fsmLoader.TransitionTo (new WebAssetLoader.LoadAsset (url, callback));
			}
		}
		
		private void OnLoaderStop (object sender, Machine.EventArgs e)
		{
			// Removing both hooks lets the next Load register them again.
			_fsmLoader.onStop -= OnLoaderStop;
			Game.instance.gameScheduler.UnregisterUpdate (UpdateFsm);
		}
		
		private void UpdateFsm ()
		{
			if (_fsmLoader.started) {
				_fsmLoader.Update ();
			}
		}
	}
}
