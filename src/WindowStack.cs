/*
 * Holds windows as a stack in which only the top one is active. Push hides the current top,
 * parents the new control under this stack and fires onPush. Pop destroys the top, fires onPop and
 * then shows the window below.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;

namespace Bellanor
{
    public class WindowStack : Control
    {
        Stack<Control> _stack = new Stack<Control>();

        public System.Action onPush;
        public System.Action onPop;

        public Control current { get { return _stack.Count > 0 ? _stack.Peek() : null; } }
        /// <summary>
        /// The windows from the top down.
        /// </summary>
        public IEnumerable<Control> windows { get { return _stack; } }

        public void Push(Control control)
        {
            if (current != null)
            {
                current.gameObject.SetActive(false);
            }

            // A null control still hides the current top without pushing anything.
            if (control != null)
            {
                AddChild(control);
                _stack.Push(control);
                Utils.Fire(onPush);
            }
        }

        public void Pop()
        {
            if (current != null)
            {
                Control.Destroy(_stack.Pop());
                Utils.Fire(onPop);
            }

            // Runs after onPop, so handlers still see the new top as inactive.
            if (current != null)
            {
                current.gameObject.SetActive(true);
            }
        }

        public void PopAll()
        {
            while (current != null)
            {
                this.Pop();
            }
        }
    }
}
