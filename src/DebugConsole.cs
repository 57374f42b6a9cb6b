/*
 * Unity component that turns the Opencoding debug console and its log capture on and off, saving
 * the choice in PlayerPrefs under "dba". Start restores the saved choice and forces the console on
 * for dev builds. Each frame, UpdateVisible copies the console's visibility onto a WindowManager
 * input blocker.
 */
using UnityEngine;
using Opencoding.LogHistory;
using Opencoding.Console;

namespace Bellanor
{
	public class DebugConsole : MonoBehaviour
	{
		public static DebugConsole instance { get; private set; }
		
		[SerializeField] public GameObject OpencodingDebugConsole;
		
		private DebugConsoleLogger _debugConsoleLogger;
		
		public bool Visible
		{ 
		    get{ return Opencoding.Console.DebugConsole.IsVisible;}
		    set
			{
				// Visibility changes only while this object is active in the hierarchy; otherwise
				// the assignment is ignored.
				if(gameObject.activeInHierarchy)
				{
					Opencoding.Console.DebugConsole.IsVisible = value;
				}
			}
		}
		
		public bool Active
		{ 
		    // Active depends on whether the logger exists, so the Log methods below drop messages
		    // whenever the console is off.
		    get { return _debugConsoleLogger != null; }
		    set
			{
				if(value)
				{
					if(_debugConsoleLogger == null)
					{
						OpencodingDebugConsole.SetActive(true);
						_debugConsoleLogger = new DebugConsoleLogger(LogCategory.All, true, false);	
					}
				}
				else
				{
					if(_debugConsoleLogger != null)
					{
						OpencodingDebugConsole.SetActive(false);
						_debugConsoleLogger.Dispose();
						_debugConsoleLogger = null;
					}
				}

				// Saved on every assignment, even when the state did not change.
				PlayerPrefs.SetInt("dba", value ? 1 : 0);
			}
		}
		
		void Awake()
		{
			instance = this;
		}
		
		void Start()
		{
			// Non-dev builds stay off unless an earlier session stored 1.
			Active = PlayerPrefs.GetInt("dba") == 1 || Bootstrap.instance.buildSettings.IsDevVersion();
		}
		
		void OnDisable()
		{
			// Also runs on disable, so the blocker matches the console state when per-frame
			// updates stop.
			UpdateVisible();
		}

        void Update()
		{
			UpdateVisible();
		}

		private void UpdateVisible()
		{
			if(WindowManager.instance != null && WindowManager.instance.debugConsoleInputBlocker != null)
			{
				WindowManager.instance.debugConsoleInputBlocker.SetActive(Opencoding.Console.DebugConsole.IsVisible);
			}
		}
		
		public void LogMessage(string msg)
		{
			if(Active)
			{
				LogHistory.Instance.LogMessage(msg, LogHistoryLogType.Log);
			}
		}

		public void LogWarning(string msg)
		{
			if(Active)
			{
				LogHistory.Instance.LogMessage(msg, LogHistoryLogType.Warning);
			}
		}

		public void LogError(string msg)
		{
			if(Active)
			{
				LogHistory.Instance.LogMessage(msg, LogHistoryLogType.Error);
			}
		}
	}
}
