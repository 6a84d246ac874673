/*
 * Registers a configuration callback under the TreasureCacheVoid item key. The callback starts an
 * asynchronous Addressables load of the LockboxVoid prefab and passes the loaded object to the
 * config's Prefab method only when the load reports success.
 */
using Tweaks.Items.Void;
#pragma warning disable CA1416
namespace Tweaks.Items.Void;
internal static class EncrustedKey {
    private const string Body = "RoR2.CharacterBody";
    private const string Health = "RoR2.HealthComponent";
    private const string Events = "RoR2.GlobalEventManager";
    internal static void Init() => VoidConfigSupport.Register("TreasureCacheVoid", Configure);
    private static void Configure(VoidConfig c) {
        var v = c.Values;
        UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<UnityEngine.GameObject>("RoR2/DLC1/TreasureCacheVoid/LockboxVoid.prefab").Completed += op => { if (op.Status==UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded) c.Prefab(op.Result); };
    }
}
