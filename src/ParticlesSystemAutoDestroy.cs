/*
 * Cleans up a particle effect once it has finished. Each frame it checks whether the system has no
 * live particles, or has stopped while DisableSystemIfNotPlaying is set, and then either
 * deactivates the object or destroys it through Game.instance. Being disabled or going off screen
 * also leads to SelfDestroy unless DisableSystemOnFinish is set.
 */
using Bellanor;
using UnityEngine;

public class ParticlesSystemAutoDestroy : MonoBehaviour
{
    public bool DisableSystemOnFinish = false;
    public bool DisableSystemIfNotPlaying = false;

    ParticleSystem ps;

    bool _hasBeenDestroyed = false;

    public void Start()
    {
        ps = GetComponent<ParticleSystem>();
    }

    public void Update()
    {
        if (ps)
        {
            if (!ps.IsAlive() || (!ps.isPlaying && DisableSystemIfNotPlaying))
            {
                if (DisableSystemOnFinish)
                {
                    gameObject.SetActive(false);
                }
                else
                {
                    SelfDestroy();
                }
            }
        }
    }

    private void OnDisable()
    {
        if (!DisableSystemOnFinish && Game.instance != null)
        {
            SelfDestroy();
        }
    }

    private void OnBecameInvisible()
    {
        if (!DisableSystemOnFinish && Game.instance != null)
        {
            SelfDestroy();
        }
    }

    private void SelfDestroy()
    {
        // The flag limits DestroyObject to one call even though Update, OnDisable and
        // OnBecameInvisible can all reach here. Nothing happens while the object is inactive in
        // the hierarchy.
        if (!_hasBeenDestroyed && gameObject.activeInHierarchy)
        {
            _hasBeenDestroyed = true;
            Game.instance.DestroyObject(gameObject);
        }
    }
}
