/*
 * Plays game sounds and music through MasterAudio and keeps the mute and volume settings for its
 * buses. Start fills the tables that map ids to group and bus names, then grabs the buses by name.
 * Every play method does nothing until Update first sees the workshop layout outside a view
 * transition. After that, each frame switches the looping ambiance to match the current view
 * layout and, on a random timer, asks for navigation music at medium priority. The mute and volume
 * methods act on every bus in a group and store the last setting for the read-only properties.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/**
 * Sound manager to play all the sounds of the game.
 */
namespace Bellanor
{
	public class SoundManager : MonoBehaviour 
	{
		/// <summary>
		/// When set, Start mutes the whole mixer and every play method returns without playing.
		/// </summary>
		public bool disableAll;

		private bool _isSoundOff;
		private bool _isMusicOff;

		private float _soundVolume;
		private float _musicVolume;

		//Master Audio variables
		private GroupBus[] _soundBuses;
		private GroupBus[] _musicBuses;

		/// <summary>
		/// Seconds left until the next timer expiry. Start sets it to 2, and each expiry resets it
		/// to a random 60 to 119 seconds.
		/// </summary>
		private float randomTimer;
		/// <summary>
		/// Flips on each timer expiry. Navigation music is requested only when it flips to true, so
		/// on every other expiry.
		/// </summary>
		private bool alterned;
		/// <summary>
		/// The priority of currentMusic, which PlayMusicWithPriority compares against new requests.
		/// </summary>
		private eMusicPriority currentPriority;
		private PlaySoundResult currentMusic;
		private ViewLayout currentView;
		/// <summary>
		/// The layout seen on the previous frame. A change of reference against currentView
		/// triggers an ambiance switch.
		/// </summary>
		private ViewLayout previousView;
		private PlaySoundResult currentAmbiance;
		/// <summary>
		/// Set once by Update when the workshop layout is first reached, and never cleared.
		/// </summary>
		private bool _initialized;

		/// <summary>
		/// InitBuses casts array indices to this enum, so the values must stay 0 to 3 with a name
		/// entry for each.
		/// </summary>
		private enum eSoundBusId
		{
			eSoundBus1,
			eSoundBus2,
			eSoundBus3,
			eSoundBus4,
		}
		
		private enum eMusicBusId
		{
			eMusicBus,
			eAmbianceBus,
		}
		
		private Dictionary<eSoundBusId, string> _SoundBusBank = new Dictionary<eSoundBusId, string>();
		private Dictionary<eMusicBusId, string> _MusicBusBank = new Dictionary<eMusicBusId, string>();
		/// <summary>
		/// Maps each sound id to a MasterAudio group name. Some ids share a group, for example the
		/// quest-complete and crafting-complete sounds.
		/// </summary>
		private Dictionary<eSoundId, string> _soundBanks = new Dictionary<eSoundId, string>();
		/// <summary>
		/// Holds both looping ambiances and music cues. PlayAmbiance, PlayMusicWithPriority and
		/// PlayMusicUntilFinished all look ids up here.
		/// </summary>
		private Dictionary<eMusicId, string> _ambianceMusicBanks = new Dictionary<eMusicId, string>();

		public bool isSoundOff
		{
			get { return _isSoundOff; }
		}

		public bool isMusicOff
		{
			get { return _isMusicOff; }
		}

		public float soundVolume
		{
			get { return _soundVolume; }
		}

		public float musicVolume
		{
			get { return _musicVolume; }
		}

		/**
		 * Initialize stuff the sound manager needs
		 */
		void Start ()
		{
			InitBanks();
			InitBuses();
			// The first expiry comes 2 seconds after initialization, so navigation music can start
			// early.
			randomTimer = 2f;
			alterned = false;
			currentView = Game.instance.views.layout;
			currentPriority = eMusicPriority.low;
			if (disableAll) 
			{
				MasterAudio.MixerMuted = true;
			}
		}

