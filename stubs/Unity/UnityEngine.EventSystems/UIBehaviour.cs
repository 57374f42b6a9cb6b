// Stand-in for Unity's UnityEngine.EventSystems.UIBehaviour: the base of UI components, with its life-cycle hooks.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        /// <summary>True once the object has been destroyed (Unity's null test).</summary>
        public bool IsDestroyed()
        {
            return this == null;
        }
    }
}
