/*
 * Shows the detail card of one worker: name, class, level progress, hire and fire buttons,
 * discipline selectors and a body prefab loaded asynchronously under hdRoot. data holds a Worker;
 * the matching Employee is looked up lazily by the worker's Uid and cached, and its change
 * callback clears the cache and redraws. Next and previous buttons cycle data through either the
 * hired workers or the unlocked unhired ones, depending on whether the shown worker is hired. Hire
 * and fire send server commands and redraw on the response; hiring with no free slot opens a popup
 * for unlocking another slot with gold or gems. Shutdown applies the discipline choices, unloads
 * the body, detaches listeners and closes the view.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using System.Linq;

namespace Bellanor
{
  public class DetailWorkerControl : ObjectControl
  {
    public ViewDetail view { get; set; }

    /// <summary>
    /// Clearing employee before storing the new worker drops the old onChanges subscription and
    /// forces a fresh lookup for the new worker.
    /// </summary>
    public override object data
    {
      get => base.data; set
      {
        employee = null;
        base.data = value;
      }
    }

    private Worker worker { get { return data as Worker; } }

    /// <summary>
    /// The getter looks the employee up only while the cache is empty; a null result is not cached,
    /// so for an unhired worker every access searches again. The setter moves the onChanges
    /// subscription from the old employee to the new one.
    /// </summary>
    private Employee employee
    {
      get
      {
        if (_employee == null)
        {
          // Assigns through the property setter rather than the field so that the change callback
          // is attached.
          employee = Game.instance.user.FindEmployeeByUid((string)worker.Uid);
        }

        return _employee;
      }
      set
      {
        if (_employee != null)
        {
          _employee.callbackContext.onChanges -= OnEmployeChange;
        }
        _employee = value;
        if (_employee != null)
        {
          _employee.callbackContext.onChanges += OnEmployeChange;
        }
      }
    }

    void OnEmployeChange(object sender, CallbackArgs e)
    {
      // Dropping the cache unsubscribes and makes the next access look the worker up again, which
      // picks up a hire or a fire.
      employee = null;
      UpdateUI();
    }

    public TextMeshProUGUI workerNameTxt;

    public TextMeshProUGUI workerClassTxt;

    public ButtonController exitButton;

    public Transform hdRoot;

    public Slider workerProgress;

    public TextMeshProUGUI progressText;

    public TextMeshProUGUI workerLevelText;

    public TextMeshProUGUI workerLevelUnlockText;

    public TextMeshProUGUI skillPointsText;

    public ButtonController hireButton;
    public ButtonControllerCurrencyConfirm hireConfirm;

    public ButtonController fireButton;

    public DetailWorkerDisciplinesControl disciplinesSelectors;

    public ButtonController nextWorker;

    public ButtonController prevWorker;

    public RectTransform workerDetailPanel;
    public RectTransform workerDescriptionContent;
    public WorkerDescriptionControl workerDescriptionPrefab;

    private GameObject _workerBody = null;
    /// <summary>
    /// Non-null from the start of a load until UnloadBody; its name is compared with the wanted
    /// asset to decide whether a reload is needed.
    /// </summary>
    private LoadingReference _workerBodyRef = null;

    Employee _employee = null;
    /// <summary>
    /// One command object serves hiring, firing and slot unlocking, so OnServerResponse may be
    /// attached by more than one of them.
    /// </summary>
    ServerCommand _command = new ServerCommand();

    protected override void Initialize()
    {
      hireButton.onClick.AddListener(OnHireClick);
      fireButton.onClick.AddListener(OnFireClick);
      nextWorker.onClick.AddListener(NextWorker);
      prevWorker.onClick.AddListener(PreviousWorker);
      exitButton.onClick.AddListener(OnExit);

      // Browsing between workers is only offered when the user can hire all workers.
      nextWorker.gameObject.SetActive(Game.instance.user.CanHireAllWorkers());
      prevWorker.gameObject.SetActive(Game.instance.user.CanHireAllWorkers());

      hireButton.title = Game.instance.data.GetText("hire_employee");
      fireButton.text = Game.instance.data.GetText("fire_employee");
      skillPointsText.text = Game.instance.text.GetText("skill_points");

      Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
    }

    protected override void Shutdown()
    {
      // Selections are applied before the body and data are torn down.
      disciplinesSelectors.Apply();
      UnloadBody();

      hireButton.onClick.RemoveListener(OnHireClick);
      fireButton.onClick.RemoveListener(OnFireClick);
      nextWorker.onClick.RemoveListener(NextWorker);
      prevWorker.onClick.RemoveListener(PreviousWorker);
      exitButton.onClick.RemoveListener(OnExit);
      // Setting null through the property detaches the employee's change callback.
      employee = null;

      if (_command != null)
      {
        _command.onServerResponseEvent -= OnServerResponse;
      }

      if (view != null)
      {
        view.hasBeenDestroyed = true;
        view.ViewClose();
      }

      // Goes through the overridden setter, which also clears the cached employee.
      data = null;
    }

    void NextWorker()
    {
      // A hired worker cycles among hired workers; an unhired one cycles among unlocked workers
      // that have no employee.
      var workers = employee != null ? Game.instance.user.Workers.Where(x => Game.instance.user.FindEmployeeByUid((string)x.Uid) != null).ToList() : Game.instance.user.Workers.Where(x => Game.instance.user.FindEmployeeByUid((string)x.Uid) == null && x.isUnlocked).ToList();

      int index = workers.IndexOf(worker);
      // Wraps from the last to the first; a worker missing from the list gives -1 and so picks
      // index 0, e.g. with three workers index 2 goes to the first.
      Worker newWorker = index == (workers.Count - 1) ? workers.First() : workers.ElementAt(index + 1);
      // Compared by reference, so with a single worker in the list nothing changes.
      if (data != newWorker)
      {
        Utils.DestroyChildren(hdRoot, true);
        data = newWorker;
      }
    }

    void PreviousWorker()
    {
      var workers = employee != null ? Game.instance.user.Workers.Where(x => Game.instance.user.FindEmployeeByUid((string)x.Uid) != null).ToList() : Game.instance.user.Workers.Where(x => Game.instance.user.FindEmployeeByUid((string)x.Uid) == null && x.isUnlocked).ToList();

      int index = workers.IndexOf(worker);
      // Wraps from the first to the last; a worker missing from the list also gives -1 here and so
      // the last worker is picked.
      Worker newWorker = index <= 0 ? workers.Last() : workers.ElementAt(index - 1);
      if (data != newWorker)
      {
        Utils.DestroyChildren(hdRoot, true);
        data = newWorker;
      }
    }

    protected override void OnUpdateUI()
    {
      if (worker != null)
      {
        workerNameTxt.text = Utils.FormatTitle(worker.data.nicename);
        workerClassTxt.text = Utils.FormatTitle(worker.data.name);
        // Hire shows only for an unhired worker; fire needs both permission and an existing
        // employee.
        hireButton.gameObject.SetActive(employee == null);
        hireButton.text = Utils.abreviateNumber(worker.pay, 1);
        fireButton.gameObject.SetActive(Game.instance.user.CanFireEmployee() && employee != null);

        workerLevelText.text = worker.Level.ToString();
        // At max level the bar is drawn full on a 0 to 1 range with no number, and the unlock text
        // names the next improvement step when the worker has an unlock.
        if (worker.Level >= worker.maxLevel)
        {
          if (worker.unlock != null)
          {
            ImprovementData unlockImprovementData = Game.instance.user.City.GetNextStepToUnlock(worker.unlock.improvementData);
            // The "<size=-5>" TextMeshPro tag shrinks the unlock line relative to the label's font
            // size.
            workerLevelUnlockText.text = string.Format(
              "<size=-5>{0}",
              string.Format(Game.instance.text.GetText("building_parent"), Game.instance.data.FindImprovementName(unlockImprovementData), unlockImprovementData.level)
            );
          }
          else
          {
            workerLevelUnlockText.text = string.Empty;
          }

          workerProgress.minValue = 0;
          workerProgress.maxValue = 1;
          workerProgress.value = 1;
          progressText.text = string.Empty;
        }
        else
        {
          workerLevelUnlockText.text = string.Empty;
          workerProgress.minValue = 0;
          // Below max level the bar runs from 0 to the next level's XP, e.g. 350 of 1000 reads
          // "350 / 1,000" with the total in grey.
          workerProgress.maxValue = worker.nextLevelXp;
          workerProgress.value = worker.Xp.value;
          progressText.text = string.Format("{0} <color=#DDDDDD>/ {1}", Utils.FormatNumber(workerProgress.value, ','), Utils.FormatNumber(workerProgress.maxValue, ','));
        }

        disciplinesSelectors.data = worker;

        // The body asset is named after the worker's Uid; it is reloaded only when that name
        // differs from the loaded reference, so repeated redraws of the same worker keep the
        // current body.
        string bodyName = (string)worker.Uid + "DetailCard";
        if (_workerBodyRef != null && bodyName != _workerBodyRef.name)
        {
          UnloadBody();
        }
        if (_workerBodyRef == null)
        {
          _workerBodyRef = new LoadingReference();
          _workerBodyRef.OnAsyncResult += OnBodyLoad;
          _workerBodyRef.LoadAsync(bodyName, typeof(GameObject));
        }
      }
    }

    /// <summary>
    /// Detaching the callback first keeps a load still in flight from instantiating after the
    /// unload; the shown body is removed with hdRoot's children.
    /// </summary>
    private void UnloadBody()
    {
      if (_workerBodyRef != null)
      {
        _workerBodyRef.OnAsyncResult -= OnBodyLoad;
        _workerBodyRef.Unload();
        _workerBodyRef = null;
      }
      Utils.DestroyChildren(hdRoot, true);
    }

    private void OnBodyLoad(LoadResult result)
    {
      // The handler runs once per load; on failure nothing is shown and the reference stays set,
      // so the same body is not requested again until the worker changes.
      _workerBodyRef.OnAsyncResult -= OnBodyLoad;
      if (result == LoadResult.Success)
      {
        GameObject prefab = _workerBodyRef.GetAsset<GameObject>();
        _workerBody = Instantiate(prefab) as GameObject;
        // Copies the prefab name so the instance does not carry Unity's "(Clone)" suffix;
        // parenting with worldPositionStays false makes it take hdRoot's local placement.
        _workerBody.name = prefab.name;
        _workerBody.transform.SetParent(hdRoot.transform, false);
      }
    }

    void HireWorkerInternal(string workerUid)
    {
      // Attached per send; OnServerResponse removes it again, so each command gets one response
      // callback.
      _command.onServerResponseEvent += OnServerResponse;
      _command.Send("command", "HireWorker", "worker", workerUid);
      Game.instance.soundManager.PlaySound(eSoundId.eSFX_HireWorker);
    }

    void OnHireClick()
    {
      // Clicks do nothing for an already hired worker or a locked one.
      if (employee == null)
      {
        if (worker.isUnlocked)
        {
          if (Game.instance.user.FindFreeEmployee() != null)
          {
            // Without the hire-all permission the hire is sent at once and the "hire_worker"
            // tutorial flag is set; with it, the gold confirm button must be pressed first with
            // the worker's pay.
            if (!Game.instance.user.CanHireAllWorkers())
            {
              HireWorkerInternal((string)worker.Uid);
              TutorialData tutorial = Game.instance.data.tutorials["hire_worker"];
              Game.instance.user.Tutorials.SetFlag(tutorial.index, true);
            }
            else
            {
              hireConfirm.Activate(ButtonControllerCurrencyConfirm.Type.Gold, worker.pay, () => {
                HireWorkerInternal((string)worker.Uid);
              });
            }
          }
          else
          {
            // With no free employee slot the popup offers the next slot to unlock; when there is
            // no slot left an info message is shown.
            Employee nextSlot = Game.instance.user.FindNextEmployeeToUnlock();
            if (nextSlot != null)
            {
              SlotData slotData = Game.instance.data.FindEmployeeSlot(nextSlot.Index);

              AlertPopupControl.Config config = new AlertPopupControl.Config();
              config.isFullscreen = false;
              config.ignoreBlur = true;
              config.topImage = "level_workers";
              config.title = Game.instance.text.GetText("slot_add_employee");
              config.body = Game.instance.text.GetText("slot_add_employee_description");
              config.button1 = new AlertPopupControl.Button();
              // Gold unlock needs the user to reach the slot's level and is disabled while
              // ForceCanHireWorker is set; below that level the button shows the required level
              // and cannot be pressed.
              if (Game.instance.user.Level >= slotData.level)
              {
                config.button1.mode = AlertPopupControl.Button.Mode.Gold;
                config.button1.goldCost = slotData.gold;
                config.button1.text = Utils.abreviateNumber(slotData.gold, 1);
                config.button1.interactable = !Game.instance.user.ForceCanHireWorker;
                config.button1.action = () => {
                  _command.Send("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", User.UNLOCK_SLOT_EMPLOYEE);
                };
              }
              else
              {
                config.button1.mode = AlertPopupControl.Button.Mode.Custom;
                config.button1.customImage = "level_player_empty";
                config.button1.text = Utils.FormatNumber(slotData.level, ',');
                config.button1.interactable = false;
              }

              config.button2 = new AlertPopupControl.Button();
              config.button2.name = "BuyWithGemsButton";
              config.button2.mode = AlertPopupControl.Button.Mode.Gems;
              // The charged gem cost becomes zero under ForceCanHireWorker, while the label and
              // the sent prediction keep the slot's gem price.
              config.button2.gemsCost = Game.instance.user.ForceCanHireWorker ? 0 : slotData.gems;
              config.button2.text = Utils.FormatNumber(slotData.gems, ',');
              config.button2.action = () => {
                Analytics.LogEvent(string.Format("Gems:Purchase:SlotUnlock:{0}:{1}", "Craft", config.button2.gemsCost));
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
                _command.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", slotData.gems, "kind", User.UNLOCK_SLOT_EMPLOYEE);
              };
              AlertPopupControl.Show(config);
            }
            else
            {
              Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("fire_worker_max_slots"), InfoPanel.MessageType.Info);
            }
          }
        }
      }
    }

    void OnFireClick()
    {
      // Occupied slots are employees with a non-empty Uid; at one or fewer the fire is refused so
      // the last worker stays.
      int occupiedSlots = Game.instance.user.Employees.Count(x => !string.IsNullOrEmpty((string)x.Uid));
      if (occupiedSlots <= 1)
      {
        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_last_worker"), InfoPanel.MessageType.Error);
      }
      else
      {
        string title = string.Format(Game.instance.text.GetText("fire_employee") + " {0} ?", employee.Worker.data.name);
        string message = string.Format("{0}\n{1}\n{2}", Game.instance.text.GetText("fire_worker_confirmation1"), string.Format(Game.instance.text.GetText("fire_worker_confirmation2"), employee.Worker.data.name), string.Format(Game.instance.text.GetText("fire_worker_confirmation3"), Utils.FormatNumber(employee.Worker.pay, ',')));

        PopupUtils.ConfirmPopupShow(
          title, message,
          Game.instance.text.GetText("fire_employee"), string.Empty,
          () =>
          {
            // The fire button stays disabled until OnServerResponse turns it back on.
            fireButton.interactable = false;
            _command.onServerResponseEvent += OnServerResponse;
            _command.Send("command", "FireEmployee", "worker", employee.Uid);
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_FireWorker);
          },
          null, false, true, false, null
        );
      }
    }

    void OnServerResponse()
    {
      // Re-enables both buttons and redraws after any hire or fire response.
      _command.onServerResponseEvent -= OnServerResponse;
      hireButton.interactable = true;
      fireButton.interactable = true;
      UpdateUI();
    }

    void OnClosing()
    {
      workerDetailPanel.gameObject.SetActive(true);
    }

    void OnExit()
    {
      if (view != null)
      {
        view.ViewClose();
      }
    }
  }
}
