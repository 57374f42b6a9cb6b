/*
 * Component with one public Transform field, fxSource, set elsewhere.
 */
using UnityEngine;


namespace Bellanor
{
public class FxSource : MonoBehaviour
{
	public Transform fxSource;
}
}
