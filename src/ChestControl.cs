/*
 * Shows the chest-opening screen: it spawns a 3D model of the selected chest, lets the player open
 * it with a key or with gems, and reveals the item the server reports. Start picks the chest,
 * spawns its model under spawnPoint and puts the small state machine into Idle. Paying goes
 * through OpenChestInternal, which locks the HUD and buttons and sends an OpenChest command. The
 * server's OpenChestEvent fills in the reward and switches the machine to Open. When Open leaves,
 * its callback unlocks the buttons and refreshes the UI. The shared flag _hasOpenedOne decides
 * whether the gems button pays or resets the chest.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
public class ChestControl : Control
{
	public ButtonController exitButton;

	// Gems button for paying with gems
	public TextMeshProUGUI gemsText;
	public ButtonController gemsButton;

	// Text to open chest
	public TextMeshProUGUI chestOpenText;
	public RectTransform gemsButtonPanel;
	public TextMeshProUGUI gemsButtonOpenAnotherText;

	// Items contained in chest and text describing them
	public TextMeshProUGUI itemContentText;

	// key button for opening the chest using the key
	public ButtonController keyButton;
	public ImageLoader keyImage;

	/// <summary>
	/// chestsImages, chestsLocked and chestsButtons are read by the same index as
	/// Game.instance.data.Chests, so all four must line up and have at least chestsImages.Length
	/// entries.
	/// </summary>
	public Image[] chestsImages;
	public ButtonToggleController[] chestsButtons;
	public TextMeshProUGUI[] chestsLocked; 
	public TextMeshProUGUI chestQuantityText;
	public RectTransform chestsButtonsPanel;
	private Machine _machine;
	public ChestCamera chestCamera { get; set; }

	public InventoryItemProxy inventoryChest { get; set; }

	//Chest model for dropping into the world
	public Transform spawnPoint { get; set; }

	//information for each item discovered
	public ItemControl itemPrefab;
	private ServerCommand _command;

	/// <summary>
	/// The Chest component of the model now under spawnPoint. It is replaced each time a model is
	/// spawned, and the same instance is handed to each new state.
	/// </summary>
	private Chest _chest;

	public ConfirmGemsPurchaseControl confirmControl;

	/// <summary>
	/// Set when the server reports an opened chest and cleared when a fresh model is spawned. While
	/// it is set, UpdateUI shows the open-another text and hides the key, and OnGems resets the
	/// chest instead of paying.
	/// </summary>
	private bool _hasOpenedOne;

	/// <summary>
	/// Index into Data.Chests and chestsButtons for the chest now shown.
	/// </summary>
	private int _currentChest;

	private ItemControl _itemControl;

	/// <summary>
	/// Base state that gives Idle and Open the chest model and camera that were current when the
	/// state was made.
	/// </summary>
	class ChestState : State
	{
		protected Chest _chest;
		protected ChestCamera _camera;

		public ChestState(Chest chest, ChestCamera camera)
		{
			_chest = chest;
			_camera = camera;
		}
	}

	class Idle : ChestState
	{
		public Idle(Chest chest, ChestCamera camera)
			: base(chest, camera)
		{
		}

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);

			_chest.anim.Play(_chest.idleAnim.name);
		}

		/// <summary>
		/// Restarts the idle clip whenever it stops or finishes a cycle, so it loops. It never
		/// returns Stop, so Idle lasts until another state replaces it.
		/// </summary>
		protected override State.Result Update()
		{
			if (_chest.anim.isPlaying == false || _chest.anim[_chest.idleAnim.name].normalizedTime >= 1f)
				_chest.anim.Play(_chest.idleAnim.name);

			return State.Result.Continue;
		}
	}

	class Open : ChestState
	{
		Action _onTransitionOut;
		public Open(Chest chest, ChestCamera camera, Action onTransitionOut = null)
			: base(chest, camera)
		{
			_onTransitionOut = onTransitionOut;
		}

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);

			// The particle instance is parented to the chest model, so destroying spawnPoint's
			// children also removes it. Passing false keeps the prefab's local transform relative
			// to the chest.
			ParticleSystem particles = Instantiate(_chest.itemPopup) as ParticleSystem;
			particles.transform.SetParent(_chest.transform, false);

			_chest.anim.Play(_chest.openAnim.name);
			_chest.anim.Blend(_chest.itemPopupAnim.name);

			// OnOpenChestEvent hides itemContent before entering this state, so the revealed item
			// only appears once the open and popup animations start.
			_chest.itemContent.gameObject.SetActive(true);
		}

		protected override void TransitionOut(State next)
		{
			base.TransitionOut(next);

			//Release the lock
			Game.instance.playerHud.inventoryHudControl.isLocked = false;

			// Runs the callback passed in by OnOpenChestEvent, which re-enables the reward text
			// and the buttons.
			Utils.Fire(_onTransitionOut);
		}

		protected override State.Result Update()
		{
			// Stops once the popup clip reaches the end of its cycle, or when nothing is playing
			// at all.
			if (_chest.anim.isPlaying == false || _chest.anim[_chest.itemPopupAnim.name].normalizedTime >= 1f)
				return State.Result.Stop;

			return State.Result.Continue;
		}
	}

	protected override void Start()
	{
		base.Start();

		_command = new ServerCommand();

		_machine = new Machine("chest");

		Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

		Game.instance.serverEventDispatcher.AddListener<OpenChestEvent>(OnOpenChestEvent, NetworkEventDispatcher.Priority.Normal);

		// A counter, not a flag: OnDestroy decrements it, so every Start must be paired with
		// exactly one OnDestroy.
		Game.instance.playerHud.shortMenu++;

		//Setup button listeners
		gemsButton.onClick.AddListener(OnGems);
		keyButton.onClick.AddListener(OnKey);
		exitButton.onClick.AddListener(OnExit);

		itemContentText.text = string.Empty;
		gemsText.text = string.Empty;

		//Setup wood chest button for first toggle. If the user hasnt opened a chest,
		//disable the possibility of clicking the other chest buttons.
		InventoryItemProxy item = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[0].uid);

		// Picks the default chest. It starts with the proxy for Chests[0], then each later chest
		// that is owned, has quantity above 0 and passes the gate below overwrites it, so the last
		// qualifying index wins. For example, if chests 0 and 2 qualify, chest 2 is chosen. If
		// none qualify, the first chest's proxy stays, even with quantity 0.
		for (int i = 0; i < chestsImages.Length; ++i)
		{			
			var chest = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[i].uid);

			if (chest == null)
			{
				chestsImages[i].color = Color.black;
				chestsLocked[i].text = "?";
				chestsButtons[i].interactable = false;
				continue;
			}

			chestsLocked[i].text = string.Empty;

			if (chest.Quantity <= 0)
			{
				chestsButtons[i].interactable = false;
				continue;
			}

			// Chests after the first stay disabled until the user has opened at least one chest.
			if(i >= 1)
			{
				if(!Game.instance.user.HasOpenedChest())
				{
					chestsButtons[i].interactable = false;
					continue;
				}
			}

			item = chest;
		}

		// A chest set by whoever created this control takes priority over the default found above.
		if (inventoryChest == null && item != null)
		{
			inventoryChest = item;
		}

		if (inventoryChest != null)
		{
			// The index comes from the chest's item data position in Data.Chests, and it drives
			// which toggle is lit and which later refreshes use.
			_currentChest = Game.instance.data.Chests.IndexOf(inventoryChest.InventoryItem.itemData);

			//Spawn Prefab into the scene for rotating
			var chest = Game.instance.assets.CloneGameObject(inventoryChest.Uid);
			chest.transform.SetParent(spawnPoint, false);

			_chest = chest.GetComponent<Chest>();

			_machine.TransitionTo(new Idle(_chest, chestCamera));

			chestsButtons[_currentChest].isToggled = true;
		}

		UpdateUI();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		//Ensure that lock is released onDestroy
		Game.instance.playerHud.inventoryHudControl.isLocked = false;

		// Every registration made in Start is undone here, so nothing keeps calling into a
		// destroyed control.
		Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

		Game.instance.playerHud.shortMenu--;

		//Cleanup chest buttons
		gemsButton.onClick.RemoveListener(OnGems);
		keyButton.onClick.RemoveListener(OnKey);
		exitButton.onClick.RemoveListener(OnExit);
		Game.instance.serverEventDispatcher.RemoveListener<OpenChestEvent>(OnOpenChestEvent);

		Utils.DestroyChildren(spawnPoint);
	}

	void UpdateFsm()
	{
		// The scheduler calls this every frame. Start only transitions the machine when a chest
		// was selected, so with no chest the machine is never updated.
		if (_machine.started)
			_machine.Update();
	}

	private void UpdateUI()
	{
		if (inventoryChest != null)
		{
			chestQuantityText.text = "x" + inventoryChest.Quantity;

			// A price of 0 shows a fixed literal instead of "0".
			if (inventoryChest.Price == 0)
				gemsText.text = "25";
			else
				gemsText.text = inventoryChest.Price.ToString();

			// Fills the localized template with the chest name, upper-cases it and widens every
			// space to five. For example, a formatted "a b" becomes "A     B".
			chestOpenText.text = string.Format(
				Game.instance.text.GetText("chest_open"),
				inventoryChest.InventoryItem.itemData.name).ToUpper().Replace(" ", "     ");

			chestOpenText.enabled = !_hasOpenedOne;
			gemsButtonPanel.gameObject.SetActive(!_hasOpenedOne);

			gemsButtonOpenAnotherText.text = _hasOpenedOne ? Game.instance.text.GetText("chest_open_another") : string.Empty;

			gemsButton.interactable = inventoryChest.Quantity > 0;

			// The key for a chest is the inventory item "key_" plus the chest uid. Its icon is
			// "icon_" plus the key uid.
			var item = Game.instance.user.FindInventoryItemProxyByUid("key_" + inventoryChest.Uid);

			if (item != null  && item.Quantity > 0 && !_hasOpenedOne)
			{
				keyButton.gameObject.SetActive(true);

				keyButton.interactable = inventoryChest.Quantity > 0;

				keyImage.LoadAsync("icon_" + item.Uid);
			}
			else
			{
				keyButton.gameObject.SetActive(false);
			}
		}
		else
		{
			gemsButtonOpenAnotherText.text = string.Empty;
			gemsButton.interactable = false;
			chestQuantityText.text = string.Empty;
			gemsText.text = string.Empty;
			chestOpenText.text = string.Empty;
			keyButton.gameObject.SetActive(false);
		}
	}

	void OpenChestInternal()
	{
		// Both the key path and the gems path come through here, so each logs the same purchase
		// event.
		Analytics.LogEvent(string.Format("Gems:Purchase:Chest:{0}", inventoryChest.Uid));

		//Lock locking the chest view
		Game.instance.playerHud.inventoryHudControl.isLocked = true;

		//Post to server
		_command.Send("command", "OpenChest", "itemUid", inventoryChest.Uid);

		// The reward arrives later through OnOpenChestEvent. Until then, the chest and exit
		// buttons stay disabled and the HUD stays locked.
		LockButtons();
	}

	void OnKey()
	{
		// Disabled at once so a second click cannot send another command before the reply.
		keyButton.interactable = false;
		OpenChestInternal();
	}

	void OnGems()
	{
		// After a reveal, this button starts over with a fresh model of the same chest and sends
		// nothing to the server. These are the same steps as SpawnAndDropCurrentChest, with the
		// old model removed first.
		if (_hasOpenedOne)
		{
			Utils.DestroyChildren(spawnPoint);
			itemContentText.text = string.Empty;

			var chest = Game.instance.assets.CloneGameObject(inventoryChest.Uid);
			chest.transform.SetParent(spawnPoint, false);

			_chest = chest.GetComponent<Chest>();

			_hasOpenedOne = false;
			UpdateUI();
			_machine.TransitionTo(new Idle(_chest, chestCamera));

		}
		else
		{
			//Fetch price
			var sum = inventoryChest.Price;

			// The gem balance is checked even for a free chest. A price of 0 always passes, since
			// any balance of 0 or more is enough.
			if (Game.instance.user.Gems >= sum)
			{
				if (Game.instance.user.FreeChest)
				{
					OpenChestInternal();
				}
				else
				{
					confirmControl.gameObject.SetActive(true);
					// The command is sent only if the dialog returns Confirm. Any other result
					// leaves the screen unchanged.
					confirmControl.Init((result) =>
					{
						switch (result)
						{
							case ConfirmGemsPurchaseControl.DialogResult.Confirm:
								// Post to server

								OpenChestInternal();
								break;
						}

						return;
					});
				}

			}
			else
			{
				gemsButton.gameObject.SetActive(true);
				// With too few gems, nothing is sent and the missing-gems popup is shown instead.
				PopupUtils.MissingGemsShow(false);
			}
		}
	}

	private void OnOpenChestEvent(System.Object sender, NetworkEventDispatcher.EventArgs args)
	{
		OpenChestEvent evt = args.evt as OpenChestEvent;
		if (evt != null)
		{
			// Uses inventoryChest as it is when the reply arrives, so the chest must not have been
			// changed while the command was pending.
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_ChestOpen, inventoryChest.Uid);

			//Reveal item
			_hasOpenedOne = true;
			Dictionary<string, object> output = evt.content;

			_itemControl = Clone(this.itemPrefab);
			// The payload keys are q (quality, converted from any numeric type), u (item uid), r
			// and c. The direct casts on r and c require them to arrive boxed as exactly bool and
			// long, or an InvalidCastException is thrown. A quality of 0 or less adds no quality
			// text to the message.
			_itemControl.quality = Convert.ToInt32(output["q"]);
			var item = Game.instance.data.FindItem(output["u"] as string);

			//Get the quality of the reward for the text
			var quality = _itemControl.quality > 0 ? Game.instance.data.GetText("item_quality_" + _itemControl.quality) : string.Empty;

			//if reward recipe, show as a recipe
			if ((bool)output["r"])
			{
				//Text
				itemContentText.text = string.Format(
					Game.instance.text.GetText("chest_recipe", true),
					Utils.FormatTitle(item.name));

				// Recipe rewards get the recipe message and are drawn desaturated in recipe mode.
				// They do not use the count or quality text.
				_itemControl.mode = ItemControl.Mode.Recipe;
				_itemControl.style = ItemControl.Style.Desaturate;
			}
			else
			{
				itemContentText.text = string.Format(
					Game.instance.text.GetText("chest_collected_item_message"),
					(long)output["c"],
					quality,
					Utils.FormatTitle(item.name));
			}

			_itemControl.data = item;

			// The item view is attached to the chest's item socket, so it moves with the model and
			// goes away when the model is destroyed.
			_itemControl.SetParent(_chest.itemContent);

			//Reset rotation
			itemContentText.enabled = false;
			_itemControl.rectTransform.localRotation = Quaternion.identity;
			chestOpenText.enabled = false;
			// The reward text, open prompt and item socket are all hidden here. Open.TransitionIn
			// shows the socket again, and the callback below restores the text.
			_chest.itemContent.gameObject.SetActive(false);

			// Because _hasOpenedOne is now true, the UpdateUI in this callback shows the
			// open-another state and hides the key button.
			_machine.TransitionTo(new Open(_chest, chestCamera, () =>
			{
				//Restore lock button
				itemContentText.enabled = true;
				UnlockButtons();
				UpdateUI();
			}));
		}
	}

	private void OnExit()
	{
		//Release the lock
		Game.instance.playerHud.inventoryHudControl.isLocked = false;

		// Returns to the state matching the layout shown before this screen. Any other layout,
		// including none, falls back to the workshop.
		ViewLayout view = Game.instance.views.previousLayout;
		{
			if (view is LayoutWorkshop)
			{
				Game.instance.gameMachine.TransitionTo<StateWorkshop>();
			}
			else if (view is LayoutCity)
			{
				Game.instance.gameMachine.TransitionTo<StateCity>();
			}
			else if (view is LayoutTavern)
			{
				Game.instance.gameMachine.TransitionTo<StateTavern>();
			}
			else
				Game.instance.gameMachine.TransitionTo<StateWorkshop>();
		}
	}

	/// <summary>
	/// Does not clear spawnPoint itself, so callers must remove the previous model first, as
	/// DropChest does.
	/// </summary>
	private void SpawnAndDropCurrentChest()
	{
		itemContentText.text = string.Empty;

		//Spawn Prefab into the scene for rotating
		var chest = Game.instance.assets.CloneGameObject(inventoryChest.Uid);
		chest.transform.SetParent(spawnPoint, false);

		_chest = chest.GetComponent<Chest>();

		_hasOpenedOne = false;
		UpdateUI();
		_machine.TransitionTo(new Idle(_chest, chestCamera));
	}

	public void DropChest(int chestIndex)
	{
		// _currentChest changes even when the user owns no such chest. In that case inventoryChest
		// becomes null, while the spawned model and the UI are left as they were.
		_currentChest = chestIndex;

		inventoryChest = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[_currentChest].uid);

		if (inventoryChest != null)
		{
			Utils.DestroyChildren(spawnPoint);

			SpawnAndDropCurrentChest();
		}			
	}

	/// <summary>
	/// Used for the server round trip. The chest panel is hidden as well as disabled, so the
	/// selection cannot change while a command is pending.
	/// </summary>
	private void LockButtons()
	{
		//Lock chest buttons & exit button to prevent navigation
		foreach (var t in chestsButtons)
		{
			t.interactable = false; //Buttons only during nonspending
		}

		gemsButton.interactable = false;
		exitButton.interactable = false;
		chestsButtonsPanel.gameObject.SetActive(false);
	}

	/// <summary>
	/// Recomputes each chest toggle from ownership and quantity only; unlike Start, it does not
	/// apply the first-chest gate.
	/// </summary>
	private void UnlockButtons()
	{
		//We still want lock the buttons that are disabled
		for (int i = 0; i < chestsButtons.Length; ++i)
		{
			var hasChest = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[i].uid);
			chestsButtons[i].interactable = hasChest != null && hasChest.Quantity > 0 ? true : false;
		}

		gemsButton.interactable = true;

		exitButton.interactable = true;
		chestsButtonsPanel.gameObject.SetActive(true);
	}
}
}
