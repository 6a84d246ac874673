// Stand-in for Unity's UnityEngine.RuntimeAnimatorController: holds its clips.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
