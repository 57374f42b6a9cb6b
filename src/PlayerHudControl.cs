/*
 * Drives the player's top-bar HUD. It animates gold and gem counters from the user's currency
 * change events, shows the player name, and wires buttons that open the gem shop, energy refill,
 * player detail, cheats, settings and rankings. It also tracks a limited-time offer banner. Start
 * subscribes to user data callbacks and registers this HUD as Game.instance.playerHud, and
 * OnDestroy removes the same subscriptions and listeners. The mode, shortMenu and force flags
 * together decide which buttons are visible, while ShowUI hides or restores the whole HUD and some
 * panels of other views.
 */
#define BELLANOR_DEBUG
using UnityEngine;
using System;
using System.Linq;
using TMPro;

namespace Bellanor 
{
	// ---------------------------------------------------------------------------
	//
	public class PlayerHudControl : Control
	{
		/// <summary>
		/// Regular shows the full button set. MenuShort hides the player, settings and rankings
		/// buttons, and hides energy and inventory unless their force flags are set.
		/// </summary>
		public enum Mode 
		{
			Regular = 0,
			MenuShort = 1
		}
		
		/// <summary>
		/// Starts as Regular, so a first shortMenu = 0 changes nothing and does not touch the
		/// buttons.
		/// </summary>
		Mode _mode = Mode.Regular;
		/// <summary>
		/// Any nonzero value selects MenuShort; for example, shortMenu = 2 gives the same layout as
		/// 1.
		/// </summary>
		int _shortMenu = 0;
		bool _forceShowInventory = false;
		bool _forceShowEnergy = false;

		public TextMeshProUGUI textGold;
		public TextMeshProUGUI textGems;
		public RectTransform limitedSpecialOffers;
		public TextMeshProUGUI textLimitedSpecialOffers;
		public TextMeshProUGUI textName;
		public InventoryHudControl inventoryHudControl;
		public RankingsControl rankingsControlPrefab;
		public UnityEngine.RectTransform panelGold;
		public UnityEngine.UI.Button buttonPlayer;
		public UnityEngine.UI.Button buttonCheat;
		public UnityEngine.UI.Button buttonGems;
		public UnityEngine.UI.Button buttonEnergy;
		public UnityEngine.UI.Button buttonSettings;
		public UnityEngine.UI.Button buttonRankings;
		public UnityEngine.UI.Button exitScreenshotButton;
		public SettingsControl settingsPrefab;

		private Mode mode 
		{
			get { return _mode; }
			// Acts only on a real change, so reassigning the current mode leaves the buttons as
			// ShowUI or the force setters last set them.
			set {
				if(_mode != value)
				{
					_mode = value;
					// Unity's overloaded null check is true once this component has been
					// destroyed, and the button updates are then skipped.
					if(this != null)
					{
						buttonPlayer.gameObject.SetActive(mode == Mode.Regular);
						// Energy and inventory stay visible in MenuShort when the matching force
						// flag is true.
						buttonEnergy.gameObject.SetActive((mode == Mode.Regular) || forceShowEnergy);
						buttonSettings.gameObject.SetActive(mode == Mode.Regular);
						buttonRankings.gameObject.SetActive(mode == Mode.Regular);
						inventoryHudControl.gameObject.SetActive((mode == Mode.Regular) || forceShowInventory);
					}
				}
			}
		}

		public int shortMenu
		{
			get { return _shortMenu; }
			set { 
				_shortMenu = value; 
				// Every assignment runs the mode setter, which itself ignores an unchanged mode.
				mode = _shortMenu == 0 ? Mode.Regular : Mode.MenuShort;
			}
		}

		public bool forceShowInventory
		{
			get { return _forceShowInventory; }
			set { 
				_forceShowInventory = value; 
				// Recomputes only the inventory visibility, using the same rule as the mode setter
				// so the two agree.
				if(this != null) { inventoryHudControl.gameObject.SetActive((mode == Mode.Regular) || forceShowInventory); }
			}
		}

