/*
 * Runs a network event as a state machine. Execute initializes once, then updates the machine on
 * each call and returns Continue while it runs. It returns Stop once the machine is stopped or
 * released. When the machine stops, it is released and OnComplete is fired.
 */
using System;

namespace Bellanor
{
    public abstract class SequentialNetworkEvent : NetworkEvent
    {
        private Machine _gameMachine;
        public Action OnComplete;
        private bool _isInit;

        public SequentialNetworkEvent()
            : base()
        {
            // The machine is named after the concrete event type.
            _gameMachine = new Machine(GetType().Name);
            _gameMachine.logEnable = true;
            _gameMachine.onStop += OnMachineStopped;
        }

        protected Machine gameMachine
        {
            get { return _gameMachine; }
        }

        /// <summary>
        /// Overrides must call this base method; otherwise _isInit stays false and Init runs again
        /// on every Execute.
        /// </summary>
        virtual protected void Init()
        {
            _isInit = true;
        }
        override public NetworkEventExecuteResult Execute()
        {
            if (!_isInit)
            {
                Init();
            }

            // Returns Stop as well if Init never started the machine.
            if (_gameMachine != null && _gameMachine.started)
            {
                _gameMachine.Update();
                return NetworkEventExecuteResult.Continue;
            }
            else
            {
                return NetworkEventExecuteResult.Stop;
            }
        }

        private void OnMachineStopped(object sender, Machine.EventArgs e)
        {
            // Event completed, Continue execution.
            _gameMachine.onStop -= OnMachineStopped;
            // Releasing the machine makes every later Execute call return Stop.
            _gameMachine = null;

            if (OnComplete != null)
            {
                Utils.Fire(OnComplete);
            }
        }
    }
}
