// Stand-in for Unity's UnityEngine.AddressableAssets.AssetReference: a key (GUID string); loads find nothing.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        public AssetReference() { }
        public AssetReference(string guid) => AssetGUID = guid;

        public string AssetGUID { get; set; } = "";
        public virtual object RuntimeKey => AssetGUID;
        public virtual Object Asset => null;
        public AsyncOperationHandle OperationHandle => default;
        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(AssetGUID, out _);
        /// <summary>
        /// Unlike Addressables, this stub does not keep the load handle, so Asset stays null after
        /// a load.
        /// </summary>
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() => Addressables.LoadAssetAsync<TObject>(RuntimeKey);
    }
}