		/**
		 * Initialize all the banks of sounds we have
		 */
		void InitBanks()
		{
			_soundBanks[eSoundId.eSFX_CardListOpen] = "SFX_HUD_CardList_Open";
			_soundBanks[eSoundId.eSFX_CardListClose] = "SFX_HUD_CardList_Close";
			_soundBanks[eSoundId.eSFX_CraftingStart] = "SFX_HUD_Crafting_Start";
			_soundBanks[eSoundId.eSFX_CraftingComplete] = "SFX_HUD_Crafting_Complete";
			_soundBanks[eSoundId.eSFX_ModuleStart] = "SFX_Gameplay_Shop_Upgrade_Module_Start";
			_soundBanks[eSoundId.eSFX_ModuleComplete] = "SFX_Gameplay_Shop_Upgrade_Module_Done";
			_soundBanks[eSoundId.eSFX_MenuOpen] = "SFX_HUD_Menu_Open";
			_soundBanks[eSoundId.eSFX_MenuClose] = "SFX_HUD_Menu_Close";
			_soundBanks[eSoundId.eSFX_Bubble] = "SFX_Gameplay_Character_ItemBubble_01";
			_soundBanks[eSoundId.eSFX_InvalidOperation] = "SFX_HUD_InvalidOperation";
			_soundBanks[eSoundId.eSFX_TavernHeroSelect] = "SFX_Gameplay_Tavern_HeroesSelect";
			_soundBanks[eSoundId.eSFX_GenericItemSelect] = "SFX_Shop_GenericItemSelect";
			_soundBanks[eSoundId.eSFX_GenericItemRelease] = "SFX_Shop_GenericItemRelease";
			_soundBanks[eSoundId.eSFX_MissionLocations] = "SFX_Mission_Locations";
			_soundBanks[eSoundId.eSFX_ShopSelections] = "SFX_Shop_Selections";
			_soundBanks[eSoundId.eSFX_ResourceCollect] = "SFX_Shop_Resource_Collect";
			_soundBanks[eSoundId.eSFX_BuildingLevelup] = "SFX_Gameplay_Building_Levelup";
			_soundBanks[eSoundId.eSFX_GenericClick] = "SFX_Menu_Select_Main_01";
			_soundBanks[eSoundId.eSFX_CharacterLevelup] = "SFX_Gameplay_LevelUp";
			_soundBanks[eSoundId.eSFX_StartQuest] = "SFX_Gameplay_Start_Quest";
			_soundBanks[eSoundId.eSFX_CompleteQuest] = "SFX_HUD_Crafting_Complete";
			_soundBanks[eSoundId.eSFX_CollectQuestReward] = "SFX_Gameplay_WorldMap_BuyUpgrades_Coins";
			_soundBanks[eSoundId.eSFX_FireWorker] = "SFX_Shop_FireWorker";
			_soundBanks[eSoundId.eSFX_HireWorker] = "SFX_Shop_HireWorker";
			_soundBanks[eSoundId.eSFX_HeroXpTweener] = "SFX_HUD_XPGained_Lp";
			_soundBanks[eSoundId.eSFX_AchievementUnlock] = "SFX_HUD_Achievement_Unlock";
			_soundBanks[eSoundId.eSFX_ChatNotification] = "SFX_HUD_ChatNotification";
			_soundBanks[eSoundId.eSFX_SaleNotification] = "SFX_HUD_SaleNotification";
			_soundBanks[eSoundId.eSFX_CharacterEquip] = "SFX_HUD_Character_Equip";
			_soundBanks[eSoundId.eSFX_CollectCoins] = "SFX_Gameplay_WorldMap_BuyUpgrades_Coins";
			_soundBanks[eSoundId.eSFX_CollectGems] = "SFX_Gameplay_WorldMap_BuyUpgrades_Gems";
			_soundBanks[eSoundId.eSFX_ChestOpen] = "SFX_HUD_Chest_Open";
			_soundBanks[eSoundId.eSFX_Compliment] = "SFX_Compliment";
			_soundBanks[eSoundId.eSFX_DialogTransaction] = "SFX_Gameplay_Shop_Transaction";
			_soundBanks[eSoundId.eSFX_DialogDiscount] = "SFX_Gameplay_Shop_Discount";
			_soundBanks[eSoundId.eSFX_DialogSuggest] = "SFX_Gameplay_Shop_Suggest";
			_soundBanks[eSoundId.eSFX_DialogSurcharge] = "SFX_Gameplay_Shop_Surcharge";
			_soundBanks[eSoundId.eSFX_TutorialComplete] = "SFX_Tutorial_Complete";
			_soundBanks[eSoundId.eSFX_GoCity] = "SFX_HUD_CityMapIcon";
			_soundBanks[eSoundId.eSFX_GoTavern] = "SFX_HUD_TavernIcon";
			_soundBanks[eSoundId.eSFX_GoTrade] = "SFX_HUD_BalanceIcon";
			_soundBanks[eSoundId.eSFX_GoShop] = "SFX_HUD_ShopIcon";
			_soundBanks[eSoundId.eSFX_RouletteTick] = "SFX_HUD_Roulette_Tick";
			_soundBanks[eSoundId.eSFX_Celebration2] = "SFX_HUD_Celebration_2";
			_soundBanks[eSoundId.eSFX_TrashItem] = "SFX_Gameplay_Trash_Item";

			//Map ambiance music ID to the sounds
			_ambianceMusicBanks[eMusicId.eMusic_City] = "SFX_Ambiance_WorldMap_LP";
			_ambianceMusicBanks[eMusicId.eMusic_Tavern] = "SFX_Ambiance_Tavern_LP";
			_ambianceMusicBanks[eMusicId.eMusic_ChestAmbiance] = "SFX_Ambiance_Cavern_Torch";
			_ambianceMusicBanks[eMusicId.eMusic_Navigation] = "MU_Gameplay_Navigation";
			_ambianceMusicBanks[eMusicId.eMusic_QuestSuccess] = "MU_Gameplay_Feedback_BackFromQuest_Success";
			_ambianceMusicBanks[eMusicId.eMusic_QuestFailure] = "MU_Gameplay_Feedback_BackFromQuest_Failure";
			_ambianceMusicBanks[eMusicId.eMusic_StartQuest] = "MU_Gameplay_Feedback_SendToQuest";

			//Sound Bus
			_SoundBusBank[eSoundBusId.eSoundBus1] = "soundBus1";
			_SoundBusBank[eSoundBusId.eSoundBus2] = "soundBus2";
			_SoundBusBank[eSoundBusId.eSoundBus3] = "soundBus3";
			_SoundBusBank[eSoundBusId.eSoundBus4] = "soundBus4";
		
			//Music Bus
			_MusicBusBank[eMusicBusId.eAmbianceBus] = "ambianceBus";
			_MusicBusBank[eMusicBusId.eMusicBus] = "musicBus";
			
		}


