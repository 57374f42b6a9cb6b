/*
 * Handles a connection lost during play: it shows an error popup, shuts the game and user down on
 * the sixth frame, then tries the server every half second, going to login once connected or
 * shutting down with the original error after the retry limit.
 */
using UnityEngine;

namespace Bellanor
{
    public class StateSoftReconnect : State
    {
        /// <summary>
        /// Attempts 0 to 9 each call ServerConnect, so up to ten connects are made before giving
        /// up.
        /// </summary>
        private const int MAX_RETRY = 9;
        private int _numFrame = 0;
        private bool _shutDown = false;
        private float _timer = 0;
        private int _numtry = 0;
        Game.ServerDisconnectedEvent _error;
        AlertPopupControl _popUpControl = null;


        public StateSoftReconnect(Game.ServerDisconnectedEvent e)
        {
            _error = e;
        }

        protected override void TransitionIn(State previous)
        {
            _popUpControl = Bootstrap.instance.ShowConnectionErrorPopup(_error.previousState, Game.ServerDisconnectedEvent.DISCONNECTED_WHILE_PLAYING);
        }

        protected override void TransitionOut(State next)
        {
        }

        protected override State.Result Update()
        {
            _numFrame++;
            if (_numFrame > 5)
            {
                if (!_shutDown)
                {
                    Game.instance.ShutDownGameAndUser(false, false, null);
                    _shutDown = true;
                }
            }
            // The timer counts from the first frame, so the first connection check can happen on
            // the same frame as the shutdown.
            _timer += Time.deltaTime;
            if (_shutDown && _timer > 0.5f)
            {
                if (Game.instance.serverState == Game.ServerSocketState.Disconnected)
                {
                    // At _numtry 9 the popup is removed but the else branch still makes the tenth
                    // connect, and the final shutdown only runs at 10.
                    if (_numtry == MAX_RETRY)
                    {
                        WindowManager.instance.RemovePopupWindow(_popUpControl);
                    }
                    if (_numtry > MAX_RETRY)
                    {
                        WindowManager.instance.stacksManager.systemStack.RemoveAllWindow();
                        Game.instance.relogging = false;
                        Game.instance.trySoftReconnect = false;
                        Game.instance.ShutDownGameAndUser(false, true, _error);
                    }
                    else
                    {
                        Game.instance.ServerConnect();
                        _timer = 0;
                        _numtry++;
                    }
                }
                else if (Game.instance.serverState == Game.ServerSocketState.Connected)
                {
                    // The transition goes through the game machine directly, and Update itself
                    // still returns Continue.
                    Game.instance.gameMachine.TransitionTo<StateLogin>();
                }
            }           
            return State.Result.Continue;
        }
    }
}
