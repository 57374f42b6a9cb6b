/*
 * Holds the open and close clips that WindowStackManager plays by name.
 */
using UnityEngine;

namespace Bellanor
{
    public class WindowTransition : Control
    {
        public AnimationClip transitionIn;
        public AnimationClip transitionOut;
    }
}
