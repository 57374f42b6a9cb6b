/*
 * Holds a per-object integer sort offset settable from the inspector.
 */
using UnityEngine;

public class AttachmentSortOffset : MonoBehaviour 
{
	public int sortOffset;
}