		public bool forceShowEnergy
		{
			get { return _forceShowEnergy; }
			set { 
				_forceShowEnergy = value; 
				if(this != null) { buttonEnergy.gameObject.SetActive((mode == Mode.Regular) || forceShowEnergy); }
			}
		}

		/// <summary>
		/// Both tweeners are created near the end of Start from the current values, and the change
		/// handlers animate them afterwards.
		/// </summary>
		private TextTweener _goldTweener;
		private TextTweener _gemsTweener;
		/// <summary>
		/// Set by UpdateSpecialOffer and read every frame by Update.
		/// </summary>
		private bool _hasLimitedOffers = false;
		private StarterPackageData _limitedOffer;


		bool _isGoldLocked;
		public bool isGoldLocked
		{
			get { return _isGoldLocked; }
			set 
			{ 
				// While gold is locked, changes do not animate the counter. Unlocking immediately
				// tweens it to the current gold value, which catches up on any changes made in the
				// meantime.
				_isGoldLocked = value;
				if(!_isGoldLocked) { OnGoldChange (null, null); }
			}
		}
		
		bool _isGemsLocked;
		public bool isGemsLocked
		{
			get { return _isGemsLocked; }
			set 
			{ 
				// Same rule as gold: unlocking tweens the gem counter to the current gems value.
				_isGemsLocked = value;
				if(!_isGemsLocked) { OnGemsChange (null, null); }
			}
		}








		// -----------------------------------------------------------------------
		//
		protected override void Start()
		{
			base.Start ();

			// Each subscription here has a matching removal in OnDestroy. Adding one without the
			// other leaves the user objects calling into a destroyed HUD.
			Game.instance.user.Gold.onChange += OnGoldChange;
			Game.instance.user.Gems.onChange += OnGemsChange;
			Game.instance.user.PlayerName.onChange += OnNameUpdate;
			textName.text = Game.instance.user.Name;
			
			buttonGems.onClick.AddListener(OnButtonGems); 
			buttonEnergy.onClick.AddListener(OnButtonEnergy);
			buttonPlayer.onClick.AddListener(OnButtonPlayer);
			exitScreenshotButton.onClick.AddListener(OnExitScreenshot);
		
			Game.instance.user.Flags.callbackContext.onChanges += this.UpdateSpecialOffer;
			// Runs once right away so the offer state is set before any flag change arrives.
			UpdateSpecialOffer(null, null);

			buttonCheat.onClick.AddListener(OnButtonCheats);
			// In the final build the cheat button is hidden, though its listener stays attached.
			if(Game.IsFinalVersion())
			{
				buttonCheat.gameObject.SetActive(false);
			}


			// The tweeners start at the current values, so the counters show those values without
			// animating when the HUD opens.
			_goldTweener = new TextTweener(textGold, Game.instance.user.Gold.value, null, null);
			_gemsTweener = new TextTweener(textGems, Game.instance.user.Gems.value, null, null);

			// Registers this HUD globally so other code can reach it through
			// Game.instance.playerHud.
			Game.instance.playerHud = this;
		}

		// -----------------------------------------------------------------------
		//
		protected override void OnDestroy()
		{
			base.OnDestroy ();

			Game.instance.user.Gold.onChange -= OnGoldChange;
			Game.instance.user.Gems.onChange -= OnGemsChange;
			Game.instance.user.PlayerName.onChange -= OnNameUpdate;
			Game.instance.user.Flags.callbackContext.onChanges -= this.UpdateSpecialOffer;

			buttonCheat.onClick.RemoveListener(OnButtonCheats);
			buttonGems.onClick.RemoveListener(OnButtonGems);
			buttonEnergy.onClick.RemoveListener(OnButtonEnergy);
			buttonPlayer.onClick.RemoveListener(OnButtonPlayer);
			exitScreenshotButton.onClick.RemoveListener(OnExitScreenshot);
		}

