/*
 * Keeps spare GameObjects in per-name stacks under poolRoot so they can be handed out again.
 * Release stores an object and reparents it to poolRoot. Acquire pops the most recently released
 * object for that name, or returns null when none is stored.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class Pool : MonoBehaviour
	{
		public static Pool instance { get; private set; }
		public Transform poolRoot;
		
		private Dictionary<string, Stack<GameObject>> _gameObjects = new Dictionary<string, Stack<GameObject>>();

		public void Awake()
		{
			// Awake sets the shared instance; a second Pool fails the assertion and then replaces
			// the stored instance.
			Debug.Assert (Pool.instance == null, "only one instance of class Pool is allowed");
			
			Pool.instance = this;
		}

		public GameObject Acquire(string name)
		{
			Stack <GameObject> objects = null;
			GameObject go = null;
			if (_gameObjects.TryGetValue (name, out objects)) {
				if (objects.Count != 0) {
					 go = objects.Pop ();
				}
			}
				
			return go;
		}

		public void Release(string name, GameObject gameObject)
		{
			Stack <GameObject> objects = null;
			if (!_gameObjects.TryGetValue (name, out objects)) {
				objects = new Stack <GameObject>();
				_gameObjects.Add (name, objects);
			}

			// Passing false keeps the object's local transform values under poolRoot.
			gameObject.transform.SetParent (this.poolRoot, false);
			objects.Push (gameObject);
		}
	}
}
