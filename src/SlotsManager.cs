/*
 * Base for scrolling rows of UI slots kept as children of content. Subclasses hook setup and
 * teardown through InitSpecific and DestroySpecific. When content has a LayoutElement, its width
 * is updated each UI tick from the number of children.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor {
	public abstract class SlotsManager : MonoBehaviour {
		public RectTransform content;

		private UnityEngine.UI.LayoutElement _layout;

		protected virtual void InitSpecific() {

		}

		protected virtual void DestroySpecific() {

		}

		protected virtual void Start() {
			InitSpecific();
			_layout = content.GetComponent<UnityEngine.UI.LayoutElement>();
			if(_layout != null) {
				Game.instance.gameScheduler.RegisterUpdate(UpdateUI, Scheduler.Priority.Ui);
			}
		}

		protected virtual void OnDestroy() {
			DestroySpecific();
			if(_layout != null) {
				Game.instance.gameScheduler.UnregisterUpdate(UpdateUI);
			}
		}

		private void UpdateUI() {
			// Treats each slot as a square as tall as content, e.g. height 100 and 4 children give
			// width 400.
			_layout.preferredWidth = (content.transform as RectTransform).rect.height * content.childCount;
		}

		protected void AddSlot(Transform slot) {
			slot.parent = content;
		}
		//Warning: The slot is now detach but not Destroy, must call Destroy(obj)
		protected void RemoveSlot(Transform slot) {
			slot.parent = null;
		}

		protected void RemoveAllSlot()
		{
			// Children are copied first, since detaching them while indexing would shift the later
			// ones.
			List<Transform> tList = new List<Transform>();
			for(int i = 0, imax = content.childCount; i < imax; i++)
				tList.Add(content.GetChild(i));

			foreach(Transform t in tList)
				RemoveSlot(t);
		}

		protected void DestroySlot(Transform slot)
		{
			Destroy(slot.gameObject);
		}
		
		protected void DestroyAllSlot()
		{
			List<Transform> tList = new List<Transform>();
			for(int i = 0, imax = content.childCount; i < imax; i++)
				tList.Add(content.GetChild(i));
			
			foreach(Transform t in tList)
				Destroy(t.gameObject);
		}
	}
}
