/*
 * Plays one grouped info bubble of a tutorial sequence. Init clones the prefab that matches the
 * group's info type, passes it the data and flags, and parents it under the tutorial objects root.
 * Tutorial.Update polls Update until the bubble reports finished. ShutDown animates the bubble out
 * and destroys it in the animation callback.
 */
using UnityEngine;
using System;

namespace Bellanor
{
    public class TutorialGenericInfoPlayer
    {
        protected bool _isFirst;
        protected bool _isLast;
        protected TutorialInfo _info;
        public TutorialInfoData data;
        public int index;

        /// <summary>
        /// -1 until SetAlpha stores a value.
        /// </summary>
        protected float _alpha = -1;

        /// <summary>
        /// The three Right types share one prefab. isFirst and isLast are written to both this
        /// player and the bubble. The bubble keeps its local layout under the root because
        /// worldPositionStays is false.
        /// </summary>
        public void Init(bool isFirst, bool isLast, bool forceBlockAll, bool disableAutoComplete)
        {
            switch (data.infoType)
            {
                case eTutorialInfoType.InfoLeft:
                    _info = Game.instance.assets.CloneGameObject<TutorialInfo>("info_genericLeft");
                    break;
                case eTutorialInfoType.InfoLeftLowBubble:
                    _info = Game.instance.assets.CloneGameObject<TutorialInfo>("info_genericLeft_lowBubble");
                    break;
                case eTutorialInfoType.InfoRight:
                case eTutorialInfoType.InfoRightBarman:
                case eTutorialInfoType.InfoRightCarpenter:
                    _info = Game.instance.assets.CloneGameObject<TutorialInfo>("info_genericRight");
                    break;
                default:
                    Debug.Assert(false, "wrong enum, see a programmer", new System.Object[0]);
                    break;
            }
            _info.data = data;
            _isFirst = _info.isFirst = isFirst;
            _isLast = _info.isLast = isLast;
            _info.forceBlockAll = forceBlockAll;
            _info.disableAutoComplete = disableAutoComplete;
            _info.transform.SetParent(WindowManager.instance.tutorialObjectsRoot, false);
        }

        /// <summary>
        /// Destruction waits for the out animation's callback, and the bubble's children are
        /// destroyed before the bubble itself.
        /// </summary>
        public void ShutDown()
        {
            if (_info != null)
            {
                _info.AnimOut(delegate()
                {
                    Utils.DestroyChildren(_info.transform, true);
                    Game.instance.DestroyObject(_info);
                });
            }
        }

        /// <summary>
        /// Init must have run first, because _info is read directly.
        /// </summary>
        public bool Update()
        {
            return _info.Finished();
        }

        protected void DisableHighLightObject()
        {
            WindowManager.instance.inputBlocker.UnLock();
        }

        public void SetAlpha(float alpha)
        {
            _alpha = alpha;
        }
    }
}
