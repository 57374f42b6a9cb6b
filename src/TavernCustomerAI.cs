/*
 * Makes a tavern customer idle for 15 to 60 seconds and then either leave or walk to another free
 * tavern node. It leaves at once when its customer enters a quest.
 */
using UnityEngine;

namespace Bellanor
{
	public class TavernCustomerAI : BaseAI
	{
		private const float MIN_TIME_IDLE_IN_TAVERN = 15.0F;
		private const float MAX_TIME_IDLE_IN_TAVERN = 60.0F;
		/// <summary>
		/// Random.Range(0, 3) on ints gives 0, 1 or 2, so each expired idle period has a
		/// one-in-three chance of leaving.
		/// </summary>
		private const int CHANCE_TO_LEAVE_TAVERN = 3;
		
		public Customer customer;
		float _nextMove;

		protected override void OnStart()
		{
			PlayAnimation(IDLE_ANIM, true);
			_nextMove = Random.Range(MIN_TIME_IDLE_IN_TAVERN, MAX_TIME_IDLE_IN_TAVERN);

            if(customer != null)
            {
                customer.QuestAt.onChange += OnQuestAtChangeCustomer;
            }
		}

        /// <summary>
        /// Runs on any QuestAt change, but only leaves when the customer is now in a quest.
        /// </summary>
        void OnQuestAtChangeCustomer(object sender, CallbackArg e)
        {
            if(customer.InQuest)
            {
                GoOutAndDestroy();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if(customer != null)
            {
                customer.QuestAt.onChange -= OnQuestAtChangeCustomer;
            }
        }
		
		protected override void OnUpdate()
		{
			base.OnUpdate();
			_nextMove -= Time.deltaTime;
			if (currentPath == null && _nextMove < 0.0f)
			{
				int leaveOrNot =  Random.Range(0, CHANCE_TO_LEAVE_TAVERN);
				if(leaveOrNot == 0)
				{				
					GoOutAndDestroy();
				}
				else
				{
					NavMeshNode navNode = floor.GetFreeNavNode(eFloorId.eTavern, this);
					Vector2i currentPos = new Vector2i(_isoX, _isoY);
					currentPath = floor.FindPath(currentPos, navNode.isoPosition, this);
				}
			}
		}
		
		protected override void OnArrivedAtTarget()
		{
			base.OnArrivedAtTarget();
			// The idle timer restarts on every arrival.
			_nextMove = Random.Range(MIN_TIME_IDLE_IN_TAVERN, MAX_TIME_IDLE_IN_TAVERN);
		}
	}
}
