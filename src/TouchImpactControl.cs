/*
 * Plays a particle effect at the mouse position when Impact is called with a Type. Default uses
 * one defaultFx instance, created on first use and reused afterwards; None plays nothing. The
 * instance is moved under the current camera's parent on each impact and destroyed along with this
 * component.
 */
using UnityEngine;

namespace Bellanor
{
  public class TouchImpactControl : MonoBehaviour
  {
    public enum Type
    {
      Default,
      None
    }

    public GameObject defaultFx;

    private ParticleSystem _defaultPs;

    private void Start()
    {

    }

    private void OnDestroy()
    {
      if (_defaultPs != null)
      {
        Game.Destroy(_defaultPs.gameObject);
      }
    }

    public void Impact(Type type)
    {
      ParticleSystem fx = GetFx(type);

      if (fx != null)
      {
        Camera camera = WindowManager.instance.currentCamera;
        // worldPositionStays is false, so the effect keeps its local values under the new parent
        // until its world x and y are set below.
        fx.transform.SetParent(camera.transform.parent, false);
        var point = camera.ScreenToWorldPoint(Input.mousePosition);
        // Only x and y come from the mouse point; the effect keeps its own z.
        fx.transform.position = new Vector3(point.x, point.y, fx.transform.position.z);
        fx.Play(true);
      }
    }

    private ParticleSystem GetFx(Type type)
    {
      switch (type)
      {
        case Type.Default:
          {
            return InitFx(defaultFx, ref _defaultPs);
          }

        default:
          {
            break;
          }
      }

      return null;
    }

    private ParticleSystem InitFx(GameObject fx, ref ParticleSystem ps)
    {
      // Instantiated on first use and stored through ref in the cached field. If the prefab's root
      // has no ParticleSystem, ps stays null and a new copy is created on every call.
      if (ps == null)
      {
        var instance = Instantiate(fx) as GameObject;
        ps = instance.GetComponent<ParticleSystem>();
      }
      return ps;
    }

  }
}
