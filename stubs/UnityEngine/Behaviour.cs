// Stand-in for Unity's UnityEngine.Behaviour: a component that can be switched off (a MonoBehaviour then gets OnEnable/OnDisable).
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set { on = value; (this as MonoBehaviour)?.Refresh(); }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
