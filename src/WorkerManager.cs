/*
 * Assigns the shop user's employees to workstations by discipline. It counts unfinished slots per
 * discipline, keeps a pool of free employees and one working module per discipline, and stores
 * running jobs by employee index. Changes to slots, employees and modules arrive through the
 * user's onChildChange callbacks and a server install event. Slot and module changes end in
 * AssignWork. Every 20 seconds Update hands a job to another free skilled employee or moves its
 * worker to another idle module.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class WorkerManager : MonoBehaviour
    {
        public ViewShop isoWorld;

        User _currentUser;

        /// <summary>
        /// Maps a discipline to the number of unfinished slots whose item needs it. A module only
        /// gets work while its count is above zero.
        /// </summary>
        Dictionary<string, int> _usedDisciplines = new Dictionary<string, int>();
        /// <summary>
        /// Employee uid → worker, for unlocked employees that have a worker.
        /// </summary>
        Dictionary<string, Worker> _currentEmployees = new Dictionary<string, Worker>();
        /// <summary>
        /// Employees with a worker and no current job; StopJob returns employees here.
        /// </summary>
        List<Employee> _freeEmployees = new List<Employee>();
        /// <summary>
        /// Keyed by discipline, so a later module with the same discipline replaces the earlier
        /// one.
        /// </summary>
        Dictionary<string, GameModule> _workingModules = new Dictionary<string, GameModule>();
        /// <summary>
        /// Indexed by Employee.Index, giving at most one job per employee; indexes must be below
        /// 16.
        /// </summary>
        Job[] _jobs = new Job[16];

        void Awake()
        {
            // OnDestroy unsubscribes from this same user object.
            _currentUser = Game.instance.currentShopUser;
        }


        void Start()
        {
            _currentUser.Slots.onChildChange += OnSlotsChange;
            _currentUser.Employees.onChildChange += OnEmployeeChange;
            _currentUser.Modules.onChildChange += OnModulesChange;

            // Initial counts: each unfinished slot adds one for every discipline of its inventory
            // item.
            foreach (Slot it in _currentUser.Slots)
            {
                if (it.Done) continue;

                InventoryItem invItem = _currentUser.FindInventoryItemByUid(it.Uid);
                if (invItem == null) continue;

                foreach (var disc in invItem.Disciplines)
                {
                    if (!_usedDisciplines.ContainsKey(disc.Key)) _usedDisciplines[disc.Key] = 0;
                    _usedDisciplines[disc.Key]++;
                }
            }

            // Locked employees and those without a worker never enter the pool.
            foreach (Employee it in _currentUser.Employees)
            {
                if (it.Locked || it.Worker == null) continue;

                _currentEmployees[it.Uid] = it.Worker;
                _freeEmployees.Add(it);
            }

            UpdateWorkingModules();

            Game.instance.serverEventDispatcher.AddListener<InstallModuleEvent>(OnModuleInstalled, NetworkEventDispatcher.Priority.Normal);
        }

        /// <summary>
        /// Registers the scene object of the newly installed module as a workstation. AssignWork is
        /// not called here, so the module gets a worker at the next slot or module change.
        /// </summary>
        void OnModuleInstalled(object sender, NetworkEventDispatcher.EventArgs e)
        {
            var evt = e.evt as InstallModuleEvent;
            var module = Game.instance.user.FindModuleById(evt.module["id"] as string);

            var gameModule = isoWorld.FindGameModule(module.Id);

            if (gameModule != null)
                AddWorkstation(isoWorld.FindGameModule(module.Id));
        }

        void OnModulesChange(object sender, CallbackArg e)
        {
            UpdateWorkingModules();
        }

        /// <summary>
        /// Rebuilds the workstation map from scratch. First it stops the job on each current module
        /// and unhooks its move handler, so no stale job or handler survives the Clear. Then it
        /// re-adds modules that have a discipline and are not in limbo, and hands out work.
        /// </summary>
        public void UpdateWorkingModules()
        {
            //Clean
            foreach (var it in _workingModules.Values)
            {
                StopWorkOnModule(it);

                it.OnStopMoveModule -= OnStopMoveModule;
            }
            _workingModules.Clear();
            //End clean
                
            foreach (Module it in _currentUser.Modules)
            {
                if (it.Discipline == null || it.inLimbo)
                    continue;

                var gameModule = isoWorld.FindGameModule(it.Id);

                if(gameModule != null)
                    AddWorkstation(isoWorld.FindGameModule(it.Id));
            }

            AssignWork();
        }

        public void AddWorkstation(GameModule newModule)
        {
            // A module with no discipline cannot host work.
            if (string.IsNullOrEmpty(newModule.module.Discipline))
                return;

            _workingModules[newModule.module.Discipline] = newModule;

            newModule.OnStopMoveModule += OnStopMoveModule;
        }

        void StopWorkOnModule(GameModule module)
        {
            // SingleOrDefault throws if two jobs reference the same module.
            var job = _jobs.SingleOrDefault(j => j != null && j.gameModule == module);
            if (job != null)
            {
                StopJob(job);
            }
        }

        /// <summary>
        /// A moved module loses its worker, then work is handed out again.
        /// </summary>
        void OnStopMoveModule(GameModule module)
        {
            StopWorkOnModule(module);
        
            AssignWork();
        }

        void OnEmployeeChange(object sender, CallbackArg e)
        {
            ChildCallbackArg evt = e as ChildCallbackArg;
            foreach (var it in evt.callbackArgs)
            {
                FieldArg args = it as FieldArg;
                Employee employee = it.obj as Employee;
                if(employee != null && args != null)
                {
                    // Only changes to the Uid field count. A null new uid means the employee was
                    // removed, and the old uid is then in valueOld.
                    if(it.id != employee.Uid.id) continue;
                    if(employee.Uid.value == null)//Employee was deleted                  
                    {
                        string uid = args.valueOld as string;

                        _currentEmployees.Remove(uid);


                        WorkerAI ai = isoWorld.FindWorkerAi(uid);

                        // Frees the module this worker was using before the AI walks out and is
                        // destroyed.
                        if (ai.workingModule != null)
                            StopWorkOnModule(ai.workingModule);

                        // Drops from the pool the entry whose uid has just been cleared.
                        var freeEmployee = _freeEmployees.Find(employee2 => employee2.Uid.value == null);

                        if (freeEmployee != null)
                            _freeEmployees.Remove(freeEmployee);

    	                Debug.Assert(ai != null);
                        ai.GoOutAndDestroy();
                    }
                    else
                    {
                        // A set uid adds the employee to the pool and spawns its worker in the
                        // scene.
                        _currentEmployees[employee.Uid] = employee.Worker;
                        _freeEmployees.Add(employee);

                        isoWorld.HireWorker(employee);
                    }
                }
            }
        }

        void OnSlotsChange(object sender, CallbackArg e)
        {
            ChildCallbackArg evt = e as ChildCallbackArg;
            foreach (var it in evt.callbackArgs)
            {
                FieldArg args = it as FieldArg;
                Slot s = it.obj as Slot;
                if (s != null && args != null)
                {
                    // Only Uid and Done field changes affect the discipline counts.
                    if (it.id != s.Uid.id && it.id != s.Done.id) continue;

                    string uid = string.Empty;
                    if (it.id == s.Done.id)
                    {
                        // Done turning true means the slot's item is finished, so each of that
                        // item's disciplines loses one count.
                        if (!(bool)args.valueNew || args.valueNew == args.valueOld) continue;
                        
                        uid = s.Uid;

                        InventoryItem invItem = _currentUser.FindInventoryItemByUid(uid);
                        // This return leaves the whole handler, so later changes in the batch and
                        // AssignWork are skipped.
                        if (invItem == null)
                            return;

                        foreach (var disc in invItem.Disciplines)
                        {
                            if (!_usedDisciplines.ContainsKey(disc.Key)) continue;

                            _usedDisciplines[disc.Key]--;

    	                    Debug.Assert(_usedDisciplines[disc.Key] >= 0);
                        }
                    }
                    else if (it.id == s.Uid.id)
                    {
                        // A slot receiving a new item uid adds one count for each discipline of
                        // that item.
                        if(args.valueNew == null || args.valueNew == args.valueOld) continue;

                        uid = args.valueNew != null ? args.valueNew.ToString() : args.valueOld.ToString();

                        InventoryItem invItem = _currentUser.FindInventoryItemByUid(uid);
                        if (invItem == null) continue;

                        foreach (var disc in invItem.Disciplines)
                        {
                            if(args.valueNew != null) //SET DISCIPLINE
                            {
                                if (!_usedDisciplines.ContainsKey(disc.Key))
                                    _usedDisciplines[disc.Key] = 0;

                                _usedDisciplines[disc.Key]++;
                            }
                        }
                    }
                }
            }

            AssignWork();
        }

        /// <summary>
        /// For each workstation with pending slots in its discipline, the first free employee that
        /// has a scene AI and a positive skill in that discipline gets the job, unless the module
        /// is already in use. That employee then leaves the pool. Afterwards, any job whose
        /// discipline count has reached zero is stopped.
        /// </summary>
        void AssignWork()
        {
            foreach (var module in _workingModules.Values)
            {
                var discipline = module.module.Discipline;
                if (_usedDisciplines.ContainsKey(discipline) && _usedDisciplines[discipline] > 0)
                {
                    Employee bestEmployee = null;
                    foreach (var employee in _freeEmployees)
                    {
                        WorkerAI ai = isoWorld.FindWorkerAi(employee.Worker.Uid);
                        if (ai == null)
                            continue;

                        foreach (var employeeDiscipline in employee.Worker.Disciplines)
                        {
                            if (employeeDiscipline.Key == discipline && employeeDiscipline.Value > 0 && !module.currentlyUsed)
                            {
                                _jobs[employee.Index] = new Job(employee, module, isoWorld);
                                _jobs[employee.Index].StartJob();

                                bestEmployee = employee;
                                break;
                            }
                        }

                        if (bestEmployee != null) break;
                    }

                    // Removed only after the loop over the pool ends, since changing a List during
                    // foreach throws.
                    if(bestEmployee != null)
                        _freeEmployees.Remove(bestEmployee);
                }
            }

            foreach (var job in _jobs)
            {
                if (job == null) continue;

                if (_usedDisciplines[job.gameModule.module.Discipline] == 0)
                    StopJob(job);
            }
        }

        /// <summary>
        /// Stops the job, clears its array slot and returns its employee to the free pool.
        /// </summary>
        void StopJob(Job job)
        {
            job.Stop();
            _jobs[job.employee.Index] = null;
            _freeEmployees.Add(job.employee);
        }

        /// <summary>
        /// Each job older than 20 s has its clock reset. The first free employee skilled in its
        /// module's discipline takes over, and the previous worker returns to the pool. If nobody
        /// is free, the same worker moves to the first idle workstation with pending slots that it
        /// is skilled for. E.g. a job started at t=5 is rotated on the first frame after t=25.
        /// </summary>
        void Update()
        {
            foreach (var job in _jobs)
            {
                if (job == null) continue;

                if (Time.time - job.startTime > 20) //20s
                {
                    job.startTime = Time.time;

                    Employee bestEmployee = null;
                    foreach (var employee in _freeEmployees)
                    {
                        foreach (var employeeDiscipline in employee.Worker.Disciplines)
                        {
                            if (employeeDiscipline.Key == job.gameModule.module.Discipline && employeeDiscipline.Value > 0)
                            {
                                job.Stop();
                                _jobs[job.employee.Index] = null;

                                _jobs[employee.Index] = new Job(employee, job.gameModule, isoWorld);
                                _jobs[employee.Index].StartJob();

                                bestEmployee = employee;
                                break;
                            }
                        }

                        if (bestEmployee != null) break;
                    }

                    if (bestEmployee != null)
                    {
                        // The pool is edited only after its foreach has finished, because
                        // modifying it inside the loop would throw.
                        _freeEmployees.Add(job.employee);
                        _freeEmployees.Remove(bestEmployee);
                    }
                    else
                    {
                        foreach (var module in _workingModules.Values)
                        {
                            if (module.currentlyUsed) continue;

                            bool found = false;
                            var discipline = module.module.Discipline;
                            if (_usedDisciplines.ContainsKey(discipline) && _usedDisciplines[discipline] > 0)
                            {
                                foreach (var employeeDiscipline in job.employee.Worker.Disciplines)
                                {
                                    if (employeeDiscipline.Key == module.module.Discipline && employeeDiscipline.Value > 0)
                                    {
                                        job.Stop();
                                        // The replacement job goes into the same array slot, since
                                        // the employee is unchanged.
                                        _jobs[job.employee.Index] = new Job(job.employee, module, isoWorld);
                                        _jobs[job.employee.Index].StartJob();
                                        
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            if (found) break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes everything Start subscribed; the null checks let teardown continue when the
        /// user or the game is already gone.
        /// </summary>
        void OnDestroy()
        {
            if (_currentUser != null)
            {
                _currentUser.Slots.onChildChange -= OnSlotsChange;
                _currentUser.Employees.onChildChange -= OnEmployeeChange;
                _currentUser.Modules.onChildChange -= OnModulesChange;
            }

            if (Game.instance != null)
                Game.instance.serverEventDispatcher.RemoveListener<InstallModuleEvent>(OnModuleInstalled);
        }
    }
}
