/*
 * Inspector-set rotation animation and the clips that step the chest from wood through leather,
 * iron, gold and magic back to wood.
 */
using UnityEngine;

namespace Bellanor
{
	public class ChestScene : MonoBehaviour 
	{
		public Animation rotationAnim;
	    public AnimationClip woodToLeather;
	    public AnimationClip leatherToIron;
	    public AnimationClip ironToGold;
	    public AnimationClip goldToMagic;
	    public AnimationClip magicToWood;
	}
}