		/**
		 * Init the Master Audio Buses
		 */
		void InitBuses()
		{
			// The arrays take their sizes from the name tables, so InitBanks has to run first, as
			// Start does.
			_soundBuses = new GroupBus[_SoundBusBank.Count];
			_musicBuses = new GroupBus[_MusicBusBank.Count];
			
			for(int i = 0; i < _SoundBusBank.Count; ++i)
			{
				// For example, i = 2 casts to eSoundBus3 and grabs the bus named "soundBus3".
				_soundBuses[i] = MasterAudio.GrabBusByName(_SoundBusBank[(eSoundBusId)i]);
			}

			for(int i = 0; i < _MusicBusBank.Count; ++i)
			{
				_musicBuses[i] = MasterAudio.GrabBusByName(_MusicBusBank[(eMusicBusId)i]);
			}
		}

		/**
		 * Play a sound from the sound bank based on sound id.
		 */
		public PlaySoundResult PlaySound(eSoundId id, string variation = null, eSoundId fallbackSound = eSoundId.eInvalidSoundId, float volume = 1f, float pitch = 1f)
		{
			// Callers get null both when sound is disabled and before initialization.
			if(disableAll || !_initialized)
			{
				return null;
			}
			if(!_soundBanks.ContainsKey(id))
			{
				if(fallbackSound == eSoundId.eInvalidSoundId)
				{
					Debug.Assert(false, "Sound not found : {0}", id);
				}
				else
				{
					// When the id is unknown and a fallback is given, the fallback plays directly,
					// without the requested variation name.
					Debug.Assert(_soundBanks.ContainsKey(fallbackSound), "Fallback sound not valid " + fallbackSound);
					return MasterAudio.PlaySound(_soundBanks[fallbackSound], volume: volume, pitch: pitch);
				}
			}
			
			PlaySoundResult result = MasterAudio.PlaySound(_soundBanks[id], volume: volume, pitch: pitch, variationName: variation);
			
			// If MasterAudio returns null for the requested sound, the fallback is tried once with
			// the same volume and pitch.
			if(result == null && fallbackSound != eSoundId.eInvalidSoundId)
			{
				result = MasterAudio.PlaySound(_soundBanks[fallbackSound], volume: volume, pitch: pitch);
			}
			return result;
		}

