// Stand-in for Unity's UNet UnityEngine.Networking.NetworkTransform: settings only, no syncing.
namespace UnityEngine.Networking
{
    public class NetworkTransform : NetworkBehaviour
    {
        public enum TransformSyncMode { SyncNone, SyncTransform, SyncRigidbody2D, SyncRigidbody3D, SyncCharacterController }

        public TransformSyncMode transformSyncMode = TransformSyncMode.SyncTransform;
        public float sendInterval = 0.1f;
    }
}