		/// <summary>
		/// Passing false hides the HUD's elements, the workshop panel, the navigation objectives
		/// panel and the navigation control, and shows only the exit-screenshot button; passing
		/// true reverses this. Views that are not laid out are skipped. Restoring activates every
		/// listed button without consulting mode or the force flags.
		/// </summary>
		public void ShowUI(bool value)
		{
			ViewWorkshop view = Game.instance.views.GetLayoutView<ViewWorkshop>();
			if(view != null)
			{
				view.workshopPanel.gameObject.SetActive(value);
			}

			ViewNavigation viewNav = Game.instance.views.GetLayoutView<ViewNavigation>();
			if(viewNav != null)
			{
				viewNav.objectivesPanel.gameObject.SetActive(value);
				NavigationControl navigation = viewNav.GetNavigationControl();
				if(navigation != null)
				{
					navigation.gameObject.SetActive(value);
				}
			}

			panelGold.gameObject.SetActive(value);
			buttonGems.gameObject.SetActive(value);
			buttonPlayer.gameObject.SetActive(value);
			buttonEnergy.gameObject.SetActive(value);
			buttonSettings.gameObject.SetActive(value);
			buttonRankings.gameObject.SetActive(value);
			inventoryHudControl.gameObject.SetActive(value);
			exitScreenshotButton.gameObject.SetActive(!value);
		}

		private void OnExitScreenshot()
		{
			ShowUI(true);
		}

		// -------------------------------------------------------------
		// 
		void OnGoldChange(object sender, CallbackArg arg)
		{
			// Targets the current total rather than a delta, so repeated events just retarget the
			// tween. The null arguments passed by the lock setters are never read.
			if(!isGoldLocked)
			{
				_goldTweener.TweenTo(Game.instance.user.Gold.value, 1d, TweenerEasing.ExpoOut);
			}
		}

		// -------------------------------------------------------------
		// 
		void OnGemsChange(object sender, CallbackArg arg)
		{
			if(!isGemsLocked)
			{
				_gemsTweener.TweenTo(Game.instance.user.Gems.value, 1d, TweenerEasing.ExpoOut);
			}
		}

		// -------------------------------------------------------------
		// 
		private void UpdateSpecialOffer(object sender, CallbackArgs e)
		{
			// The banner is hidden here, and only Update shows it again once _hasLimitedOffers is
			// set.
			_hasLimitedOffers = false;
			_limitedOffer = null;

			limitedSpecialOffers.gameObject.SetActive(false);

			foreach (var package in Game.instance.data.starterPackages.Select(x => x.Value))
			{
				// Only time-limited, valid packages count, and the one with the most time left
				// wins. For example, offers with 2h and 5h left pick the 5h one.
				if(package.expiresType == StarterPackageData.ExpiresType.TimeLimited && package.isValid)
				{
					// _limitedOffer is cleared at the start of this method, so each pass
					// picks only among the current packages.
					if(_limitedOffer == null || package.timeLeft > _limitedOffer.timeLeft)
					{
						_limitedOffer = package;
						_hasLimitedOffers = true;
					}
				}
			}
		}

		void OnNameUpdate(object sender, CallbackArg e)
		{
			textName.text = Game.instance.user.Name;
		}

		// -------------------------------------------------------------
		// 
		private void OnButtonGems()
		{
			// Creates the gem shop only when none is open, so repeated taps do not stack copies.
			if(Game.instance.views.GetView<ViewGemPackages>() == null)
			{
				Game.instance.views.ViewCreate<ViewGemPackages>().ViewShow();
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
			}

		}
		
