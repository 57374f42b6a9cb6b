/*
 * Pairs an employee with a game module: StartJob finds that employee's worker AI in the shop view,
 * starts it working on the module and stamps the time, and Stop ends the work.
 */
using UnityEngine;

namespace Bellanor
{
    class Job
    {
        readonly ViewShop _world;
        public Employee employee;
        public GameModule gameModule;
        WorkerAI _workerAI;
        /// <summary>
        /// Game time in seconds, read from Time.time, at the moment StartJob ran.
        /// </summary>
        public float startTime;

        public Job(Employee emp, GameModule module, ViewShop world)
        {
            gameModule = module;
            employee = emp;
            _world = world;
        }

        public void StartJob()
        {
            _workerAI = _world.FindWorkerAi(employee.Worker.Uid);

            Debug.Assert(_workerAI != null);
            _workerAI.StartWork(gameModule);

            startTime = UnityEngine.Time.time;
        }

        public void Stop()
        {
            _workerAI.StopWork();
        }

    }
}
