// Stand-in for Unity's UnityEngine.Keyframe: a time and a value.
namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }

        public float time { get; set; }
        public float value { get; set; }
    }
}
