/*
 * Shows the exceptional-craft popup for a crafted item as a sequential event. Init looks up the
 * inventory item by uid and moves the game machine into HighQualityEventState. That state opens
 * the popup and returns Continue until the popup's close callback runs.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class CraftHighQualityEvent : SequentialNetworkEvent
	{
		public CraftHighQualityEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("uid")]
		public string uid;

		[NetworkEventAttributeAlias("qual")]
		public long quality;

		[NetworkEventAttributeAlias("slot")]
		public long slotIndex;
		
		/// <summary>
		/// Keeps the item, quality and slot index passed in, so the popup can be filled when the
		/// state is entered.
		/// </summary>
		public class HighQualityEventState : State {
			private bool _exitPopup;
			private InventoryItem _ii;
			private long _quality;
			private long _slotIndex;
			private ExceptionnalCraftPopupControl _popupControl;

			public HighQualityEventState(InventoryItem ii, long quality, long slotIndex)
			{
				_ii = ii;
				_quality = quality;
				_slotIndex = slotIndex;
			}
			
			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				_popupControl = WindowManager.instance.PopupsControls.ExceptionnalCraftPopupControl.Clone();
				// The callback only raises a flag; the next Update sees it and returns Stop.
				_popupControl.Init(_ii, _quality, _slotIndex, delegate{
					_exitPopup = true;
				});
				WindowManager.instance.SetPopupWindow(_popupControl, true);
			}
			
			protected override State.Result  Update ()
			{
				if(_exitPopup)
				{
					return State.Result.Stop;
				}
				return State.Result.Continue;
			}
			
			protected override void TransitionOut (State next)
			{
				base.TransitionOut (next);
			}
		};

		protected override void Init ()
		{
			base.Init ();
			var ii = Game.instance.user.FindInventoryItemByUid(uid);
			gameMachine.TransitionTo(new CraftHighQualityEvent.HighQualityEventState(ii, quality, slotIndex));
		}
	}
}
