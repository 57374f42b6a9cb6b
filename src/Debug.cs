/*
 * Assertion, warning and exception helpers for the game. The Assert overloads and Check all lead
 * into DialogAssert. When a CrashHandler instance exists, DialogAssert builds a report from the
 * caller's stack frame and the matching source line read from disk, then passes it to
 * CrashHandler; in every case it ends by throwing AssertException. The Warning overloads only
 * write to Unity's warning log and never throw. GetAssertStackInformation and ReadSourceCode serve
 * only DialogAssert.
 */
using UnityEngine;
using System;

namespace Bellanor
{
	static public class Debug
	{
		public class AssertException : Exception
		{
			public AssertException(string message) : base(message)
			{
			}
		}
		
		static public void Assert(bool condition)
		{
			if(condition)
				return;
			
			DialogAssert("Failed");
		}
		
		static public void Assert(bool condition, string format, params object[] args)
		{
			if(condition)
				return;
			
			// string.Format runs only after the condition has failed, so a passing assert does no
			// formatting work.
			string message = string.Format(format, args);
			DialogAssert(message);
		}
		
		/// <summary>
		/// Unconditional failure: always formats the message and raises it through DialogAssert.
		/// </summary>
		static public void Assert(string format, params object[] args)
		{
			string message = string.Format(format, args);
			DialogAssert(message);
		}
		
		static public void DialogAssert(string msg)
		{
			if(CrashHandler.instance != null)
			{
				string message;
				string stackTrace;
				int   line;
				string file;
				string code;
				
				// Depth 3 skips the frames of GetAssertStackInformation, DialogAssert and the
				// Assert overload, so frame 3 is normally the line that called Assert. A call
				// through Check adds one more wrapper, so the reported line is then the one inside
				// Check.
				if(GetAssertStackInformation(3, out file, out line, out code, out stackTrace))
				{
					message = string.Format("{0}\n\n{1}\n{2}:{3}", msg, code, file, line);
				}
				else
				{
					message = msg;
					
					// Fallback when the frame or its source line cannot be read: the full trace,
					// including these helper frames.
					System.Diagnostics.StackTrace t = new System.Diagnostics.StackTrace(true);
					stackTrace = t.ToString();
				}
				
				CrashHandler.instance.AddMessage(message, stackTrace, LogType.Assert);
			}
			
			// Thrown whether or not a crash handler exists, so a failed assert always interrupts
			// the caller.
			throw new AssertException(msg);
		}
		
		static public void Warning(bool condition)
		{
			if(condition)
				return;
			
			UnityEngine.Debug.LogWarning("Bellanor.Debug.Assert");
		}
		
		static public void Warning(bool condition, string format, params object[] args)
		{
			if(condition)
				return;
			
			string message = string.Format(format, args);
			UnityEngine.Debug.LogWarning(message);
		}
		
		static public void Warning(string format, params object[] args)
		{
			string message = string.Format(format, args);
			UnityEngine.Debug.LogWarning(message);
		}
		
		static public void Exception()
		{
			throw new Exception();
		}

		static public void Exception(string format, params object[] args)
		{
			string message = string.Format(format, args);
			throw new Exception(message);
		}
		
		static public void Check(bool condition)
		{
			Debug.Assert(condition);
		}
		
		static public void WriteLine(string format, params object[] args)
		{
			string message = string.Format(format, args);
		}
		
		// Debug Stack Information
		static private string ReadSourceCode(string fileName, int line)
		{
	        // Any I/O failure, such as a missing file, a null path or denied access, is swallowed
	        // and reported as null.
	        try
			{
				// Lines are counted from 1 to match StackFrame.GetFileLineNumber; if the file is
				// shorter than line, the loop ends and null is returned.
				int currentLine = 1;
				using(System.IO.StreamReader sr = new System.IO.StreamReader(fileName))
				{
					string l;
					while( (l = sr.ReadLine()) != null)
					{
						if(currentLine == line)
						{
							return l.Trim();
						}
						++currentLine;
					}
				}
			}
			catch (Exception)
			{
			}

			return null;
	    }
		
		static private bool GetAssertStackInformation(int depth, out string file, out int line, out string code, out string stack)
	    {
	        file = null;
	        // -1 means no line was found; the out values are only meaningful when the method
	        // returns true.
	        line = -1;
	        stack = string.Empty;
	        code = string.Empty;

	        // Passing true asks for file and line information, which needs debug symbols; without
	        // them GetFileName is null and ReadSourceCode yields null.
	        System.Diagnostics.StackTrace t = new System.Diagnostics.StackTrace(true);
	        System.Diagnostics.StackFrame[] frames = t.GetFrames();
			
	        if(frames.Length > depth)
	        {
	            System.Diagnostics.StackFrame f = frames[depth];
	            file = f.GetFileName();
	            line  = f.GetFileLineNumber();

	            // The stack text starts at depth, which leaves the helper frames out of the
	            // report.
	            for(int i = depth; i < frames.Length; ++i)
	            {
	                stack += string.Format("{0}\n", frames[i].ToString());
	            }
				
				code = ReadSourceCode(file, line);

	            // Success requires the source line to be read, so a frame whose file cannot be
	            // opened returns false even though file and line were set.
	            return code != null;
	        }

	        return false;
	    }
	}
}
