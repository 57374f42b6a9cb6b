/*
 * Loads a named part prefab asynchronously and mounts it as a child of this object, whose parent
 * holds the body's Spine skeleton. ChangePart clears the old child and starts the load;
 * OnPartLoaded instantiates the result, syncs its animation with the parent and scales its sorting
 * offsets. SetColor then tints it or shows and hides it.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class Attachment : MonoBehaviour
	{
	    public int layer;

		GameObject _attachment;
		ParentSorting _parentSorting;
		bool _attchmentIsSpine;
		SkeletonAnimation _parentAnim, _anim;
		ParentSorting[] _sorintgParentInChildren;

		LoadingReference _partLoader = new LoadingReference();

		int _sortingScale;

		void Awake()
		{
			// for sorting
			this._parentSorting = gameObject.AddComponent<ParentSorting>();
			// Read once in Awake, so changing layer later does not move this object's sorting.
			this._parentSorting.SortingOffset = -layer;
			this._parentSorting.UpdateSorting();
			this._partLoader.OnAsyncResult += OnPartLoaded;
		}

		void OnDestroy()
		{
			this._partLoader.OnAsyncResult -= OnPartLoaded;
		}

		public void ChangePart(string partName, bool isFemale, bool isBack, int sortingScale)
		{	
			// clear old
			Utils.DestroyChildren(this.transform, true);

			// set sorting scale for eyes to draw behind the mouth
			this._sortingScale = sortingScale;
			// Children are already destroyed and the scale stored, so a null name just leaves the
			// slot empty.
			if (partName == null) return;

			// For example "eye" with isFemale and isBack becomes "eye_f_b"; the female suffix
			// always comes first.
			if (isFemale) partName += "_f";
			if (isBack) partName += "_b";

			if (this._partLoader.isLoaded)
				this._partLoader.Unload();

			this._parentAnim = this.transform.parent.GetComponent<SkeletonAnimation>();
			// Clearing these makes SetColor and OnOtherAttachementChange do nothing until the new
			// part arrives.
			this._attachment = null;
			this._anim = null;

			this._partLoader.LoadAsync(partName, typeof(GameObject));
		}

		public void OnOtherAttachementChange()
		{
			if (this._anim != null && this._attchmentIsSpine)
			{
				var e = this._anim.state.SetAnimation(0, this._parentAnim.AnimationName, true);
				e.time = 0f;
			}
		}

		void OnPartLoaded(LoadResult result)
		{
			if (result != LoadResult.Success) return;
			this._attachment = Instantiate(this._partLoader.GetAsset<GameObject>()) as GameObject;
			_attachment.layer = this.transform.gameObject.layer;
			this._attachment.transform.SetParent(this.transform, false);

			// ensure that the accessories are always attached to the first body part
			_attachment.renderer.sortingOrder = 0;

			this._attachment.transform.localPosition = new Vector3(this._attachment.transform.localPosition.x, this._attachment.transform.localPosition.y, 0);

			// hack so that animation of the attachment always sync with its parent
			this._anim = this._attachment.GetComponent<SkeletonAnimation>();
			this._attchmentIsSpine = (this._anim != null);
			if (this._attchmentIsSpine)
			{
				// Restarting the parent too, at time zero, is what lines the freshly created
				// attachment up with it frame for frame.
				var e = this._parentAnim.state.SetAnimation(0, this._parentAnim.AnimationName, true);
				e.time = 0f;

				// hack to sync to parent
				e = this._anim.state.SetAnimation(0, this._parentAnim.AnimationName, true);
				e.time = 0f;
			}

			// change sorting orders.
			this._sorintgParentInChildren = this._attachment.GetComponentsInChildren<ParentSorting>();
			if (this._sortingScale != 1)
			{
				foreach (var sp in this._sorintgParentInChildren)
				{
					// With sortingScale 2, a child offset of 3 becomes 6; a scale of 1 skips the
					// loop entirely.
					sp.SortingOffset *= this._sortingScale;
					sp.UpdateSorting();
				}
			}
		}

		public void SetColor(Color c)
		{
			if ((bool)this._attachment)
			{
				if (this._attchmentIsSpine)
				{
					// hack as spine's tinting animation is not in the export
					if ( c.a > 0.9f )
					{
						this._attachment.SetActive(true);
					}
					else
					{
						this._attachment.SetActive(false);
					}
				}
				else
				{
					this._attachment.renderer.material.color = c;
				}
			}
		}
	}
}