		public void PlayMusicUntilFinished(eMusicId id, int priority)
		{
			if(disableAll || !_initialized)
			{
				return;
			}
			// The MasterAudio wait enumerator is stepped once per frame by PlayWithCallback, and
			// the empty callback runs when it ends.
			StartCoroutine(PlayWithCallback(MasterAudio.PlaySoundAndWaitUntilFinished(_ambianceMusicBanks[id]), () => {}));
		}

		/**
		 * Play ambiance music sound based on music id.
		 */
		public void PlayAmbiance(eMusicId id)
		{
			if(disableAll || !_initialized)
			{
				return;
			}
			
			// Ids that are not in the table play nothing and leave currentAmbiance unchanged. This
			// includes eInvalidMusicId, which findMusicIdFromView returns for unmapped views.
			if(_ambianceMusicBanks.ContainsKey(id))
			{
				currentAmbiance = MasterAudio.PlaySound(_ambianceMusicBanks[id]);
			}
			else
			{
				Debug.Assert(!_ambianceMusicBanks.ContainsKey(id), "ambiance id not valid : " + id);
			}
		}

		/**
		 * Play background music based on music id and priority.
		 */
		public void PlayMusicWithPriority(eMusicId id, eMusicPriority priority)
		{
			if(disableAll || !_initialized)
			{
				return;
			}
			// Music that is playing is cut only by an equal or higher priority. A lower priority
			// request is ignored while higher priority music is still playing.
			if(currentMusic != null && currentMusic.ActingVariation.IsPlaying && currentPriority <= priority)
			{
				// The old music is stopped before the new one starts, and its priority is replaced
				// so later requests compare against the new music.
				currentMusic.ActingVariation.Stop(false);
				currentMusic = MasterAudio.PlaySound(_ambianceMusicBanks[id]);
				currentPriority = priority;
			}
			else if(currentMusic == null || !currentMusic.ActingVariation.IsPlaying)
			{
				currentMusic = MasterAudio.PlaySound(_ambianceMusicBanks[id]);
				currentPriority = priority;
			}			
		}

		/// <summary>
		/// Advances the inner enumerator once per frame and discards what it yields, then calls
		/// onComplete once it is exhausted.
		/// </summary>
		private IEnumerator PlayWithCallback(IEnumerator soundToPlay, System.Action onComplete)
		{
			while (soundToPlay.MoveNext())
			{
				yield return null;
			}
			onComplete();
		}

		/**
		 * Mute and unmute all sound buses.
		 * */
		public void MuteUnmuteSoundBuses(bool toggle)
		{
			foreach(GroupBus bus in _soundBuses)
			{
				if(toggle)
				{
					MasterAudio.MuteBus(bus.busName);
				}
				else
				{
					MasterAudio.UnmuteBus(bus.busName);
				}
			}
			
			// true means muted, and the value is stored after every bus has been switched.
			_isSoundOff = toggle;
		}

