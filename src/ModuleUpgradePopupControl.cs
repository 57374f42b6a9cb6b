/*
 * Announces a finished module upgrade and, when dismissed, either applies the upgrade or reports
 * that there is no space. Init must run before any click, because OnComplete reads the module that
 * Init stores.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	public class ModuleUpgradePopupControl : Control 
	{
		public TMPro.TextMeshPro topTitle;
		public TMPro.TextMeshPro description;
		public ImageLoader moduleImage;
		public ButtonController okButton;
		public UnityEngine.UI.Button clickCatcher;
		
		GameModule _gameModule = null;
		
		protected override void Start()
		{
			base.Start();
			
			okButton.text = Game.instance.text.GetText("call_to_action_deploy");
			topTitle.text = Game.instance.text.GetText("upgrade_complete_title");
			
			okButton.onClick.AddListener(OnComplete);
			clickCatcher.onClick.AddListener(OnComplete);
		}

		public void Init(GameModule module)
		{
			_gameModule = module;
			string imageName = Module.GetAssetName(module.module.Data.family, module.module.Data.level);
			moduleImage.LoadAsync(imageName);
			// The level shown is one above the module's current Data.level, the level being
			// reached; a module at level 2 displays 3.
			description.text = string.Format(Game.instance.text.GetText("upgrade_complete_description"), module.module.Data.name, module.module.Data.level + 1);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
            okButton.onClick.RemoveListener(OnComplete);
			clickCatcher.onClick.RemoveListener(OnComplete);
		}
		
		void OnComplete()
		{
			// The window is removed before the outcome is decided, so it closes whether or not the
			// upgrade can be applied.
			WindowManager.instance.RemoveCurrentFullScreenWindow();
			
			if(_gameModule.CanUpgrade())
			{
				Slot slot = Game.instance.user.ModuleUpgrade;
				// Crafting in the user's upgrade slot is ended before the upgrade runs with that
				// slot's index.
				slot.EndCrafting();
				_gameModule.ExecuteUpgrade(slot.Index);
			}
			else
			{
				_gameModule.ShowUpgradeFootPrint();
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_upgrade_no_space"), InfoPanel.MessageType.Error);
			}
		}
	}
}
