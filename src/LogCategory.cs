using System;

namespace Bellanor
{
	/// <summary>
	/// Log channels as bit flags: a Logger takes a combination, and Logger.Log passes a message on
	/// only when all of its bits are wanted.
	/// </summary>
	[Flags]
	public enum LogCategory
	{
		None = 0,
		Game = 1 << 0,
		Net = 1 << 1,
		Fsm = 1 << 2,
		Data = 1 << 3,
		Loading = 1 << 4,
		Authentication = 1 << 5,
		Payment = 1 << 6,
		Profiler = 1 << 7,
		Warning = 1 << 8,
		All = Game | Net | Fsm | Data | Loading | Authentication | Payment | Profiler | Warning,
	}
}
