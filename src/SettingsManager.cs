/*
 * Keeps local copies of the user's settings for quick reads and writes changes back.
 * UpdateSettings pulls every value from the stored user settings and pushes volumes to the sound
 * manager; each Update method changes one value locally and persists it under its own key.
 */
using UnityEngine;

namespace Bellanor
{
	public class SettingsManager : MonoBehaviour
	{
		private bool _fullscreenEnabled;
		public System.Action onFullScreenChange;

		public bool craftVisionDisabled          { get; set; }
		public bool fullscreenEnabled            { get { return this._fullscreenEnabled; } 
			                                     // Only assignments through this setter fire
			                                     // onFullScreenChange; UpdateSettings and
			                                     // ToggleFullscreen write the field directly and stay
			                                     // silent.
			                                     set { this._fullscreenEnabled = value; Utils.Fire(this.onFullScreenChange); } }
		public bool multicraftEnabled            { get; set; }

		public bool cityChatNotificationEnabled  { get; set; }
		public bool worldChatNotificationEnabled { get; set; }
		public bool refillEnergyPromptEnabled    { get; set; }

		public void UpdateSettings()
		{
			Game.instance.soundManager.UpdateSoundVolume(Game.instance.user.Settings.soundVolume.value);
			Game.instance.soundManager.UpdateMusicVolume(Game.instance.user.Settings.musicVolume.value);
			// Fullscreen comes from the current screen state, not from stored user settings.
			this._fullscreenEnabled = Screen.fullScreen;
			this.craftVisionDisabled = Game.instance.user.Settings.hideUncraftable;
			this.multicraftEnabled = Game.instance.user.Settings.multicraft;
			this.cityChatNotificationEnabled = Game.instance.user.Settings.cityNotifications;
			this.worldChatNotificationEnabled = Game.instance.user.Settings.worldNotifications;
			this.refillEnergyPromptEnabled = Game.instance.user.Settings.refillEnergyPrompt;
		}

		public void UpdateSoundVolume(float volume)
		{
			// Volume goes to the sound manager first, then is saved under "sound_volume".
			Game.instance.soundManager.UpdateSoundVolume(volume);
			Game.instance.user.Settings.SetSetting("sound_volume", volume);
		}

		public void UpdateMusicVolume(float volume)
		{
			Game.instance.soundManager.UpdateMusicVolume(volume);
			Game.instance.user.Settings.SetSetting("music_volume", volume);
		}

		public void UpdateCraftVision(bool toggle)
		{
			// toggle is the disabled state: true sets craftVisionDisabled and saves true under
			// "hide_uncraftable".
			this.craftVisionDisabled = toggle;
			Game.instance.user.Settings.SetSetting("hide_uncraftable", toggle);
		}

		public void ToggleFullscreen()
		{
			// The cached flag is flipped alongside rather than read back from Screen, and no
			// setting is saved for fullscreen.
			Screen.fullScreen = !Screen.fullScreen;
			this._fullscreenEnabled = !this._fullscreenEnabled;
		}

		public void UpdateMulticraft(bool toggle)
		{
			this.multicraftEnabled = toggle;
			Game.instance.user.Settings.SetSetting("multicraft", toggle);
		}

		public void UpdateCityChatNotification(bool toggle)
		{
			this.cityChatNotificationEnabled = toggle;
			Game.instance.user.Settings.SetSetting("city_notifications", toggle);
		}

		public void UpdateWorldChatNotification(bool toggle)
		{
			this.worldChatNotificationEnabled = toggle;
			Game.instance.user.Settings.SetSetting("world_notifications", toggle);
		}

		public void UpdateRefillEnergyPrompt(bool toggle)
		{
			this.refillEnergyPromptEnabled = toggle;
			Game.instance.user.Settings.SetSetting("refill_energy_prompt", toggle);
		}
	}
}
