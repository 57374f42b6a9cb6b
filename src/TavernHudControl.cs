/*
 * Runs a tavern HUD. It clones the quest slots and special item counters under itself, and wires a
 * back button to the workshop state and a city button to the city state. The city button's parent
 * appears only once the city is unlocked from the inn, and the back button is enabled only while
 * the user can leave the inn, which is rechecked on each tutorial flag change. Slot and invitation
 * events drive the two badges, and OnDestroy removes the clones, listeners and subscriptions.
 */
using UnityEngine;
using System.Linq;
using I2.Loc;
using UnityEngine.UI;

namespace Bellanor {
public class TavernHudControl : Control {
    
    public ButtonController shop;
	public ButtonController city;
	[HideInInspector]
    public Image shopNotification;
    [HideInInspector]
    public Image cityNotification;
    public QuestSlotsControl questSlotsPrefab;
    QuestSlotsControl questSlotsControl;

    public SpecialItemsQuantityControl specialItemsQuantityPrefab;
    SpecialItemsQuantityControl specialItemsQuantityControl;

    protected override void Start() {
        base.Start();

        questSlotsControl = Control.Clone(questSlotsPrefab, false);
        questSlotsControl.SetParent(this);

        shop.onClick.AddListener(OnShop);
        Game.instance.user.Slots.onChildChange += OnSlotsChanges;
        
		Game.instance.user.invitations.onChange += OnInvitationsChange;
		Game.instance.user.Tutorials.Flag1.onChange += OnTutorialChange;

		city.onClick.AddListener(OnCity);

        specialItemsQuantityControl = Control.Clone(specialItemsQuantityPrefab, false);
        specialItemsQuantityControl.SetParent(this);

        // Initial badge state: on when any quest slot is done.
        shopNotification.gameObject.SetActive(Game.instance.user.Slots.Where(x => (bool)x.Done == true).Count() > 0);

		// Hiding the parent removes the city button together with its surrounding container.
		city.transform.parent.gameObject.SetActive(Game.instance.user.UnlockedCityFromInn());
        shop.interactable = Game.instance.user.CanGoOutOfInn();
        UpdateCityNotification();

        shop.text = Game.instance.text.GetText("back", true);
        city.text = Game.instance.text.GetText("city", true);
    }

	private void OnTutorialChange(object sender, CallbackArg e){
        shop.interactable = Game.instance.user.CanGoOutOfInn();
	}

    protected override void OnDestroy() {
        base.OnDestroy();
        Control.Destroy(questSlotsControl);
        Control.Destroy(specialItemsQuantityControl);
         
        shop.onClick.RemoveListener(OnShop);
        // Clears every listener on the city button, not only OnCity.
        city.onClick.RemoveAllListeners();
        
        Game.instance.user.Slots.onChildChange -= OnSlotsChanges;
        Game.instance.user.invitations.onChange -= OnInvitationsChange;
        Game.instance.user.Tutorials.Flag1.onChange -= OnTutorialChange;
    }

    private void OnSlotsChanges(object sender, CallbackArg e)
    {
        // Any slot change turns the badge on without checking Done; only Start computes it from
        // the slot state.
        shopNotification.gameObject.SetActive(true);
    }

    private void OnShop()
    {
        // Ignored unless the views are idle, so a click during a transition does nothing.
        if (Game.instance.views.IsIdle())
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoShop);
            Game.instance.gameMachine.TransitionTo<StateWorkshop>();
        }
    }

    private void OnCity()
    {
        if(Game.instance.views.IsIdle())
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoCity);
            Game.instance.gameMachine.TransitionTo<StateCity>();
        }
    }

    private void OnInvitationsChange(object sender, CallbackArg e){
		UpdateCityNotification();
	}

	private void UpdateCityNotification()
    {
		// The badge shows while any invitation is pending.
		cityNotification.gameObject.SetActive(Game.instance.user.invitations.Count > 0);
    }
}

}
