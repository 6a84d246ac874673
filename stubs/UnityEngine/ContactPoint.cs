// Stand-in for Unity's UnityEngine.ContactPoint: plain values.
namespace UnityEngine
{
    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }
}
