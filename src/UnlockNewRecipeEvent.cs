/*
 * Unlocks a recipe as a sequential event. Init finds the inventory item by uid, or builds one from
 * the message data and adds it, and marks an existing one craftable. It then stamps the unlock
 * time and moves the event's state machine into UnlockEventState. That state shows a recipe-unlock
 * popup and stops once the popup's callback runs.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UnlockNewRecipeEvent : SequentialNetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("uid")]
		public string uid;

		public UnlockNewRecipeEvent()
		{
		}

		protected override void Init()
		{
			base.Init();

			var invItem = Game.instance.user.FindInventoryItemByUid(uid);
			if (invItem == null)
			{
				invItem = new InventoryItem();
				invItem.UpdateFrom(data);
				Game.instance.user.Inventory.Add(invItem);
			}
			else
			{
				invItem.CanCraft.value = true;
			}
			
			// Both new and existing items get this stamp, in milliseconds since the epoch.
			invItem.UnlockDate.Set(Utils.MsSinceEpoch());

			gameMachine.TransitionTo(new UnlockEventState(invItem));
		}
			
		public class UnlockEventState : State
		{
			private bool _exitPopup = false;
			private InventoryItem _ii;
			private RecipeUnlockPopupControl _recipePopupControl;
			
			public UnlockEventState(InventoryItem ii) : base()
			{
				_ii = ii;
			}
				
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				// The popup is skipped, and the state stops at once, only when both the chest and
				// roulette states are active; if either one is inactive, the popup shows.
				if(!Game.instance.gameMachine.InIn<StateChest>() || !Game.instance.gameMachine.InIn<StateRoulette>())
				{
					_recipePopupControl = Control.Clone<RecipeUnlockPopupControl>(WindowManager.instance.PopupsControls.RecipeUnlockPopupControl);
					_recipePopupControl.Init(_ii.itemData.name, _ii.itemData,
						delegate()
						{
							_exitPopup = true;
						}
					);	
					
					WindowManager.instance.SetFullScreenWindow(_recipePopupControl, false, false);
				}
				else
				{
					_exitPopup = true;	
				}
				
			}
					
			protected override Result Update()
			{
				if (_exitPopup)
				{
					return Result.Stop;
				}
						
						
				return Result.Continue;
			}
					
			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
			}
		}
	}
}
