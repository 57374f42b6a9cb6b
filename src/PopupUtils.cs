/*
 * Builds and shows modal alert popups by filling an AlertPopupControl.Config and passing it to
 * AlertPopupControl.Show, which returns the control to the caller. Each method sets the flags,
 * texts, top image and up to two buttons. Labels come from Game.instance.text, and the Ok and
 * Cancel popups fall back to literal English labels when game data is absent. The speed-up popup
 * adds an update callback that recomputes progress, gem cost and button states from the live slot
 * or quest, and closes windows once the timer finishes. The static counter energyRefillRef is
 * shared state that only the energy refill popup raises and lowers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Bellanor
{
  public class PopupUtils
  {//class

    static UnityAction onMissingGemsFreeOffers;
    static UnityAction onMissingGemsBuyGems;
    static Action onBack;

    /// <summary>
    /// Counts energy refill popups that are open and not yet resolved. EnergyRefillPopupShow adds
    /// one before showing, and either its exit callback or its gems button removes one.
    /// </summary>
    public static long energyRefillRef = 0;

    /// <summary>
    /// Tells the user they lack gems. ignoreUnselect is passed through, while isSystem and
    /// ignoreBlur are always on for this popup.
    /// </summary>
    public static AlertPopupControl MissingGemsShow (bool ignoreUnselect = false)
    {//func

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.isSystem = true;
      config.ignoreBlur = true;
      config.ignoreUnselect = ignoreUnselect;

      config.topImage = "offer4";
      config.title = Game.instance.text.GetText ("missing_gems_title", true);
      config.body = Game.instance.text.GetText ("missing_gems_message", true);

      // The free-offers button is added only when ad networks are enabled and the user has never
      // bought gems. Otherwise the popup carries only the gem packages button in button2.
      if (Game.instance.adNetworksManager.isEnabled && !Game.instance.user.HasBoughtGems) {
        config.button1 = new AlertPopupControl.Button ();
        config.button1.mode = AlertPopupControl.Button.Mode.Positive;
        config.button1.text = Game.instance.text.GetText ("missing_gems_free_button", true);
        config.button1.action = () => {
          Analytics.LogEvent("Gems:ViewPackages:FreeGemsOfferPopup");
          Game.instance.adNetworksManager.ShowFreeOffers ();
        };
      }

      config.button2 = new AlertPopupControl.Button ();
      config.button2.mode = AlertPopupControl.Button.Mode.Positive;
      config.button2.text = Game.instance.text.GetText ("missing_gems_button", true);
      config.button2.action = () => {
        // Opens the gem packages view only if none is already registered, so repeated clicks do
        // not stack duplicate views.
        if(Game.instance.views.GetView<ViewGemPackages>() == null) {
          Game.instance.views.ViewCreate<ViewGemPackages> ().ViewShow ();
        }
      };

      return AlertPopupControl.Show(config);
    } //func

    /// <summary>
    /// Single-button information popup. onExit is the only callback wired, because button1 gets a
    /// label but no action here.
    /// </summary>
    public static AlertPopupControl OkPopupShow (string title, string description, Action onExit = null, bool isSystem = false, bool showExit = true, bool canExit = true, bool ignoreBlur = false)
    {

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.isSystem = isSystem;
      config.topImage = "AndroidIcon";
      config.title = title;
      config.body = description;
      config.onExit = onExit;
      config.showExit = showExit;
      config.canExit = canExit;

      config.button1 = new AlertPopupControl.Button ();
      config.button1.mode = AlertPopupControl.Button.Mode.Positive;
      // With no game data loaded, the localized lookup is skipped and a literal English label is
      // used instead. OkCancelPopupShow repeats the same fallback for both of its buttons.
      if (Game.instance.data == null) {
        config.button1.text = "Ok";
      } else {
        config.button1.text = Game.instance.text.GetText ("ok", true);
      }

      return AlertPopupControl.Show(config);
    }

    public static AlertPopupControl OkCancelPopupShow (string title, string description, Action onOk, Action onCancel, bool isSystem = false, bool showExit = true, bool canExit = true, bool ignoreBlur = false, bool isFullscreen = false)
    {

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.isSystem = isSystem;
      config.topImage = "AndroidIcon";
      config.title = title;
      config.body = description;
      // Exiting the popup runs onCancel, so closing it counts as cancelling. onOk and onCancel are
      // invoked directly inside lambdas, so callers must pass non-null delegates.
      config.onExit = () => onCancel ();
      config.showExit = showExit;
      config.canExit = canExit;
      config.ignoreBlur = ignoreBlur;
      config.isFullscreen = isFullscreen;

      config.button1 = new AlertPopupControl.Button ();
      config.button1.mode = AlertPopupControl.Button.Mode.Positive;
      if (Game.instance.data == null) {
        config.button1.text = "Ok";
      } else {
        config.button1.text = Game.instance.text.GetText ("ok", true);
      }
      config.button1.action = () => onOk ();

      config.button2 = new AlertPopupControl.Button ();
      config.button2.mode = AlertPopupControl.Button.Mode.Negative;
      if (Game.instance.data == null) {
        config.button2.text = "Cancel";
      } else {
        config.button2.text = Game.instance.text.GetText ("cancel", true);
      }
      config.button2.action = () => onCancel ();

      return AlertPopupControl.Show(config);
    }

    /// <summary>
    /// Lets the user pay for the same thing with either currency. button1 holds the gold cost,
    /// shown abbreviated, and button2 holds the gem cost, formatted with comma separators. update
    /// is forwarded to the config unchanged.
    /// </summary>
    public static AlertPopupControl GoldOrGemsPopupShow(string title, string description, long gold, long gems, Action onGold, Action onGems, Action update = null, bool ignoreBlur = false)
    {

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.isFullscreen = false;
      config.ignoreBlur = ignoreBlur;
      config.title = title;
      config.body = description;
      config.update = update;

      config.button1 = new AlertPopupControl.Button ();
      config.button1.mode = AlertPopupControl.Button.Mode.Gold;
      config.button1.goldCost = gold;
      config.button1.text = gold.abreviateNumber ();
      config.button1.action = () => onGold ();

      config.button2 = new AlertPopupControl.Button ();
      config.button2.mode = AlertPopupControl.Button.Mode.Gems;
      config.button2.gemsCost = gems;
      config.button2.text = gems.FormatNumber (',');
      config.button2.action = () => onGems ();

      return AlertPopupControl.Show(config);
    }

    public static AlertPopupControl ConfirmPopupShow(string title, string description, string confirmText, string cancelText, Action onConfirm, Action update = null, bool isFullscreen = false, bool ignoreBlur = false, bool ignoreUnselect = false, string topImage = null)
    {

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.isFullscreen = isFullscreen;
      config.ignoreBlur = ignoreBlur;
      config.ignoreUnselect = ignoreUnselect;
      config.title = title;
      config.body = description;
      config.update = update;
      config.topImage = topImage;

      config.button1 = new AlertPopupControl.Button ();
      config.button1.mode = AlertPopupControl.Button.Mode.Positive;
      config.button1.text = confirmText;
      config.button1.action = () => onConfirm ();

      config.button2 = new AlertPopupControl.Button ();
      config.button2.mode = AlertPopupControl.Button.Mode.Negative;
      // A null or empty cancelText falls back to the localized "cancel" label. This button gets no
      // action of its own; only onConfirm is wired.
      config.button2.text = string.IsNullOrEmpty(cancelText) ? Game.instance.text.GetText ("cancel", true) : cancelText;

      return AlertPopupControl.Show(config);
    }

    /// <summary>
    /// Speed-up popup for a running slot or quest, and slot wins when both are given. Only slot
    /// popups get the cancel button (button1). button2 pays in gems and hands onFinish to
    /// Utils.Fire.
    /// </summary>
    public static AlertPopupControl PaySpeedupPopupShow(Slot slot, Quest quest, Action onFinish, Action onConfirmCancel, bool ignoreUnselect)
    {

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.isFullscreen = true;
      config.ignoreBlur = false;
      config.useProgress = true;
      config.ignoreUnselect = ignoreUnselect;

      // button1 must exist before the type branches below write its text, which is why it is
      // created in its own slot check ahead of them.
      if (slot != null) {
        config.button1 = new AlertPopupControl.Button ();
        config.button1.mode = AlertPopupControl.Button.Mode.Negative;
      }

      config.button2 = new AlertPopupControl.Button ();
      config.button2.mode = AlertPopupControl.Button.Mode.Gems;

      if (slot != null) {
        // The slot type selects image, title and cancel label. Items use their Uid as the image,
        // modules resolve an asset name through FindModuleById, and fusion sets no image.
        if (slot.Type == "item") {
          config.topImage = slot.Uid;
          config.title = Game.instance.text.GetText ("speed_up_item", true);
          config.button1.text = Game.instance.text.GetText ("slot_cancel_item", true);
        } else if (slot.Type == "module") {
          Module module = Game.instance.user.FindModuleById (slot.Uid);
          config.topImage = Module.GetAssetName (module.Data);
          config.title = Game.instance.text.GetText ("speed_up_module", true);
          config.button1.text = Game.instance.text.GetText ("slot_cancel_module", true);
        } else if (slot.Type == "fusion") {
          config.title = Game.instance.text.GetText ("speed_up_fusion", true);
          config.button1.text = Game.instance.text.GetText ("slot_cancel_fusion", true);
        }

        config.button1.interactable = Game.instance.user.CanCancelCraft();

        // Cancelling asks for confirmation first. The confirm popup's update callback removes the
        // popup window if the slot or quest finishes in the meantime. Its ignoreUnselect argument
        // is true only for module slots.
        config.button1.action = () => {
          string body = string.Empty;
          if (slot != null) {
            if (slot.Type == "item") {
              body = Game.instance.text.GetText("slot_cancel_item", true);
            } else if (slot.Type == "module") {
              body = Game.instance.text.GetText("slot_cancel_module", true);
            } else if (slot.Type == "fusion") {
              body = Game.instance.text.GetText("slot_cancel_fusion", true);
            }
          } else if (quest != null) {
            body = Game.instance.text.GetText("slot_cancel_quest", true);
          }

          PopupUtils.ConfirmPopupShow (
            body,
            Game.instance.text.GetText ("slot_cancel", true),
            Game.instance.text.GetText ("yes", true),
            Game.instance.text.GetText ("no", true),
            () => onConfirmCancel (),
            () => {
              if(slot != null && slot.Done)
                WindowManager.instance.RemovePopupWindow();
              else if(quest != null && quest.State == "done")
                WindowManager.instance.RemovePopupWindow();
            },
            false, false, slot != null && slot.Type == "module"
          );
        };
      } else if (quest != null) {
        // A story quest with at least one party member shows the first member's head texture.
        // Every other quest uses the generic quest-slot icon.
        Customer customer = quest.Party.Count > 0 ? Game.instance.user.FindCustomerByUid (quest.Party [0]) : null;
        if (quest.Type == "story" && customer != null) {
          config.topImage = customer.headTextureName;
        } else {
          config.topImage = "icon_questslot";
        }

        config.title = Game.instance.text.GetText ("speed_up_quest", true);
      }

      // This sets only the initial state. For slots, the update callback below re-evaluates it on
      // each run and also disables the button while the slot waits for the server.
      config.button2.interactable = Game.instance.user.CanPayWithGems();

      // Refresh callback. The progress bar and text are visible only once the timer has an end
      // time or is done. A finished slot or quest removes both the full-screen window and the
      // popup.
      config.updateObj = (alert) => {
        if(slot != null) {
          alert.progressBar.gameObject.SetActive(slot.Done || slot.End.value > 0);
          alert.progressText.gameObject.SetActive(slot.Done || slot.End.value > 0);

          if(slot.Done) {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
            WindowManager.instance.RemovePopupWindow();
          } else if (slot.PausedAt > 0) {
            alert.progressText.text = Game.instance.text.GetText ("paused", true);

            // A paused slot freezes progress at the pause point, with remaining = End - PausedAt.
            // For example, Begin 0, End 60000 and PausedAt 45000 give remaining 15000, so progress
            // is 1 - 15000/60000 = 0.75.
            TimeSpan remaining = TimeSpan.FromMilliseconds(slot.End - slot.PausedAt);
            double timeLeftTotalMilliseconds = remaining.TotalMilliseconds;
            var progress = 1 - (timeLeftTotalMilliseconds / (slot.End.value - slot.Begin.value));

            alert.progressBar.value = (float)progress;

            long gemCost = slot.instantGemCost;
            alert.gemsButton.text = gemCost.FormatNumber (',');
            alert.gemsButton.buttonText.ForceMeshUpdate ();

            // Enable or Disable buttons if you have enough gems or not
            alert.gemsButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanPayWithGems ();
            alert.negativeButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanCancelCraft();

            // Set cost for gems button
            alert.config.button2.gemsCost = gemCost;
          } else if (slot.End.value > 0) {
            if(!slot.isWaitingForServer) {
              // A running slot measures remaining time against its local completion time and
              // DateTime.Now, so the bar follows the device clock. Once that time has passed, the
              // text shows "0s" instead of a negative span.
              TimeSpan timeLeft = slot.LocalCompleteAt.Get() - DateTime.Now;
              double timeLeftTotalMilliseconds = timeLeft.TotalMilliseconds;
              var progress = 1 - (timeLeftTotalMilliseconds / (slot.End.value - slot.Begin.value));

              alert.progressBar.value = (float)progress;

              if (timeLeftTotalMilliseconds > 0) {
                alert.progressText.text = timeLeft.FormatTimeSpan ();
              } else {
                alert.progressText.text = "0s";
              }
            } else {
              // While the slot waits for the server, the text shows the full duration End - Begin,
              // the bar is reset to 0, and both buttons are disabled below.
              TimeSpan timeLeftWhenSyncronized = TimeSpan.FromMilliseconds (slot.End - slot.Begin);
              alert.progressText.text = timeLeftWhenSyncronized.FormatTimeSpan ();
              alert.progressBar.value = 0;
            }

            long gemCost = slot.instantGemCost;
            alert.gemsButton.text = gemCost.FormatNumber (',');
            alert.gemsButton.buttonText.ForceMeshUpdate ();

            // Enable or Disable buttons if you have enough gems or not
            alert.gemsButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanPayWithGems ();
            alert.negativeButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanCancelCraft();

            // Set cost for gems button
            alert.config.button2.gemsCost = gemCost;
          }
        } else if(quest != null) {
          alert.progressBar.gameObject.SetActive(quest.State == "done" || quest.End.value > 0);
          alert.progressText.gameObject.SetActive(quest.State == "done" || quest.End.value > 0);

          // If the task is done, quit the window
          if(quest.State == "done") {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
            WindowManager.instance.RemovePopupWindow();
          } else if(quest.End.value > 0) {
            // Quest progress uses the same 1 - remaining/duration formula as slots. There is no
            // pause or server-wait branch, and button interactability is left untouched.
            TimeSpan timeLeft = quest.LocalCompleteAt.Get() - DateTime.Now;
            double timeLeftTotalMilliseconds = timeLeft.TotalMilliseconds;
            var progress = 1 - (timeLeftTotalMilliseconds / (quest.End.value - quest.Begin.value));

            alert.progressBar.value = (float)progress;
            alert.progressText.text = timeLeft.FormatTimeSpan ();

            // if the user has free speedup, gemCost is 0
            long gemCost = (Game.instance.user.FreeSpeedUp) ? 0 : quest.instantGemCost;
            // Gets speedup cost
            alert.gemsButton.text = gemCost.FormatNumber (',');

            // If the user has FreeSpeedUp show the free text instead of the gem cost
            if (Game.instance.user.FreeSpeedUp) {
              alert.gemsButton.text = Game.instance.text.GetText("free", true);
              // Renaming the button object marks it as the free variant. Its label is also swapped
              // for the localized "free" text while gemsCost is written as 0.
              alert.gemsButton.name = "FreeGemsButton";
            }

            alert.gemsButton.buttonText.ForceMeshUpdate ();
            // Set cost for gems button
            alert.config.button2.gemsCost = gemCost;
          }
        }
      };

      config.button2.action = () =>  Utils.Fire(onFinish);

      return AlertPopupControl.Show(config);
    }


    /// <summary>
    /// Offers to refill energy for RefillEnergyCost gems. Cancel is button1 and has no action, so
    /// it resolves the popup only through whatever exit handling the control performs.
    /// </summary>
    public static AlertPopupControl EnergyRefillPopupShow(Action onConfirm)
    {

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.topImage = "icon_energy";
      config.title = Game.instance.text.GetText ("refill_energy_title", true);
      config.body = Game.instance.text.GetText ("refill_energy", true);

      config.isFullscreen = false;
      // Blur is skipped whenever the window stack's current layer is anything other than None.
      config.ignoreBlur = WindowManager.instance.stacksManager.currentLayer != WindowStacksManager.UILayer.None;

      config.onExit = () => {
        energyRefillRef --;
      };

      config.button1 = new AlertPopupControl.Button ();
      config.button1.mode = AlertPopupControl.Button.Mode.Negative;
      config.button1.text = Game.instance.text.GetText ("cancel", true);

      config.button2 = new AlertPopupControl.Button ();
      config.button2.mode = AlertPopupControl.Button.Mode.Gems;
      config.button2.action = () => {
        Utils.Fire(onConfirm);
        energyRefillRef --;
      };

      config.button2.gemsCost = Game.instance.user.RefillEnergyCost;
      config.button2.text = Game.instance.user.RefillEnergyCost.FormatNumber (',');

      // The counter is raised just before Show. The matching decrements live in onExit and in the
      // gems action above.
      energyRefillRef ++;

      return AlertPopupControl.Show(config);
    }

    /// <summary>
    /// Single text-input popup. Title, placeholder, info text, character limit and validation go
    /// into the config's input fields, and button1 carries only the confirm label. No action or
    /// body is set here, so reading the entered text is left to the returned control.
    /// </summary>
    public static AlertPopupControl TextInputPopupShow (string title, string placeholder, string info, string confirm, int characterLimit = 0, InputField.CharacterValidation validation = InputField.CharacterValidation.None, bool showExit = true, bool canExit = true, bool isFullscreen = true) {

      AlertPopupControl.Config config = new AlertPopupControl.Config ();

      config.showExit = showExit;
      config.canExit = canExit;
      config.isFullscreen = isFullscreen;
      config.title = title;
      config.useInput = true;
      config.inputPlaceholder = placeholder;
      config.inputInfo = info;
      config.inputLimit = characterLimit;
      config.inputValidation = validation;

      config.button1 = new AlertPopupControl.Button ();
      config.button1.mode = AlertPopupControl.Button.Mode.Positive;
      config.button1.text = confirm;

      return AlertPopupControl.Show(config);
    }

  }
}
