/*
 * GameObject extension methods that find a child by exact name, either deep under the target or
 * among its direct children, returning null when nothing matches.
 */
using UnityEngine;

namespace Bellanor
{
  public static class UnityEngineUtil
  {

    /// <summary>
    /// Depth-first pre-order search: each child is checked, then searched recursively before its
    /// next sibling. The target itself is never compared, and the first match in that order is
    /// returned.
    /// </summary>
    public static GameObject GetChildGameObject(this GameObject target, string name) {

      Transform trans = target.transform;
      for (int i = 0; i < trans.childCount; i ++) {
        Transform child = trans.GetChild (i);

        if (child.name == name) {
          return child.gameObject;
        }

        GameObject r = GetChildGameObject (child.gameObject, name);

        if (r != null) {
          return r;
        }
      }
      return null;

    }

    /// <summary>
    /// Checks direct children only, in index order, and returns the first with the exact name.
    /// </summary>
    public static GameObject GetImmediateChildGameObject(this GameObject target, string name) {

      Transform trans = target.transform;
      for (int i = 0; i < trans.childCount; i ++) {
        Transform child = trans.GetChild (i);

        if (child.name == name) {
          return child.gameObject;
        }
      }
      return null;

    }

  }

}
