/*
 * Drives a HUD with tavern and city buttons. Start clones the crafting slots, module options and
 * resources panels under this control, wires both buttons, and subscribes to user data, level-load
 * and module-selection events, and OnDestroy undoes each step. Tutorial flag, level, gold and
 * invest-progress changes all funnel through OnUpdateUi into UpdateVisibleButtons, which picks
 * what the city area shows. Quest and invitation changes refresh the two notification badges.
 * Selecting a module swaps the crafting slots for the module options panel and hides the
 * navigation notifications, and deselecting reverses both.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System.Linq;
using UnityEngine.Assertions;
using I2.Loc;

namespace Bellanor {
public class ShopHudControl : Control {

    [HideInInspector]
    public RectTransform TavernContent;
    public ButtonController TavernButton;

    [HideInInspector]
    public RectTransform CityContent;
    public ButtonController CityButton;

    public CraftingSlotsControl craftingSlotsControlPrefabs;
    /// <summary>
    /// Runtime instance cloned from the prefab in Start and destroyed in OnDestroy; visible only
    /// while no module is selected.
    /// </summary>
    private CraftingSlotsControl craftingSlotsControl;

    public ModuleOptionsControl moduleOptionsControlPrefab;
    /// <summary>
    /// Hidden from Start on, and shown with the selected module as its data between
    /// OnModuleSelected and OnModuleDeselected.
    /// </summary>
    private ModuleOptionsControl moduleOptionsControl;

    [HideInInspector]
    public Image tavernNotification;
    [HideInInspector]
    public Image cityNotification;

    public ResourcesQuantityControl resourcesQuantityPrefab;
    ResourcesQuantityControl resourcesQuantityControl;

    public ButtonController TutInvestButton;
    public TextMeshProUGUI topLabel;
    public TextMeshProUGUI btnLabel;
    public TextMeshProUGUI progressLabel;

    public FusionControl fusionPrefab;
    public ButtonController fusionBtn;

    /// <summary>
    /// One command sender, reused for every tutorial invest click.
    /// </summary>
    ServerCommand _serverCmd = new ServerCommand();

    public ShopHudControl()
    {
    }

    protected override void Start() {
        base.Start();

        TavernButton.onClick.AddListener(OnTavern);
        CityButton.onClick.AddListener(OnCity);

        craftingSlotsControl = Control.Clone(craftingSlotsControlPrefabs, false);
        craftingSlotsControl.SetParent(this);

        moduleOptionsControl = Control.Clone(moduleOptionsControlPrefab, false);
        // Deactivated before parenting so the options panel stays hidden until a module is
        // selected.
        moduleOptionsControl.gameObject.SetActive(false);
        moduleOptionsControl.SetParent(this);

        resourcesQuantityControl = Control.Clone(resourcesQuantityPrefab, false);
        resourcesQuantityControl.SetParent(this);

        // Syncs the buttons once before any of the change events below have fired.
        UpdateVisibleButtons();

		// Every handler added here is removed in OnDestroy; a new subscription needs a matching
		// removal there, since the static GameModule events would otherwise keep holding a
		// reference to this control.
		Game.instance.user.Tutorials.Flag1.onChange += OnUpdateUi;
        Game.instance.user.Level.onChange += OnUpdateUi;
        Game.instance.user.Gold.onChange += OnUpdateUi;
        Game.instance.user.TutorialInvest.onChange += OnUpdateUi;
        Game.instance.user.Quests.onChildChange += OnQuestsChanges;
		Game.instance.user.invitations.onChange += OnInvitationsChange;
        LoadingManager.instance.OnCurrentLoadedLevelChanged += UpdateVisibleButtons;
        GameModule.OnModuleSelected += OnModuleSelected;
        GameModule.OnModuleDeselected += OnModuleDeselected;

        UpdateTavernNotification();
        UpdateCityNotification();

        // The fusion button appears only when the fusion_max modifier is above zero; the unboxing
        // cast requires the stored value to be a long.
        fusionBtn.gameObject.SetActive((long)Game.instance.user.Modifier.value["fusion_max"] > 0);

        CityButton.text = Game.instance.text.GetText("city", true);
        // The tavern button shows the display name of the first improvement in the "tavern"
        // family.
        TavernButton.text = Game.instance.data.FindImprovementName(Game.instance.data.ImprovementFamilies["tavern"][0]);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        TavernButton.onClick.RemoveListener(OnTavern);
        CityButton.onClick.RemoveListener(OnCity);
        Control.Destroy(craftingSlotsControl);
        Control.Destroy(moduleOptionsControl);
        Control.Destroy(resourcesQuantityControl);

		Game.instance.user.Tutorials.Flag1.onChange -= OnUpdateUi;
        Game.instance.user.Level.onChange -= OnUpdateUi;
        Game.instance.user.Gold.onChange -= OnUpdateUi;
        Game.instance.user.TutorialInvest.onChange -= OnUpdateUi;
        Game.instance.user.Quests.onChildChange -= OnQuestsChanges;
        Game.instance.user.invitations.onChange -= OnInvitationsChange;
        GameModule.OnModuleSelected -= OnModuleSelected;
        GameModule.OnModuleDeselected -= OnModuleDeselected;
        LoadingManager.instance.OnCurrentLoadedLevelChanged -= UpdateVisibleButtons;
    }

    /// <summary>
    /// Shared by four user events; the event details are ignored and the whole button state is
    /// recomputed.
    /// </summary>
    private void OnUpdateUi(object sender, CallbackArg e){
        UpdateVisibleButtons();
    }

    /// <summary>
    /// Recomputes both badges each time the HUD is enabled again, so they match current quests and
    /// invitations.
    /// </summary>
    protected override void OnEnable()
    {
        UpdateTavernNotification();
        UpdateCityNotification();
    }

    /// <summary>
    /// Three cases: if the city isn't reachable, the whole city area is hidden; if it is reachable
    /// but not yet unlocked, the tutorial invest button shows its cost and progress; once it is
    /// unlocked, the plain city button shows. Separately, the tavern button is enabled only while
    /// the user may enter the tavern.
    /// </summary>
    void UpdateVisibleButtons()
    {
        TavernButton.interactable = Game.instance.user.CanGoInTavern();
        if(Game.instance.user.CanGoInCity())
        {
            CityContent.gameObject.SetActive(true);
            if (!Game.instance.user.UnlockedCity())
            {
                CityButton.gameObject.SetActive(false);
                TutInvestButton.gameObject.SetActive(true);
                // Removing before adding keeps a single OnTutInvestClick listener, since this
                // method runs again on every user change.
                TutInvestButton.onClick.RemoveListener(OnTutInvestClick);
                TutInvestButton.onClick.AddListener(OnTutInvestClick);
                topLabel.text = Game.instance.text.GetText("tutorial_invest_label", true);
                btnLabel.text = Utils.FormatNumber(Game.instance.data.Constants.cityUnlockInvestStep, ',');
                // Reads as invested-so-far over total needed to unlock, e.g. "2000/10000".
                progressLabel.text = string.Format("{0}/{1}", Game.instance.user.TutorialInvest, Game.instance.data.Constants.cityUnlockInvestTotal);
                // Investing is enabled only while gold covers one invest step; gold changes rerun
                // this check through OnUpdateUi.
                TutInvestButton.interactable = Game.instance.user.Gold >= Game.instance.data.Constants.cityUnlockInvestStep;
            } else {
                CityButton.gameObject.SetActive(true);
                CityButton.interactable = true;
                TutInvestButton.gameObject.SetActive(false);
                // Once the city is unlocked, the invest listener is dropped along with the hidden
                // button.
                TutInvestButton.onClick.RemoveListener(OnTutInvestClick);
            }
        } else {
            CityContent.gameObject.SetActive(false);
        }
        
    }

    private void OnQuestsChanges(object sender, CallbackArg e)
    {
        UpdateTavernNotification();
    }

    private void UpdateTavernNotification()
    {
        // The badge shows when at least one quest is in the "done" state.
        tavernNotification.gameObject.SetActive(Game.instance.user.Quests.Where(x => (String)x.State == "done").Count() > 0);
    }

	private void OnInvitationsChange(object sender, CallbackArg e){
		UpdateCityNotification();
	}

    private void UpdateCityNotification()
    {
        // The badge shows while any invitation is pending.
        cityNotification.gameObject.SetActive(Game.instance.user.invitations.Count > 0);
    }

    private void OnTavern()
    {
        // Clicks are ignored unless the views are idle, so pressing during a transition does
        // nothing.
        if (Game.instance.user.CanGoInTavern() && Game.instance.views.IsIdle())
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoTavern);
            Game.instance.gameMachine.TransitionTo<StateTavern>();
        }
    }

    private void OnCity()
    {
        if (Game.instance.user.CanGoInCity() && Game.instance.views.IsIdle())
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoCity);

            Game.instance.gameMachine.TransitionTo<StateCity>();
        }
    }

    void OnTutInvestClick()
    {
        // Nothing changes locally here; the invest texts refresh only when TutorialInvest or Gold
        // later raise onChange.
        _serverCmd.Send("command", "TutorialInvest");
    }

    public void OnFusion()
    {
        // Each call clones a new fusion window and hands it to the window manager as a full-screen
        // window.
        FusionControl fus = Control.Clone(fusionPrefab, false);
        WindowManager.instance.SetFullScreenWindow(fus);
    }

    private void OnModuleSelected(GameModule gameModule)
    {
        moduleOptionsControl.data = gameModule;

        // The navigation view or its notifications control may be absent, hence the null checks
        // before toggling it.
        var viewNav = Game.instance.views.GetLayoutView<ViewNavigation>();
        if (viewNav != null && viewNav.notificationsControl != null)
        {
            viewNav.notificationsControl.gameObject.SetActive(false);
        }

        moduleOptionsControl.gameObject.SetActive(true);
        craftingSlotsControl.gameObject.SetActive(false);
    }

    private void OnModuleDeselected(GameModule gameModule)
    {
        // Clears the module reference so the hidden panel no longer points at the deselected
        // module.
        moduleOptionsControl.data = null;

        var viewNav = Game.instance.views.GetLayoutView<ViewNavigation>();
        if (viewNav != null && viewNav.notificationsControl != null)
        {
            viewNav.notificationsControl.gameObject.SetActive(true);
        }
        
        moduleOptionsControl.gameObject.SetActive(false);
        craftingSlotsControl.gameObject.SetActive(true);
    }
}

}
