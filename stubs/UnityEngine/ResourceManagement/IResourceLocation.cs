// Stand-in for Unity's UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation.
namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
    }
}
