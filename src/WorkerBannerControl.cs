/*
 * Shows the employee capacity banner: a header, an "occupied/open" slot count and a button for
 * unlocking the next employee slot. Start subscribes one refresh handler to both change events of
 * the user's Employees collection, and runs it once so the count is right before any event fires.
 * OnDestroy removes the same handlers. The add button opens a two-button alert, and each button's
 * action sends an UnlockNextSlot command to the server, paid either in gold or in gems.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class WorkerBannerControl : Control
    {
		public TextMeshProUGUI topText;
		public TextMeshProUGUI descText1;
		public TextMeshProControl descText2;
		public ButtonController addButton;

		protected override void Start()
		{
			base.Start();

			// The collection-level and per-child events share one handler, so adding, removing or
			// changing any employee triggers a full recount.
			Game.instance.user.Employees.onChange += OnEmployeeChange;
            Game.instance.user.Employees.onChildChange += OnEmployeeChange;

			topText.text = Game.instance.text.GetText("employees");
			descText1.text = string.Format("{0}:", Game.instance.text.GetText("capacity"));
			addButton.onClick.AddListener(OnAddSlot);

			// The handler ignores its arguments, so nulls are passed for the initial refresh.
			OnEmployeeChange(null, null);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			Game.instance.user.Employees.onChange -= OnEmployeeChange;
            Game.instance.user.Employees.onChildChange -= OnEmployeeChange;

			addButton.onClick.RemoveListener(OnAddSlot);
		}

		private void OnEmployeeChange(object sender, CallbackArg e)
		{
			// Occupied counts employees with a non-empty Uid; open counts employees that are not
			// locked. For example, with 5 employees, 3 unlocked and 2 filled, the text reads "2/3"
			// in the normal material; with 3 filled it reads "3/3" in red.
			int occupied = Game.instance.user.Employees.Where( x => !string.IsNullOrEmpty(x.Uid.value)).Count();
			int openSlots = Game.instance.user.Employees.Where( x => x.Locked == false).Count();
			// Only exact equality picks the red material; any other ratio uses the normal one.
			descText2.SetMaterial(occupied == openSlots ? "red" : "normal");			
			descText2.text = string.Format("{0}/{1}", occupied.ToString(), openSlots.ToString());

			// The add button stays visible while at least one employee entry is still locked: 3
			// open of 5 shows it, and 5 of 5 hides it.
			addButton.gameObject.SetActive(openSlots < Game.instance.user.Employees.Count);
		}

		private void OnAddSlot()
		{
			// When there is no employee left to unlock, the click does nothing.
			Employee employee = Game.instance.user.FindNextEmployeeToUnlock();

			if (employee != null)
			{
				// The slot data found by the employee's index supplies the required player level
				// and the gold and gem prices used below.
				SlotData slotData = Game.instance.data.FindEmployeeSlot(employee.Index);

				AlertPopupControl.Config config = new AlertPopupControl.Config();
                config.isFullscreen = false;
                config.ignoreBlur = true;
                config.topImage = "level_workers";
                config.title = Game.instance.text.GetText("slot_add_employee");
                config.body = Game.instance.text.GetText("slot_add_employee_description");

				//gold
                config.button1 = new AlertPopupControl.Button();
				// Gold payment is offered only once the player's level reaches the slot's level.
				// Otherwise the first button shows the required level on a custom image and cannot
				// be pressed.
				if (Game.instance.user.Level >= slotData.level)
				{
					config.button1.mode = AlertPopupControl.Button.Mode.Gold;
					config.button1.goldCost = slotData.gold;
					config.button1.text = slotData.gold.abreviateNumber();
					// The gold button is disabled while ForceCanHireWorker is set.
					config.button1.interactable = !Game.instance.user.ForceCanHireWorker;
					config.button1.action = () => 
						{
							// useGems false with a zero prediction marks this as a gold purchase.
							Game.instance.ServerSend("command", "UnlockNextSlot",
												"useGems", false,
												"gemsPrediction", 0,
												"kind", User.UNLOCK_SLOT_EMPLOYEE);
						};					
				}
				else
				{
					config.button1.mode = AlertPopupControl.Button.Mode.Custom;
					config.button1.customImage = "level_player_empty";
					config.button1.text = slotData.level.FormatNumber(',');
					config.button1.interactable = false;
				}

				//gems
				config.button2 = new AlertPopupControl.Button();
				config.button2.name = "BuyWithGemsWorkerSlotButton";
				config.button2.mode = AlertPopupControl.Button.Mode.Gems;
				// Under ForceCanHireWorker the popup charges zero gems, while the label still
				// shows the slot's gem price.
				config.button2.gemsCost = Game.instance.user.ForceCanHireWorker ? 0 : slotData.gems;
				config.button2.text = slotData.gems.FormatNumber(',');
				config.button2.action = () => 
					{
						// The lambda reads config.button2.gemsCost at click time, so the logged
						// cost is the value set above, which is zero under ForceCanHireWorker.
						Analytics.LogEvent(string.Format("Gems:Purchase:SlotUnlock:{0}:{1}", "Craft", config.button2.gemsCost));
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
						// gemsPrediction sends the slot's full gem price, not the possibly zeroed
						// popup cost.
						Game.instance.ServerSend("command", "UnlockNextSlot", 
											"useGems", true,
											"gemsPrediction", slotData.gems,
											"kind", User.UNLOCK_SLOT_EMPLOYEE);
					};

				AlertPopupControl.Show(config);
			}
		}
	}
}
