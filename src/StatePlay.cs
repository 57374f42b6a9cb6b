/*
 * Startup step: on entry it prepares the user, turns on server message processing, fills the UI
 * pre-pool if one exists and shows an inventory view for a few updates, then closes it and moves
 * to the workshop state.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
    public class StatePlay : State {

        int _count = 0;
        ViewInventory _view;

        public StatePlay()
        {
        }
        protected override void TransitionIn(State previous)
        {
            Game.instance.user.Init();
            Game.instance.ServerProcessMessage = true;
            var pre = UIPrePool.FindObjectOfType<UIPrePool>();
            if (pre)
            {
                pre.InitPool();
            }
            // The fullscreen stack's animation is off while the inventory view is up and is turned
            // back on just before leaving.
            WindowManager.instance.stacksManager.fullscreenStack.playAnim = false;
            _view = Game.instance.views.ViewCreate<ViewInventory>();
            _view.contextObject = new Slot();
            _view.ViewShow();
        }

        protected override State.Result Update()
        {

            // Update calls one to five return Continue, and the sixth closes the view and
            // transitions.
            _count++;
            if (_count > 5)
            {
                _view.ViewClose();
                _view = null;
                WindowManager.instance.stacksManager.fullscreenStack.playAnim = true;
                Shader.WarmupAllShaders();
                return Result.TransitionTo<StateWorkshop>();
            }
            return Result.Continue;
        }
    }
}
