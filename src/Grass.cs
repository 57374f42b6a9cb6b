/*
 * Ground-cover click target: a click-release on it deselects whichever module is currently
 * selected, passing true to UnselectCurrent.
 */
using UnityEngine;

namespace Bellanor
{
    public class Grass : InputBehaviour
    {
        public Grass()
        {
        }


        void Update()
        {
        }


        protected override void OnInputMouseUpAsButton()
        {
            GameModule.UnselectCurrent( true);
        }

    }
}
