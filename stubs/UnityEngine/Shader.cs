// Stand-in for Unity's UnityEngine.Shader: a named shader that reports itself supported.
namespace UnityEngine
{
    public sealed class Shader : Object
    {
        public bool isSupported => true;
    }
}
