/*
 * When enabled, plays the footprint animation three times on every child. Once all of the
 * animations have stopped, it destroys the children and deactivates itself; with no children it
 * does this on the first Update.
 */
using System.Collections.Generic;
using Bellanor;
using UnityEngine;

public class ModuleFootprintAnimRoot : MonoBehaviour
{
    private List<Animation> _activeAnims;

    public ModuleFootprintAnimRoot()
    {
    }

    void OnEnable()
    {
        _activeAnims = new List<Animation>();

        foreach (Transform child in transform) {
            var childAnim = child.gameObject.GetComponent<Animation>();
            _activeAnims.Add(childAnim);
            // The first play starts immediately and stops anything else, and the loop queues two
            // more plays behind it.
            childAnim.PlayQueued("ModuleFootPrintAnim", QueueMode.PlayNow, PlayMode.StopAll);
            for (int i = 0; i < 2; i++)
            {
                childAnim.PlayQueued("ModuleFootPrintAnim");
            }
        }
    }

    private static bool AnimFinished(Animation anim)
    {
        return !anim.isPlaying;
    }

    // Update is called once per frame
    void Update ()
    {
        _activeAnims.RemoveAll(AnimFinished);

        if (_activeAnims.Count == 0)
        {
            Utils.DestroyChildren(transform, true);
            gameObject.SetActive(false);
        }
    }
}
