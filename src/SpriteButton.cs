/*
 * Tints the object's material gray while pressed, yellow while hovered and white otherwise, and
 * invokes the onButtonClick delegate when the mouse is released over it.
 */
using UnityEngine;

namespace Bellanor {
public class SpriteButton : MonoBehaviour {

    public GameModule module;
    public delegate void onClick();
    public onClick onButtonClick;
    // Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {}

    void OnMouseDown()
    {
        renderer.material.color = Color.gray;
    }

    void OnMouseUp()
    {
        renderer.material.color = Color.white;
        // The tint is restored before the callback runs, so the button is back in its idle color
        // whatever the handler does.
        onButtonClick();
    }

    void OnMouseEnter()
    {
        renderer.material.color = Color.yellow;
    }

    void OnMouseExit()
    {
        renderer.material.color = Color.white;
    }
}
}
