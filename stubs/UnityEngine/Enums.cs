// Stand-in for Unity's small UnityEngine enums (Unity's values for the members that are used).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290
    }

    public enum EventType
    {
        Repaint = 7,
        Layout = 8
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Cube = 3
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum Space
    {
        World = 0,
        Self = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }
}
