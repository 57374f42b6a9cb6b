/*
 * Plays the level-up popup. It shows the gem reward from the fame level data and up to three
 * decorations newly unlocked at this level. Exit is possible only once the animator reaches its
 * finished state. When the popup is destroyed, gems fly from the gem image to the HUD and the gem
 * display is unlocked again.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class PlayerLevelUpPopupControl : Control
    {
        public TMPro.TextMeshProUGUI levelUp;
        public TMPro.TextMeshProUGUI playerLevel;
        public TMPro.TextMeshProUGUI reward1;
        public TMPro.TextMeshProUGUI reward2;
        public ButtonController exitButton;
        public ButtonController exitPanel;
        public UnityEngine.Animator animator;

        public ImageLoader decoration1;
        public ImageLoader decoration2;
        public ImageLoader decoration3;
        public UnityEngine.RectTransform decoPanel1;
        public UnityEngine.RectTransform decoPanel2;
        public UnityEngine.RectTransform decoPanel3;

        public UnityEngine.UI.Image gemImage;
        public TMPro.TextMeshProUGUI gemsAmountText;
        private bool _canExit;
        private FameLevelData _fData;

        public System.Action callback { get; set; }
        protected override void Start()
        {
            base.Start();

            // The reward is read for the new level; the gems HUD stays locked until OnDestroy
            // starts the gem effect.
            _fData = Game.instance.data.GetFameLevel(Game.instance.user.Level);
            Game.instance.playerHud.isGemsLocked = true;
            levelUp.text = Game.instance.text.GetText("level_up").ToUpper();
            // The previous level is shown first; levelUpText later swaps in the current level.
            playerLevel.text = (Game.instance.user.Level - 1).ToString();
            reward1.text = Game.instance.text.GetText("level_up_reward_decoration");
            reward2.text = string.Format(Game.instance.text.GetText("level_up_reward_gems"), _fData.gems);
            gemsAmountText.text = string.Format("x{0}", _fData.gems);

            var appealModules = new List<ModuleData>();

            // Only the first ModuleData of each Modules entry is considered.
            foreach (var moduleList in Game.instance.data.Modules)
                appealModules.Add(moduleList.Value[0]);

            var userLevel = Game.instance.user.Level;

            // Keeps modules unlocked exactly at this level that have the Appeal speciality and
            // positive maximum and energyCapacity.
            appealModules = appealModules.Where(x => userLevel == x.levelRequirement && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0 && x.energyCapacity > 0).ToList();

            // Sorted by cost, highest first, so with five matches the three most expensive fill
            // the three panels.
            appealModules.Sort((x, y) => y.cost.CompareTo(x.cost));

            ModuleData module1 = null;
            ModuleData module2 = null;
            ModuleData module3 = null;
            
            if (appealModules.Count > 0) module1 = appealModules[0];
            if (appealModules.Count > 1) module2 = appealModules[1];
            if (appealModules.Count > 2) module3 = appealModules[2];

            decoPanel1.gameObject.SetActive(module1 != null);
            decoPanel2.gameObject.SetActive(module2 != null);
            decoPanel3.gameObject.SetActive(module3 != null);
            // The decoration reward line is hidden when no module qualifies.
            reward1.gameObject.SetActive(module1 != null);

            if (module1 != null) decoration1.LoadAsync(Module.GetAssetName(module1.family, module1.level));
            if (module2 != null) decoration2.LoadAsync(Module.GetAssetName(module2.family, module2.level));
            if (module3 != null) decoration3.LoadAsync(Module.GetAssetName(module3.family, module3.level));
            
            
            exitButton.onClick.AddListener(OnExit);
            exitPanel.onClick.AddListener(OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Launches the gem effect from the gem image's position, using the fullscreen stack's
            // canvas camera.
            Game.instance.fxManager.GemsFxToGemsTarget(_fData.gems, gemImage.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCanvas.worldCamera);
            Game.instance.playerHud.isGemsLocked = false;
            exitButton.onClick.RemoveListener(OnExit);

            Utils.Fire(callback);
        }

        void Update()
        {
            if (!_canExit)
            {
                // Polls animator layer 0 each frame until it enters the "AnimFinished" state.
                if (animator.GetCurrentAnimatorStateInfo(0).IsName("AnimFinished"))
                {
                    PrepareToExit();
                }
            }
        }

        private void OnExit()
        {
            // Clicks before the animation has finished are ignored.
            if (_canExit)
            {
                Utils.Fire(callback);
                // Cleared after firing, so the callback does not run again in OnDestroy.
                callback = null;
                WindowManager.instance.RemoveCurrentFullScreenWindow();
            }
        }

        private void PrepareToExit()
        {
            _canExit = true;
            // The exit panel is hidden once the popup can be closed.
            exitPanel.gameObject.SetActive(false);
        }

        public void levelUpText()
        {
            playerLevel.text = Game.instance.user.Level.ToString();
        }

    }
}
