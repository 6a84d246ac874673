// Stand-in for Unity's UnityEngine.Rendering enums (Unity's values for the members that are used).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum GraphicsDeviceType
    {
        Null = 4
    }

    [System.Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontRecalculateBounds = 8
    }
}
