/*
 * Dispose raises onDispose, then runs the virtual Dispose(true) and suppresses finalization. The
 * finalizer calls Dispose(false) without raising the event.
 */
using System;

namespace Bellanor {
	public class Disposable : System.IDisposable {
		public event EventHandler onDispose;

		~Disposable() {
			Dispose(false);
		}

		public void Dispose() {
			Utils.Fire(onDispose, this);
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected virtual void Dispose(bool disposing) {
			
		}
	}
}
