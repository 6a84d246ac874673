// Stand-in for Unity's UnityEngine.AnimatorStateInfo: plain values.
namespace UnityEngine
{
    /// <summary>
    /// IsName matches only the full path hash here, while Unity's also matches the short state
    /// name.
    /// </summary>
    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public float normalizedTime { get; set; }
        public float length { get; set; }
        public bool IsName(string name) => fullPathHash != 0 && fullPathHash == Animator.StringToHash(name);
    }
}
