/*
 * Rejects every raycast hit point, so UI raycasts pass through this object.
 */
using UnityEngine;

public class GraphicIgnoreRaycast : MonoBehaviour, ICanvasRaycastFilter
{
  public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
  {
    return false;
  }
}
