// Stand-in for Unity's UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }
}
