/*
 * Scope timers meant for a using block. SimpleScopeProfiler logs the wall-clock milliseconds
 * between its construction and Dispose to the Profiler log category.
 */
using System;

namespace Bellanor
{
	public struct SimpleScopeProfiler : IDisposable
	{
		string _name;
		long _begin;
		
		public SimpleScopeProfiler(string name)
		{
			_name = name;
			// DateTime ticks are 100 ns each; the timing resolution depends on the system clock.
			_begin = DateTime.Now.Ticks;
        }
		
		public void Dispose()
		{
			long end = DateTime.Now.Ticks;
			long elapsedTicks = end - _begin;
			
			// Example: 150000 ticks become 15 ms.
			System.TimeSpan elapsedSpan = new System.TimeSpan(elapsedTicks);

			Logger.Log(LogCategory.Profiler, "{0} : {1} ms ", _name, elapsedSpan.TotalMilliseconds);
		}
    }

	public struct UnityScopeProfiler : IDisposable
	{
        public UnityScopeProfiler(string name)
		{	
        }
		
		public void Dispose()
		{
		}
	}
}