		/**
		 * Mute and unmute all music buses.
		 * */
		public void MuteUnmuteMusicBuses(bool toggle)
		{
			foreach(GroupBus bus in _musicBuses)
			{
				if(toggle)
				{
					MasterAudio.MuteBus(bus.busName);
				}
				else
				{
					MasterAudio.UnmuteBus(bus.busName);
				}
			}
			
			_isMusicOff = toggle;
		}
		
		/**
		 * Update all sound buses volume.
		 * */
		public void UpdateSoundVolume(float volume)
		{
			//Ensure volume range.
			volume = Mathf.Clamp(volume, 0f, 1f);

			//Loop through all the sound buses
			foreach(GroupBus bus in _soundBuses)
			{
				// A requested volume of 1.4 was clamped to 1, so each bus and soundVolume get 1.
				MasterAudio.SetBusVolumeByName(bus.busName, volume);
			}
			
			_soundVolume = volume;
		}
		
		/**
		 * Update all music buses volume.
		 * */
		public void UpdateMusicVolume(float volume)
		{
			//Ensure volume range.
			volume = Mathf.Clamp(volume, 0f, 1f);

			//Loop through all the music buses.
			foreach(GroupBus bus in _musicBuses)
			{
				MasterAudio.SetBusVolumeByName(bus.busName, volume);
			}

			_musicVolume = volume;
		}

		private void Update () 
		{
			if(_initialized)
			{
				UpdateRandomAmbiance();
			}
			else
			{
				// Initialization waits until the game, the user and the views all exist, no
				// transition is running and the workshop layout is showing.
				if(Game.instance != null && Game.instance.user != null && Game.instance.views != null && !Game.instance.views.IsInTransition())
				{
					if(Game.instance.views.IsInLayout<LayoutWorkshop>())
					{
						_initialized = true;
					}
				}
			}
		}

		private void UpdateRandomAmbiance()
		{
			randomTimer -= Time.deltaTime;
			currentView = Game.instance.views.layout;
			// The comparison is by reference, so any new layout instance stops the old ambiance
			// and starts the one mapped for the new view.
			if(System.Object.ReferenceEquals(currentView, previousView) == false)
			{
				if(currentAmbiance != null)
				{
					currentAmbiance.ActingVariation.Stop(false);
				}
				PlayAmbiance(findMusicIdFromView(currentView));
			}
			else if((currentView != null && currentAmbiance != null && !currentAmbiance.ActingVariation.IsPlaying) || (currentView != null && currentAmbiance == null))
			{
				PlayAmbiance(findMusicIdFromView(currentView));
			}
			if(randomTimer < 0f)
			{
				alterned = !alterned;
				// The int overload of Random.Range excludes its maximum, so the delay is 60 to 119
				// seconds.
				randomTimer = Random.Range(60, 120);
				// The tavern is skipped, so its ambiance plays without navigation music on top.
				if(alterned && !(currentView is LayoutTavern))
				{
					PlayMusicWithPriority(eMusicId.eMusic_Navigation, eMusicPriority.medium);
				}
			}
			// This is read after PlayAmbiance, so a layout change during this frame is caught on
			// the next frame.
			previousView = Game.instance.views.layout;
		}

		private eMusicId findMusicIdFromView(ViewLayout view)
		{
			// Layouts outside the checks below, and a null view, keep eInvalidMusicId, which
			// PlayAmbiance ignores.
			eMusicId result = eMusicId.eInvalidMusicId;
			
			if(view != null)
			{
				// The workshop, city and visit layouts all share the city ambiance.
				if(view is LayoutWorkshop)
				{
					result = eMusicId.eMusic_City;
				}
				else if(view is LayoutCity)
				{
					result = eMusicId.eMusic_City;
				}
				else if(view is LayoutTavern)
				{
					result = eMusicId.eMusic_Tavern;
				}
				else if(view is LayoutChest)
				{
					result = eMusicId.eMusic_ChestAmbiance;
				}
				else if(view is LayoutVisit)
				{
					result = eMusicId.eMusic_City;
				}
			}
			
			return result;
		}
	}
}
