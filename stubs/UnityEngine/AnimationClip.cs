// Stand-in for Unity's UnityEngine.AnimationClip: a length.
namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }
}
