// Stand-in for Unity's UnityEngine.Animator: plain values, no animation runs (no states, no layers).
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        /// <summary>
        /// This stub has no states or layers: HasState is always false and GetLayerIndex gives -1
        /// for any name, unlike Unity.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;
        public int GetLayerIndex(string layerName) => -1;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) { }
        public void Update(float deltaTime) { }
        public void Rebind() { }
    }
}
