/*
 * Sets the Animator's UiTutorialHighlight bool through enableHighlight, which depends on the
 * Animator cached in Start being available.
 */
using UnityEngine;


[RequireComponent(typeof(Animator))]
public class UIHighlight : MonoBehaviour 
{


    public bool enable;
    Animator _animator;

    public bool enableHighlight
    {
        set { _animator.SetBool("UiTutorialHighlight",value); }
    }

	// Use this for initialization
	void Start () 
    {
        _animator = GetComponent<Animator>();
	}
    
    public void Stop()
    {
        enable = false;
    }
	
}
