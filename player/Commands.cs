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
			try
			{
				switch (c.name)
				{
					case "screen": Program.Out.Write(Engine.Describe()); break;
					case "click": Program.Out.WriteLine(Click(c.target, c.text)); break;
					case "type": Program.Out.WriteLine(Type(c.target, c.text ?? string.Empty)); break;
					case "drag": Program.Out.WriteLine(Drag(c.target, c.text)); break;
					case "": break;
					default: Program.Out.WriteLine("unknown command " + c.name + " (screen, click NAME, type NAME TEXT, wait SECONDS, quit)"); break;
				}
			}
			catch (Exception e) // as the event system does with a handler's exception: logged, and the game goes on
			{
				UnityEngine.Debug.LogException(e);
				Program.Out.WriteLine("the game threw " + e.GetType().Name);
			}
		}

		public static void Quit()
		{
			Engine.Quit();
		}

		// The topmost active object of that name: the last one drawn; or the nth drawn (from 1), as in a list.
		static GameObject Find(string name, string nth = null)
		{
			if (string.IsNullOrEmpty(name)) return null;
			var found = Engine.ActiveObjects().Where(g => PathEndsWith(g.transform, name));
			return int.TryParse(nth, out var n) ? found.Skip(n - 1).FirstOrDefault() : found.LastOrDefault();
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

		static string Click(string name, string nth)
		{
			var go = Find(name, nth);
			if (go == null) return "no active object named " + name;
			Engine.MouseClick(go.transform.position);
			var pointer = new PointerEventData(EventSystem.current);
			bool pressed = false;
			foreach (var h in go.GetComponents<IPointerDownHandler>()) { h.OnPointerDown(pointer); pressed = true; }
			foreach (var h in go.GetComponents<IPointerUpHandler>()) { h.OnPointerUp(pointer); pressed = true; }
			foreach (var h in go.GetComponents<IPointerClickHandler>()) { h.OnPointerClick(pointer); pressed = true; }
			foreach (var b in go.GetComponents<InputBehaviour>())
			{
				b.OnMouseUpWithThreshold(); // InputManager's tap on a world object: its own handler, then the OnMouseUp delegate
				pressed = true;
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

		// A drag in the shop's world, as InputManager reports it to a world object: the button pressed on NAME, the pointer
		// moved onto TARGET (found once pressed: moving a module shows the floor's cells, "floor (X,Y)") and held there
		// a frame, then released. The pointer goes through the world camera, a pixel above the object's pivot (a pivot
		// sits on the corner of a floor cell).
		static string Drag(string name, string target)
		{
			var from = Find(name);
			var camera = IsoCamera.currentIsoCam != null ? IsoCamera.currentIsoCam.camera : null;
			if (from == null || camera == null) return "no active object named " + name + " in the world";
			Input.mousePosition = camera.WorldToScreenPoint(from.transform.position) + Vector3.up;
			foreach (var b in from.GetComponents<InputBehaviour>()) b.OnMouseDownWithThreshold();
			var to = Find(target);
			if (to == null) return "no active object named " + target;
			Input.mousePosition = camera.WorldToScreenPoint(to.transform.position) + Vector3.up;
			Engine.Step(1f / 30f);
			Engine.MouseClick(Input.mousePosition);
			foreach (var b in from.GetComponents<InputBehaviour>()) b.OnMouseUpAfterDrag();
			return "dragged " + name + " to " + target;
		}

		static string Type(string name, string text)
		{
			var go = Find(name);
			var field = go == null ? null : go.GetComponents<InputField>().FirstOrDefault();
			var slider = go == null ? null : go.GetComponents<Slider>().FirstOrDefault();
			if (slider != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
			{
				slider.value = v; // dragged there
				return "slid " + name + " to " + slider.value.ToString(CultureInfo.InvariantCulture);
			}
			if (field == null) return "no active input field named " + name;
			field.ActivateInputField();
			field.text = text;
			field.DeactivateInputField();
			return "typed into " + name;
		}
	}
}
