/*
 * Reuses PromotionTemplateControl as it is and adds no members of its own.
 */
using UnityEngine;

namespace Bellanor
{
	public class PromotionTemplateWebLink : PromotionTemplateControl 
	{
	

	}
}
