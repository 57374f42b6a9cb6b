// Stand-in for the Standard Assets image effect Blur: only what src/ calls (a component switched on and off; nothing is drawn).
public class Blur : UnityEngine.MonoBehaviour
{
}
