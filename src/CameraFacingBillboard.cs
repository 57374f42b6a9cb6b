/*
 * Each frame, including in edit mode, turns this object to match the assigned camera's
 * orientation, using the camera's up vector.
 */
using UnityEngine;

namespace Bellanor
{
  [ExecuteInEditMode]
  public class CameraFacingBillboard : MonoBehaviour
  {
    public Camera m_Camera;

    void Update()
    {
      if (m_Camera == null)
      {
        // Do nothing. We don't have a camera reference.
        return;
      }

      // The target point lies along the camera's backward direction, so this object's forward axis
      // points opposite the camera's forward.
      transform.LookAt(transform.position + m_Camera.transform.rotation * Vector3.back,
                       m_Camera.transform.rotation * Vector3.up);
    }
  }
}
