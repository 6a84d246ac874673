// Stand-in for Unity's UNet UnityEngine.Networking.NetworkSystem.EmptyMessage.
namespace UnityEngine.Networking.NetworkSystem
{
    public class EmptyMessage : MessageBase
    {
    }
}
