// Stand-in for Unity's UnityEngine.Application: runs headless (batch mode, no graphics device).
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode => true;
        public static event Action quitting;
    }
}
