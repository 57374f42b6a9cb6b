/*
 * Two HUD controls that react to events on the shared Game.instance. InventoryHudControl animates
 * a 0–1 slider and a "count/capacity" label whenever the inventory count or a modifier changes,
 * unless it is locked. NavigationControl reads the current game-machine state (workshop, city or
 * tavern) to decide which buttons are shown. It reads user permissions to decide which are
 * clickable, and redoes all of this in UpdateVisibility whenever a subscribed event fires.
 * Handlers are attached in Start and detached in OnDestroy. Chat broadcasts set two notification
 * flags, which OnChat, ResetNotifIcon and OnChatDestroyed clear or pass on to the opened chat
 * window.
 */
using Bellanor;
using NetData;
using SimpleJSON;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  // Inventory
  public class InventoryHudControl : Control
  {
    public Button inventoryButton;
    public Slider inventoryBar;
    public TMPro.TextMeshProUGUI inventoryText;

    SliderTweener _inventorySliderTweener;
    TextTweener _inventoryTextTweener;

    /// <summary>
    /// While true, UpdateUI returns without touching the slider or text. Setting it back to false
    /// calls UpdateUI once, so the display catches up on changes made while locked. Setting it to
    /// true triggers nothing.
    /// </summary>
    bool _isLocked = false;
    public bool isLocked
    {
      get { return _isLocked; }
      set
      {
        _isLocked = value;
        if (!_isLocked)
        {
          UpdateUI();
        }
      }
    }

    protected override void Start()
    {
      base.Start();

      Game.instance.user.InventoryCount.onChange += OnInventoryChange;
      // A modifier change refreshes the display too, re-reading both the count and
      // StorageCapacity.
      Game.instance.user.Modifier.onChange += OnModifierChange;

      inventoryBar.minValue = 0;
      inventoryBar.maxValue = 1;

      long currentInventory = Game.instance.user.InventoryCount;
      long totalInventory = Game.instance.user.StorageCapacity;

      // The double casts avoid integer division. For example, 30 items in a capacity of 120 give
      // 0.25, which fits the 0–1 slider range set just above.
      _inventorySliderTweener = new SliderTweener(inventoryBar, (double)currentInventory / totalInventory);
      // {0} receives the tweened count, followed by "/" and the capacity in grey, smaller rich
      // text, e.g. "30/120". The capacity is fixed into the format string, so UpdateUI has to
      // rebuild it.
      _inventoryTextTweener = new TextTweener(inventoryText, currentInventory, "{0}<#B6B6B4><size=-10>/" + totalInventory);

      inventoryButton.onClick.AddListener(OnInventory);
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      Game.instance.user.InventoryCount.onChange -= OnInventoryChange;
      Game.instance.user.Modifier.onChange -= OnModifierChange;

      inventoryButton.onClick.RemoveListener(OnInventory);
    }

    void OnInventoryChange(object sender, CallbackArg e)
    {
      UpdateUI();
    }

    void OnModifierChange(object sender, CallbackArg e)
    {
      UpdateUI();
    }

    void UpdateUI()
    {
      if (!isLocked)
      {
        long currentInventory = Game.instance.user.InventoryCount;
        long totalInventory = Game.instance.user.StorageCapacity;

        _inventorySliderTweener.TweenTo((float)currentInventory / totalInventory, 0.5, TweenerEasing.ExpoInOut);
        // The format is replaced before the text tween starts, so the label shows the new capacity
        // during the animation.
        _inventoryTextTweener.format = "{0}<#B6B6B4><size=-10>/" + totalInventory;
        _inventoryTextTweener.TweenTo(currentInventory, 0.5, TweenerEasing.ExpoInOut);
      }
    }

    void OnInventory()
    {
      // A new inventory view opens only when none exists and the chest state is not active, so
      // repeated clicks never stack views.
      if (Game.instance.views.GetView<ViewInventory>() == null && !Game.instance.gameMachine.InIn<StateChest>())
      {
        Game.instance.views.ViewCreate<ViewInventory>().ViewShow();
        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
      }
    }
  }
  
  // Navigation
  public class NavigationControl : Control
  {
    /// <summary>
    /// Groups game states so UpdateVisibility can decide per button where it appears. None covers
    /// every state not matched below, and in that state all state-dependent buttons are hidden.
    /// </summary>
    enum Type : int
    {
      None,
      Shop,
      City,
      Tavern
    }

    public ChatControl chatControl { get; set; }

    public GridLayoutGroup gridLayout;
    public ButtonController workers;
    public Image workersNotification;
    public ButtonController heroes;
    public Image heroesNotification;
    public ButtonController modules;
    public Image modulesNotification;
    public ButtonController tradeHouse;
    public Image tradeNotification;
    public ButtonController cityFinder;
    public ButtonController cityMembers;
    public ButtonController chests;
    public ButtonController invites;
    public Image invitesNotification;
    public ButtonController chat;
    public Image chatNotificationImage;

    public ChatControl chatPrefab;
    public CityFinderControl finderPrefab;
    public TradeControl tradePrefab;
    public MayorCityControl cityPrefab;
    public CityInvitesControl invitesPrefab;

    /// <summary>
    /// These are set by OnBroadcast and cleared by OnChat or ResetNotifIcon. They record which chat
    /// channel raised the badge on the chat button.
    /// </summary>
    bool _cityChatNotifVisible = false;
    bool _worldChatNotifVisible = false;

    protected override void Start()
    {
      base.Start();

      Game.instance.user.Tutorials.Flag1.onChange += OnTutorialChanges;
      Game.instance.user.Level.onChange += OnTutorialChanges;
      Game.instance.views.onLayoutCreated += OnLayoutChange;
      Game.instance.user.City.onMayorChange += OnMayorChange;
      Game.instance.user.invitations.onChange += OnInvitationsChange;
      Game.instance.user.Trades.onChildChange += OnTradesChanges;

      // Completing a quest can grant a chest, which changes whether the chests button is
      // clickable.
      Game.instance.serverEventDispatcher.AddListener<CompleteQuestEvent>(OnCompleteQuestEvent);

      Game.instance.recentUnlockManager.onChange += UpdateVisibility;

      // Chat may be absent. In that case no broadcast badge can ever appear, and the chat button
      // stays non-interactable.
      if (Game.instance.chat != null)
      {
        Game.instance.chat.onBroadcast += OnBroadcast;
      }

      workers.onClick.AddListener(OnWorkers);
      heroes.onClick.AddListener(OnHeroes);
      modules.onClick.AddListener(OnModules);
      tradeHouse.onClick.AddListener(OnTradeHouse);
      cityFinder.onClick.AddListener(OnCityFinder);
      cityMembers.onClick.AddListener(OnCityMembers);
      chests.onClick.AddListener(OnChests);
      invites.onClick.AddListener(OnInvites);
      chat.onClick.AddListener(OnChat);

      // The badge starts hidden and is shown only by OnBroadcast.
      chatNotificationImage.gameObject.SetActive(false);

      UpdateVisibility();
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      Game.instance.user.Tutorials.Flag1.onChange -= OnTutorialChanges;
      Game.instance.user.Level.onChange -= OnTutorialChanges;
      Game.instance.views.onLayoutCreated -= OnLayoutChange;
      Game.instance.user.City.onMayorChange -= OnMayorChange;
      Game.instance.user.invitations.onChange -= OnInvitationsChange;
      Game.instance.user.Trades.onChildChange -= OnTradesChanges;

      Game.instance.serverEventDispatcher.RemoveListener<CompleteQuestEvent>(OnCompleteQuestEvent);

      Game.instance.recentUnlockManager.onChange -= UpdateVisibility;

      if (Game.instance.chat != null)
      {
        Game.instance.chat.onBroadcast -= OnBroadcast;
      }

      workers.onClick.RemoveListener(OnWorkers);
      heroes.onClick.RemoveListener(OnHeroes);
      modules.onClick.RemoveListener(OnModules);
      tradeHouse.onClick.RemoveListener(OnTradeHouse);
      cityFinder.onClick.RemoveListener(OnCityFinder);
      cityMembers.onClick.RemoveListener(OnCityMembers);
      invites.onClick.RemoveListener(OnInvites);
      chat.onClick.RemoveListener(OnChat);

      if (chatControl != null)
      {
        // The chat window was cloned by OnChat, so it is destroyed here together with the
        // navigation bar.
        Destroy(chatControl);
      }
      chatControl = null;
    }

    void OnCompleteQuestEvent(object sender, NetworkEventDispatcher.EventArgs args)
    {
      CompleteQuestEvent evt = args.evt as CompleteQuestEvent;

      // Quests that grant no chest leave the buttons untouched.
      if (!String.IsNullOrEmpty(evt.chestUid))
      {
        UpdateVisibility();
      }
    }

    void OnTutorialChanges(object sender, CallbackArg e)
    {
      UpdateVisibility();
    }

    void OnLayoutChange(object sender, ViewManager.LayoutEvent e)
    {
      UpdateVisibility();
    }

    void OnPlayerLevelChange(object sender, ViewManager.LayoutEvent e)
    {
      UpdateVisibility();
    }

    void OnMayorChange()
    {
      UpdateVisibility();
    }

    void OnInvitationsChange(object sender, CallbackArg e)
    {
      UpdateVisibility();
    }

    void OnTradesChanges(object sender, CallbackArg e)
    {
      UpdateVisibility();
    }

    void OnBroadcast(Chat.Broadcast broadcast)
    {
      // A broadcast raises the badge only when no chat window is open and the message came from
      // someone other than the user. Target types other than City and World are ignored.
      if (chatControl == null && broadcast.senderId != Game.instance.user.Id)
      {
        switch ((Chat.Target)(int)broadcast.targetType)
        {
          case Chat.Target.City:
            // Each channel respects its own notification setting. A muted channel leaves both the
            // badge and its flag unchanged.
            if (Game.instance.settingsManager.cityChatNotificationEnabled)
            {
              chatNotificationImage.gameObject.SetActive(true);
              _cityChatNotifVisible = true;
            }
            break;

          case Chat.Target.World:
            if (Game.instance.settingsManager.worldChatNotificationEnabled)
            {
              chatNotificationImage.gameObject.SetActive(true);
              _worldChatNotifVisible = true;
            }
            break;
        }
      }
    }

    public void UpdateVisibility()
    {
      State state = Game.instance.gameMachine.state;
      Type type = Type.None;

      // Mapping: workshop gives Shop, city gives City, tavern gives Tavern.
      if (state is StateWorkshop)
      {
        type = Type.Shop;
      }
      else if (state is StateCity)
      {
        type = Type.City;
      }
      else if (state is StateTavern)
      {
        type = Type.Tavern;
      }

      // Whether a button is shown depends only on the state, and whether it is clickable depends
      // only on permissions. Shop shows workers, heroes, modules and trade. City shows trade,
      // finder, members and invites. Tavern shows heroes, trade and chests.
      workers.gameObject.SetActive(type == Type.Shop);
      workers.interactable = Game.instance.user.CanViewWorkers();
      // An "unseen" badge appears only on a clickable button. The same rule applies to heroes and
      // modules below.
      workersNotification.gameObject.SetActive(workers.interactable && Game.instance.recentUnlockManager.hasNotSeenWorkers);

      heroes.gameObject.SetActive(type == Type.Shop || type == Type.Tavern);
      heroes.interactable = Game.instance.user.CanViewHeroes();
      heroesNotification.gameObject.SetActive(heroes.interactable && Game.instance.recentUnlockManager.hasNotSeenCustomers);

      modules.gameObject.SetActive(type == Type.Shop);
      modules.interactable = Game.instance.user.CanViewUpgradeShop();
      modulesNotification.gameObject.SetActive(modules.interactable && Game.instance.recentUnlockManager.hasNotSeenModules);

      tradeHouse.gameObject.SetActive(type != Type.None);
      tradeHouse.interactable = Game.instance.user.CanGoInTradeHouse();
      // activeInHierarchy also hides the trade badge when a parent object is inactive. The badge
      // shows when at least one trade has Incoming above zero.
      tradeNotification.gameObject.SetActive(tradeHouse.gameObject.activeInHierarchy && Game.instance.user.Trades.Count(x => x.Incoming > 0) > 0);

      cityFinder.gameObject.SetActive(type == Type.City);
      cityFinder.interactable = Game.instance.user.CanJoinCity();

      cityMembers.gameObject.SetActive(type == Type.City);

      chests.gameObject.SetActive(type == Type.Tavern);
      // Chests need both permission to open and at least one chest held.
      chests.interactable = Game.instance.user.CanOpenChest() && Game.instance.user.HasChest();

      invites.gameObject.SetActive(type == Type.City);
      invitesNotification.gameObject.SetActive(type == Type.City && Game.instance.user.invitations.Count > 0);

      // The chat button is never hidden, only disabled, when chat is not allowed, not present or
      // not connected.
      chat.interactable = Game.instance.user.CanChat() && Game.instance.chat != null && Game.instance.chat.isConnected;
    }

    void OnWorkers()
    {
      // The click re-checks with CanHireWorker, whereas the button's interactable state uses
      // CanViewWorkers.
      if (Game.instance.user.CanHireWorker())
      {
        Game.instance.views.ViewCreate<ViewWorkers>().ViewShow();
      }
    }

    void OnHeroes()
    {
      if (Game.instance.user.CanViewHeroes())
      {
        Game.instance.views.ViewCreate<ViewHeroes>().ViewShow();
      }
    }

    void OnModules()
    {
      if (Game.instance.user.CanBuyModules())
      {
        Game.instance.views.ViewCreate<ViewModules>().ViewShow();
      }
    }

    void OnTradeHouse()
    {
      // The trade window also requires the view manager to be idle.
      if (Game.instance.user.CanGoInTradeHouse() && Game.instance.views.IsIdle())
      {
        TradeControl control = Clone(tradePrefab);
        WindowManager.instance.SetFullScreenWindow(control, false, false);
      }
    }

    void OnCityFinder()
    {
      CityFinderControl control = Clone(finderPrefab);
      WindowManager.instance.SetFullScreenWindow(control, false, false);
    }

    void OnCityMembers()
    {
      Game.instance.views.ViewCreate<ViewNeighbours>().ViewShow();
    }

    void OnChests()
    {
      Game.instance.gameMachine.TransitionTo<StateChest>();
    }

    void OnMayor()
    {
      MayorCityControl control = Clone(cityPrefab);
      WindowManager.instance.SetFullScreenWindow(control, false, false);
    }

    void OnInvites()
    {
      CityInvitesControl control = Clone(invitesPrefab);
      WindowManager.instance.SetFullScreenWindow(control, false, false);
    }

    public void OnChat()
    {
      // All four conditions must hold. Otherwise an active ban, meaning chatBannedLocalAt is still
      // in the future, shows the remaining time, e.g. a ban ending in 10 minutes formats a
      // 10-minute span. Any other failure shows the generic unavailable warning.
      if (Game.instance.user.CanChat() && Game.instance.chat != null && Game.instance.chat.isConnected && Game.instance.user.chatBannedLocalAt < DateTime.Now)
      {
        chatControl = Clone(chatPrefab);
        WindowManager.instance.AddUIHudControl(chatControl);

        // The city flag is checked first, so a pending world notice is handled only when no city
        // notice is pending. If the stored ChatTab value is 1, the city notice is cleared at once.
        // Otherwise it moves onto the chat window's city button.
        if (_cityChatNotifVisible)
        {
          if (Game.instance.gameCookie.GetInt("ChatTab", 0) == 1)
          {
            chatNotificationImage.gameObject.SetActive(false);
            _cityChatNotifVisible = false;
          }
          else
          {
            chatControl.cityNotificationImage.gameObject.SetActive(true);
            chatControl.cityButton.onClick.AddListener(ResetNotifIcon);
            // This unhooks the ResetNotifIcon listeners when the chat window goes away.
            chatControl.onDestroy += OnChatDestroyed;
          }
        }
        else if (_worldChatNotifVisible)
        {
          // The world case mirrors the city one, except that a stored ChatTab value of 0 clears
          // the notice immediately.
          if (Game.instance.gameCookie.GetInt("ChatTab", 0) == 0)
          {
            chatNotificationImage.gameObject.SetActive(false);
            _worldChatNotifVisible = false;
          }
          else
          {
            chatControl.worldNotificationImage.gameObject.SetActive(true);
            chatControl.worldButton.onClick.AddListener(ResetNotifIcon);
            chatControl.onDestroy += OnChatDestroyed;
          }
        }
      }
      else if (Game.instance.user.chatBannedLocalAt >= DateTime.Now)
      {
        Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_chat_banned"), Utils.FormatTimeSpan(Game.instance.user.chatBannedLocalAt - DateTime.Now)), InfoPanel.MessageType.Error);
      }
      else
      {
        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_chat_unavailable"), InfoPanel.MessageType.Error);
      }
    }

    void OnChatDestroyed()
    {
      // Both buttons are unhooked because only one was hooked, and removing an absent listener has
      // no effect.
      chatControl.worldButton.onClick.RemoveListener(ResetNotifIcon);
      chatControl.cityButton.onClick.RemoveListener(ResetNotifIcon);
      chatControl.onDestroy -= OnChatDestroyed;
    }

    void ResetNotifIcon()
    {
      // The main badge is hidden on the first click. Only one flag is cleared per call, with city
      // checked before world, matching the order used in OnChat.
      chatNotificationImage.gameObject.SetActive(false);

      if (_cityChatNotifVisible)
      {
        _cityChatNotifVisible = false;
        chatControl.cityButton.onClick.RemoveListener(ResetNotifIcon);
      }
      else if (_worldChatNotifVisible)
      {
        _worldChatNotifVisible = false;
        chatControl.worldButton.onClick.RemoveListener(ResetNotifIcon);
      }
    }

    /// <summary>
    /// Defaults to the first chest's uid, so Chests must contain at least one entry. If the user
    /// has opened a chest before, it scans from the last entry down to index 1. It returns the
    /// first chest the user holds with Quantity above zero whose uid does not start with "key". For
    /// example, with chests [a, b, c] and only b held, c is skipped and "b" is returned.
    /// </summary>
    string FindBestChest()
    {
      string uid = Game.instance.data.Chests[0].uid;
      if (Game.instance.user.HasOpenedChest())
      {
        for (int i = Game.instance.data.Chests.Count - 1; i > 0; --i)
        {
          InventoryItemProxy proxy = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[i].uid);
          if (proxy != null && proxy.Quantity > 0 && !Game.instance.data.Chests[i].uid.StartsWith("key"))
          {
            uid = Game.instance.data.Chests[i].uid;
            break;
          }
        }
      }

      return uid;
    }

  }

}
