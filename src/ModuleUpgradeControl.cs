/*
 * Shows a timer and progress bar on a module while it occupies the user's module-upgrade slot, and
 * opens the upgrade-complete popup once when it finishes. Start reads the craft time of the
 * family's next level and subscribes to slot changes. UpdateSlot decides whether the widgets show,
 * and Update drives them every frame. gameModule must be set before Start, which reads it.
 */
using UnityEngine;
using TMPro;
using System;
using UnityEngine.UI;

namespace Bellanor
{
    public class ModuleUpgradeControl : Control
    {
        public TextMeshProUGUI timer;
        public Slider progressBar;

        /// <summary>
        /// Keeps the popup from reopening every frame while the slot stays done. It resets once the
        /// slot is running again.
        /// </summary>
        private bool _isNewComplete;

        private TimeSpan _timeToCraft;
        private bool _update = false;

        /* Public Properties */
        public GameModule gameModule
        {
            get; set;
        }

        private Slot slot
        {
            get
            {
                return Game.instance.user.ModuleUpgrade;
            }
        }

        protected override void Start()
        {
            base.Start();

            slot.callbackContext.onChanges += OnModuleUpgradeChange;

            ModuleData resultModule = Game.instance.data.FindModule(gameModule.module.Data.family, gameModule.module.Level + 1);
            // The time is in seconds; for example, 90 becomes 90000 ms.
            long timeToCraft = Convert.ToInt64(resultModule.time * 1000);
            _timeToCraft = TimeSpan.FromMilliseconds(timeToCraft);

            UpdateSlot();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            slot.callbackContext.onChanges -= OnModuleUpgradeChange;
        }

        private void OnModuleUpgradeChange(object sender, CallbackArgs e)
        {
            UpdateSlot();
        }

        private void UpdateSlot()
        {
            _update = gameModule != null && !string.IsNullOrEmpty(slot.Uid) && slot.Uid == gameModule.module.Id;
            timer.gameObject.SetActive(_update);
            progressBar.gameObject.SetActive(_update);
        }

        void Update()
        {
            if (_update)
            {
                if (slot.Done)
                {
                    timer.text = Game.instance.text.GetText("call_to_action_deploy", true);
                    progressBar.value = 1f;
                    // The popup waits until the workshop layout is shown, no view transition is
                    // running, startup has finished and the module is not in limbo. Until then the
                    // check repeats every frame.
                    if (!_isNewComplete && Game.instance.views.IsInLayout<LayoutWorkshop>() && !Game.instance.views.IsInTransition() && Game.instance.startUpManager.isFinished && !gameModule.module.inLimbo)
                    {
                        _isNewComplete = true;
                        // When new complete update
                        var control = Clone<ModuleUpgradePopupControl>(WindowManager.instance.PopupsControls.moduleUpgradePopupPrefab);
                        control.Init(gameModule);
                        WindowManager.instance.SetFullScreenWindow(control, false, false);
                    }
                }
                else
                {
                    if (_isNewComplete)
                    {
                        _isNewComplete = false;
                    }
                    TimeSpan until = Game.instance.user.ModuleUpgrade.LocalCompleteAt.Get() - DateTime.Now;
                    double currentTotal = until.TotalMilliseconds;
                    // For example, a craft time of 90000 ms with 30000 ms left gives (90000 -
                    // 30000) / 90000, about 0.67.
                    double progressRatio = (_timeToCraft.TotalMilliseconds - currentTotal) / _timeToCraft.TotalMilliseconds;
                    progressBar.value = (float)progressRatio;

                    timer.text = Utils.FormatTimeSpan(Game.instance.user.ModuleUpgrade.LocalCompleteAt.Get() - DateTime.Now);
                }
            }

        }
    }
}
