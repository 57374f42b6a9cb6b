/*
 * Creates one VisitorControl under content for each unlocked visitor when this control starts;
 * visitors unlocked later are not added here.
 */
using UnityEngine;
using System.Linq;

namespace Bellanor
{
	// -------------------------------------------------------------------------
	//
	public class VisitorsControl : Control
	{
		public VisitorControl visitorPrefab;
		public RectTransform content;

		// ---------------------------------------------------------------------
		//
		protected override void Start()
		{
			base.Start ();
			foreach(var visitor in Game.instance.user.Visitors.Where(x => x.IsLocked == false))
			{
				var control	= Control.Clone<VisitorControl>(visitorPrefab, false);
				// Binds the control to its visitor through data, which VisitorControl reads as its
				// visitor property.
				control.data = visitor;
				control.SetParent(content);
			}
		}

	}
}
