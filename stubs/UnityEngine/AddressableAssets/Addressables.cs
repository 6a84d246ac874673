// Stand-in for Unity's UnityEngine.AddressableAssets.Addressables: no catalog; loads complete at once, Failed with a null result except for the few placeholders.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[0];

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => RoR2.AddressablePlaceholders.Find(key) is TObject found
            ? new AsyncOperationHandle<TObject>(found, AsyncOperationStatus.Succeeded) : new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed);
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) => new AsyncOperationHandle<IList<IResourceLocation>>(new List<IResourceLocation>(), AsyncOperationStatus.Succeeded);
        /// <summary>
        /// Release does nothing in this stub, whereas Addressables lowers the handle's reference
        /// count and may unload the asset.
        /// </summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }
}
