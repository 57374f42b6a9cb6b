/*
 * Keeps a child object offset from its parent in z. Whenever the object is enabled or reparented,
 * it records the parent if none is set yet, then sets its local z to SortingOffset times half of
 * IsoSorting's z step.
 */
using UnityEngine;

namespace Bellanor
{
    [ExecuteInEditMode]
    public class ParentSorting : MonoBehaviour
    {
        public GameObject sortingParent;

        public int SortingOffset = 1;

        // Use this for initialization
        void Start()
        {
            OnEnable();
            if (renderer != null)
            {
                renderer.sortingOrder = 0;
            }
        }


        void OnDestroy()
        {
            sortingParent = null;
        }


        public void UpdateSorting()
        {
            // SortingOffset 1 gives 1 * 0.02 * 0.5 = 0.01; only z changes, while x and y are kept.
            var sortingOffset = SortingOffset * IsoSorting.Z_LAYER_OFFSET * 0.5f;
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, sortingOffset);
        }


        void OnTransformParentChanged()
        {
            // Only the first parent is recorded; later reparenting updates z but leaves
            // sortingParent unchanged.
            if (sortingParent == null && transform.parent != null)
            {
                sortingParent = transform.parent.gameObject;
            }

            UpdateSorting();
        }


        void OnEnable()
        {
            OnTransformParentChanged();
        }

    }
}
