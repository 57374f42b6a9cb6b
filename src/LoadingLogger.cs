/*
 * Draws a draggable on-screen debug window showing manager paths, load levels, quality, and tables
 * of bundles and handles, with toggles to filter them. Initialize creates the single instance as a
 * child of the LoadingManager's object, and Shutdown destroys it. Both assert on the static
 * instance, so each must be called once and in that order. All rows are read from
 * LoadingManager.instance on every OnGUI pass.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class LoadingLogger : MonoBehaviour
	{
		static LoadingLogger _instance;

		/// <summary>
		/// Starts as the left half of the screen at full height; OnGUI stores the moved rect that
		/// GUI.Window returns.
		/// </summary>
		Rect guiWindowRect = new Rect(0f, 0f, Screen.width / 2, Screen.height);
		bool guiShowBundles = true;
		bool guiShowOnlyBundlesLoaded = true;
		bool guiShowHandles = true;
		bool guiShowOnlyHandlesLoaded = true;
		bool guiShowHandlesOnlyDynamic = true;

		/// <summary>
		/// Keeps the handle list's scroll offset across frames.
		/// </summary>
		Vector2 srollPosition = Vector2.zero;

		public static void Initialize()
		{
			LoadingDebug.Assert(_instance == null);

			GameObject go = new GameObject();
			_instance = go.AddComponent<LoadingLogger>();
			// Parenting to the manager's object places the logger under it in the hierarchy.
			go.transform.parent = LoadingManager.instance.gameObject.transform;
		}

		public static void Shutdown()
		{
			LoadingDebug.Assert(_instance != null);
			Game.instance.DestroyObject(_instance.gameObject);
			_instance = null;
		}

		void OnGUI()
		{
			GUI.skin.label.normal.textColor = Color.white;

			// The editor and desktop players use size 10 for labels and toggles, while iOS and
			// Android devices use 20.
			if (Application.isEditor || (Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.Android))
			{
				GUI.skin.label.fontSize = GUI.skin.toggle.fontSize = 10;
			}
			else
			{
				GUI.skin.label.fontSize = GUI.skin.toggle.fontSize = 20;
			}

			// GUIWindow draws the contents, and the returned rect carries any drag into the next
			// frame.
			guiWindowRect = GUI.Window(123452, guiWindowRect, GUIWindow, "Loading");
		}

		void GUIWindow(int windowID)
		{
			GUILayout.BeginVertical();

			if (Application.isEditor)
				GUILayout.Label(string.Format("Editor Mode: {0}", LoadingManager.instance.editorMode));

			// Server paths and load levels matter only when reading from bundles, so they are
			// hidden in the editor's EditorModeImmediate mode.
			if (!Application.isEditor || LoadingManager.instance.editorMode != LoadingManager.EditorMode.EditorModeImmediate)
			{
				GUILayout.Label(string.Format("Data Server: {0}", LoadingManager.instance.serverBundlesPath));
				GUILayout.Label(string.Format("Data Embedded: {0}", LoadingManager.instance.embeddedBundlesPath));
				GUILayout.Label(string.Format("Load Level: {0}/{1}", LoadingManager.instance.requestedLoadLevel, LoadingManager.instance.currentLoadLevel));
			}
			GUILayout.Label(string.Format("Quality: {0}", LoadingManager.instance.assetQuality));

			GUILayout.BeginHorizontal();
			guiShowBundles = GUILayout.Toggle(guiShowBundles, "Bundles");

			if (guiShowBundles)
				guiShowOnlyBundlesLoaded = GUILayout.Toggle(guiShowOnlyBundlesLoaded, "Loaded only");

			GUILayout.EndHorizontal();

			if (guiShowBundles)
			{
				GUILayout.BeginHorizontal();
				// Seven width units: the name takes two and the other five columns take one each,
				// minus 10 per unit, so a 700-wide window gives 90-wide units and a 180-wide name.
				float width = (guiWindowRect.width / 7f) - 10f;
				GUILayout.Label("name", GUILayout.Width(width * 2));
				GUILayout.Label("state", GUILayout.Width(width));
				GUILayout.Label("type", GUILayout.Width(width));
				GUILayout.Label("ref", GUILayout.Width(width));
				GUILayout.Label("cached", GUILayout.Width(width));
				GUILayout.Label("level", GUILayout.Width(width));
				GUILayout.EndHorizontal();
				
				foreach (LoadingBundle lb in LoadingManager.instance.bundles)
				{
					// With "Loaded only" set, bundles that are Unloaded, Loading or LoadError are
					// hidden.
					if (guiShowOnlyBundlesLoaded && lb.state != LoadingBundle.BundleState.Loaded)
						continue;

					GUILayout.BeginHorizontal();
					GUILayout.Label(lb.name, GUILayout.Width(width * 2));
					GUILayout.Label(lb.state.ToString(), GUILayout.Width(width));
					GUILayout.Label(lb.type.ToString(), GUILayout.Width(width));
					GUILayout.Label(lb.refCount.ToString(), GUILayout.Width(width));
					GUILayout.Label(lb.cached ? "true" : "false", GUILayout.Width(width));
					GUILayout.Label(lb.loadLevel.ToString(), GUILayout.Width(width));
					GUILayout.EndHorizontal();
				}
			}

			GUILayout.BeginHorizontal();
			guiShowHandles = GUILayout.Toggle(guiShowHandles, "Handles");

			if (guiShowHandles)
				guiShowOnlyHandlesLoaded = GUILayout.Toggle(guiShowOnlyHandlesLoaded, "Loaded only");

			if (guiShowHandles)
				guiShowHandlesOnlyDynamic = GUILayout.Toggle(guiShowHandlesOnlyDynamic, "Dynamic");

			GUILayout.EndHorizontal();

			if (guiShowHandles)
			{
				// The header is always written; the Dynamic filter is read inside from the field.
				GUIDisplayHandleList(LoadingManager.instance.handles, guiShowOnlyHandlesLoaded, true);
			}

			GUILayout.EndVertical();

			// A drag rect far larger than the window makes the whole window draggable.
			GUI.DragWindow(new Rect(0f, 0f, 10000f, 10000f));
		}

		void GUIDisplayHandleList(List<LoadingHandle> handles, bool onlyLoaded, bool writeHeader)
		{
			// Six units: the name takes two and type, asset and ref take one each, while the
			// bundle name has no width and uses the remaining space.
			float width = (guiWindowRect.width / 6f) - 10f;

			if (writeHeader)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label("name", GUILayout.Width(width * 2));
				GUILayout.Label("type", GUILayout.Width(width));
				GUILayout.Label("asset", GUILayout.Width(width));
				GUILayout.Label("ref", GUILayout.Width(width));
				GUILayout.Label("bundle", GUILayout.Width(width));
				GUILayout.EndHorizontal();
			}

			srollPosition = GUILayout.BeginScrollView(srollPosition);
			foreach (LoadingHandle lh in handles)
			{
				// When the Dynamic toggle is on, handles whose bundle is Static are hidden.
				if (guiShowHandlesOnlyDynamic && lh.bundle.type != LoadingBundle.BundleType.Dynamic)
					continue;

				// "Loaded only" filters on references, so a referenced handle whose asset is still
				// null is shown.
				if (onlyLoaded && lh.refCount == 0)
					continue;

				GUILayout.BeginHorizontal();
				GUILayout.Label(lh.name, GUILayout.Width(width * 2));
				GUILayout.Label(lh.type.Name, GUILayout.Width(width));
				GUILayout.Label(lh.asset == null ? "null" : "valid", GUILayout.Width(width));
				GUILayout.Label(lh.refCount.ToString(), GUILayout.Width(width));
				GUILayout.Label(lh.bundle.name);
				GUILayout.EndHorizontal();
			}

			GUILayout.EndScrollView();

		}
	}
}