		// -------------------------------------------------------------
		// 
		private void OnButtonEnergy()
		{
			// The refill popup opens only when energy is below the energy_capacity modifier and
			// PopupUtils.energyRefillRef is zero.
			if(Game.instance.user.Energy < (long)Game.instance.user.Modifier.value["energy_capacity"] &&
			   PopupUtils.energyRefillRef == 0)
			{
				
				PopupUtils.EnergyRefillPopupShow(new Action(
					delegate()
					{
						// The action flushes any open dialog's command stack before it sends the
						// refill request.
						var dialogView = Game.instance.views.GetView<ViewDialog>();
					
						if(dialogView != null)
						{
							dialogView.dialogControl.FlushCommandStack();
						}
						
						ServerCommand command = new ServerCommand();
						// The cost is read when the action runs, not when the popup opens. It is
						// sent as gemsPrediction and logged to analytics as a float.
						long costs = Game.instance.user.RefillEnergyCost;
						command.Send("command", "RefillEnergy", "gemsPrediction", costs);
						Analytics.LogEvent ("Gems:Purchase:RefillHearts:{0}", (float)costs);

					}));
			}
		}

		// -------------------------------------------------------------
		// 
		private void OnButtonPlayer()
		{
			// Opens the player detail only when no UI layer is active, so it never stacks over
			// another window.
			if(WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
			{
				var view = Game.instance.views.ViewCreate<ViewDetail>();
				view.shopkeeper = Game.instance.user.Shopkeeper;
				view.ViewShow();
			}
		}

		public void OnButtonCheats()
		{
			// With cheats allowed this opens a single cheat view; otherwise the button toggles the
			// bootstrap debug display string.
			if(Game.instance.allowCheats)
			{
				if(Game.instance.views.GetView<ViewCheats>() == null)
				{
					Game.instance.views.ViewCreate<ViewCheats>().ViewShow();
				}
			}
			else
			{
				Bootstrap.instance.ToggleDebugDisplayString();
			}
		}
		
		public void OnButtonViewRanking()
		{
			Game.instance.views.ViewCreate<ViewRanking>().ViewShow();
		}
	
		public void OnSettings()
		{
			// Uses the same empty-layer check as OnRankings, but the cloned settings control
			// becomes a popup window instead of a full-screen one.
			if(WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
			{	
				var control = Control.Clone<SettingsControl>(settingsPrefab, false);
				WindowManager.instance.SetPopupWindow(control);
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
			}
		}
		
		public void OnRankings()
		{
			if(WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
			{
				var control = Control.Clone<RankingsControl>(rankingsControlPrefab, false);
				WindowManager.instance.SetFullScreenWindow(control);

				Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
			}
		}

		// --------------------------------------------------------------------------
		//
		void Update()
		{
			// Runs every frame so the time-left text counts down; the text is rebuilt each time
			// from the localized labels and Utils.FormatTimeSpan.
			if(_hasLimitedOffers)
			{
				if(Game.instance.user.CanSeeLimitedOffer())
				{
					if(!_limitedOffer.isExpired)
					{
						limitedSpecialOffers.gameObject.SetActive(true);
						// <size=-1> is TextMeshPro rich text that draws the time-left line one
						// size smaller than the label.
						textLimitedSpecialOffers.text = string.Format("{0}\n<size=-1>({1})", Game.instance.text.GetText("gem_package_limited_offers"), string.Format(Game.instance.text.GetText("time_left"), Utils.FormatTimeSpan(_limitedOffer.timeLeft)));
					}
					else
					{
						limitedSpecialOffers.gameObject.SetActive(false);
						// Clearing the flag stops the per-frame work until UpdateSpecialOffer
						// finds another offer.
						_hasLimitedOffers = false;
					}
				}
				else
				{
					// The banner is hidden while the user may not see offers, but
					// _hasLimitedOffers stays set, so it returns when CanSeeLimitedOffer becomes
					// true.
					limitedSpecialOffers.gameObject.SetActive(false);
					textLimitedSpecialOffers.text = string.Empty;
				}
			}

		}
	}

	// ---------------------------------------------------------------------------

}
