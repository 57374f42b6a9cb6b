using System;
using System.Globalization;
using System.Linq;
using Bellanor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Headless;
using UnityEngine.UI;

namespace Player
{
	/// <summary>The typed commands: what a player sees and does on the screen.</summary>
	static class Commands
	{
		public struct Command
		{
			public string name, target, text;
			public float seconds;
		}

		public static Command Parse(string line)
		{
			var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			var c = new Command { name = parts.Length > 0 ? parts[0] : string.Empty };
			if (parts.Length > 1) c.target = parts[1];
			if (parts.Length > 2) c.text = parts[2];
			if (c.name == "wait") c.seconds = float.TryParse(c.target, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0f;
			return c;
		}

		public static void Execute(Command c)
		{
			switch (c.name)
			{
				case "screen": Program.Out.Write(Engine.Describe()); break;
				case "click": Program.Out.WriteLine(Click(c.target)); break;
				case "type": Program.Out.WriteLine(Type(c.target, c.text ?? string.Empty)); break;
				case "": break;
				default: Program.Out.WriteLine("unknown command " + c.name + " (screen, click NAME, type NAME TEXT, wait SECONDS, quit)"); break;
			}
		}

		public static void Quit()
		{
			Engine.Quit();
		}

		// The topmost active object of that name: the last one drawn.
		static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			return Engine.ActiveObjects().LastOrDefault(g => PathEndsWith(g.transform, name));
		}

		static bool PathEndsWith(Transform t, string path)
		{
			var parts = path.Split('/');
			for (int i = parts.Length - 1; i >= 0; i--)
			{
				if (t == null || t.name != parts[i]) return false;
				t = t.parent;
			}
			return true;
		}

		static string Click(string name)
		{
			var go = Find(name);
			if (go == null) return "no active object named " + name;
			Engine.MouseClick(go.transform.position);
			var pointer = new PointerEventData(EventSystem.current);
			bool pressed = false;
			foreach (var h in go.GetComponents<IPointerDownHandler>()) { h.OnPointerDown(pointer); pressed = true; }
			foreach (var h in go.GetComponents<IPointerUpHandler>()) { h.OnPointerUp(pointer); pressed = true; }
			foreach (var h in go.GetComponents<IPointerClickHandler>()) { h.OnPointerClick(pointer); pressed = true; }
			foreach (var b in go.GetComponents<InputBehaviour>())
			{
				if (b.OnMouseUp != null) { b.OnMouseUp(); pressed = true; }
			}
			foreach (var b in go.GetComponents<MonoBehaviour>())
			{
				foreach (var message in new[] { "OnMouseDown", "OnMouseUp", "OnMouseUpAsButton" })
				{
					if (b.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null)
					{
						b.SendMessage(message);
						pressed = true;
					}
				}
			}
			return pressed ? "clicked " + name : name + " takes no click";
		}

		static string Type(string name, string text)
		{
			var go = Find(name);
			var field = go == null ? null : go.GetComponents<InputField>().FirstOrDefault();
			if (field == null) return "no active input field named " + name;
			field.ActivateInputField();
			field.text = text;
			field.DeactivateInputField();
			return "typed into " + name;
		}
	}
}
