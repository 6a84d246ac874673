// Stand-in for Unity's UnityEngine.Camera: plain values, there is no main camera and nothing is projected.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public static Camera main => null;

        public Rect pixelRect { get; set; } = new Rect(0f, 0f, Screen.width, Screen.height);
        public Vector3 WorldToScreenPoint(Vector3 position) => default;
    }
}
