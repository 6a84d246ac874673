// Stand-in for Unity's UnityEngine.ResourceManagement.ResourceProviders.SceneInstance: a loaded scene.
namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
    }
}
