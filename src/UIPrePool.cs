/*
 * Clones each listed Control the number of times given at the same index and then destroys the
 * clones. It does nothing when the two arrays differ in length.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class UIPrePool : Control 
	{
		public Control[] Controls;
		public int[] AmountToPrePool;

		public void InitPool()
		{
			if (Controls.Length == AmountToPrePool.Length)
			{
				for (int i = 0; i < Controls.Length; ++i)
				{
					var cloned = new List<Control>();
					for (int j = 0; j < AmountToPrePool[i]; ++j)
					{
						// Index i pairs Controls[i] with AmountToPrePool[i]; an amount of zero
						// clones nothing.
						Control c = Control.Clone(Controls[i], true);
						cloned.Add(c);
					}

					cloned.ForEach(x =>
					{
						Control.Destroy(x);
					});
				}
			}	
		}
	}
}
