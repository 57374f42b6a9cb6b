/*
 * Turns failed checks and error reports into thrown exceptions, with messages built by
 * string.Format. These are plain method calls, so the checks run in every build.
 */
using System;

namespace Bellanor
{
	public static class LoadingDebug
	{
		public static void Error(string format, params object[] args)
		{
			string s = string.Format(format, args);

			throw (new System.Exception(s));
		}

		public static void Assert(bool condition)
		{
			if (!condition)
				throw (new System.Exception("Bellanor.Loading: assert"));
		}

		/// <summary>
		/// Formats the message only when the condition fails, but the caller still evaluates args.
		/// </summary>
		public static void Assert(bool condition, string format, params object[] args)
		{
			if (!condition)
			{
				string s = string.Format(format, args);

				throw (new System.Exception("Bellanor.Loading: " + s));
			}
		}
	}
}
