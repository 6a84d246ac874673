// Stand-in for Unity's UnityEngine.SystemInfo: headless, no graphics device.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}
