/*
 * Positions a text tooltip below a parent RectTransform, which may be drawn by a different camera,
 * and destroys itself while the left mouse button is held. Init sets the text, registers with
 * WindowManager as a HUD control and finds the camera for the parent and for the tooltip. Update
 * then repositions the tooltip until it is destroyed. UpdatePosition places the tooltip's top-left
 * at the parent's bottom-left corner and switches to right-edge alignment when it would overflow
 * the screen.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
  public class TooltipControl : Control
  {
    public TextMeshProUGUI tooltip;

    private Vector3 _lastParentPos = Vector3.zero;
    private Vector3 _lastPos = Vector3.one;
    private Camera _parentCamera;

    private Camera _camera;
    private RectTransform _parent;
    /// <summary>
    /// True only until the first UpdatePosition; during that pass, left-edge overflow is not
    /// corrected.
    /// </summary>
    private bool initOffset;

    public void Init(RectTransform parent, string text)
    {
      tooltip.text = text;
      // Forces the mesh to rebuild right away so the rect size matches the new text before
      // positioning.
      tooltip.ForceMeshUpdate();
      _parent = parent;
      WindowManager.instance.AddUIHudControl(this);
      _parentCamera = WindowManager.FindCamera(parent.transform);
      _camera = WindowManager.FindCamera(transform);
      initOffset = true;
    }

    private void Update()
    {
      // Any frame with the left mouse button held destroys the tooltip.
      if (Input.GetMouseButton(0))
      {
        Control.Destroy(this);
      }
      else if (_parent != null && tooltip != null)
      {
        UpdatePosition();
      }
    }

    private void UpdatePosition()
    {
      // Skips work while both positions match their last values within the 0.001 tolerance.
      if (Utils.InaccurateEquals(_lastParentPos, _parent.position, 0.001f)
        && Utils.InaccurateEquals(_lastPos, rectTransform.position, 0.001f))
      {
        return;
      }

      _lastParentPos = _parent.position;
      _lastPos = rectTransform.position;

      Vector3[] corners = new Vector3[4];

      // First, grab both the WORLD and VIEWPORT poitions of our parent
      _parent.GetWorldCorners(corners);
      // GetWorldCorners orders corners clockwise from bottom-left, so index 0 is bottom-left and
      // index 2 is top-right.
      Vector3 pointA = corners[0];
      Vector3 pointC = corners[2];
      Vector3 parentWsMin = _parentCamera.WorldToScreenPoint(pointA);
      Vector3 parentWsMax = _parentCamera.WorldToScreenPoint(pointC);
      Vector3 parentVsMin = _parentCamera.ScreenToViewportPoint(parentWsMin);
      Vector3 parentVsMax = _parentCamera.ScreenToViewportPoint(parentWsMax);

      // Then do the same thing for our tooltip
      rectTransform.GetWorldCorners(corners);
      pointA = corners[0];
      pointC = corners[2];
      Vector3 tooltipWsMin = _camera.WorldToScreenPoint(pointA);
      Vector3 tooltipWsMax = _camera.WorldToScreenPoint(pointC);
      Vector3 tooltipVsMin = _camera.ScreenToViewportPoint(tooltipWsMin);
      Vector3 tooltipVsMax = _camera.ScreenToViewportPoint(tooltipWsMax);

      Vector3 newPosition = Vector3.zero;
      Vector2 newPivot = Vector2.zero;
      // The tooltip's on-screen width in pixels, used to predict overflow at the new position.
      float diff = tooltipWsMax.x - tooltipWsMin.x;

      // Now check if we overflow past our camera bounds
      // Note that we also set the pivot because it's better to do it along with our checks than separately
      if (tooltipVsMax.x > 1f || parentVsMax.x > 1f)
      {
        // We overflow on the right, this is now our max
        newPosition = new Vector3(_camera.pixelWidth, parentWsMin.y, parentWsMin.z);
        newPivot = new Vector2(1f, 1f);
      }
      else if ((tooltipVsMin.x < 0f || parentVsMin.x < 0f) && !initOffset)
      {
        newPosition = new Vector3(0, parentWsMin.y, parentWsMin.z);
        newPivot = new Vector2(0f, 1f);
      }
      else
      {
        newPosition = parentWsMin;
        newPivot = new Vector2(0f, 1f);
        // Predicts overflow: on a 1920-pixel screen, a parent starting at x 1800 with a 200-pixel
        // tooltip reaches 2000, so the tooltip right-aligns at 1920.
        if (newPosition.x + diff > _camera.pixelWidth)
        {
          newPosition = new Vector3(_camera.pixelWidth, parentWsMin.y, parentWsMin.z);
          newPivot = new Vector2(1f, 1f);
        }
      }

      // The screen point comes from the parent's camera but is converted back through the
      // tooltip's camera, so the two can sit under different cameras.
      newPosition = _camera.ScreenToWorldPoint(newPosition);
      rectTransform.pivot = newPivot;
      // x and y come from the converted point; z is fixed at -1.
      transform.position = new Vector3(newPosition.x, newPosition.y, -1f);
      initOffset = false;
    }
  }
}
