/*
 * Finds interactable spawn cards and prefabs by scanning every string key in the Addressables
 * resource locators, loading candidates synchronously until one fits. Card matches a fragment of
 * an isc-prefixed asset file name plus an optional game component type. Interactable falls back to
 * a prefab scan when Card finds nothing, and Prefab matches an exact file name. Card and Prefab
 * cache their hits, while Interactable's fallback result is not cached.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Tweaks.Stages
{
    internal static class StageInteractableAssets
    {
        private static readonly Dictionary<string, SpawnCard> Cards = new Dictionary<string, SpawnCard>();
        private static readonly Dictionary<string, GameObject> Prefabs =
            new Dictionary<string, GameObject>();

        internal static SpawnCard Card(string assetFragment, string componentName = null)
        {
            // The cache key combines fragment and component name, so the same fragment with
            // different components is cached separately.
            string key = assetFragment + "|" + componentName;
            SpawnCard cached; if (Cards.TryGetValue(key, out cached) && cached) return cached;
            // The component name is resolved in the game assembly. If a name is given but not
            // found, no card can pass, and the call throws.
            Type component = componentName == null ? null
                : typeof(Run).Assembly.GetType(componentName);
            foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locator
                     in Addressables.ResourceLocators)
            {
                foreach (object rawKey in locator.Keys)
                {
                    string address = rawKey as string;
                    if (address == null || !address.EndsWith(".asset", StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the part after the last slash is tested: it must start with isc and
                    // contain the fragment anywhere, case-insensitively.
                    string file = address.Substring(address.LastIndexOf('/') + 1);
                    if (!file.StartsWith("isc", StringComparison.OrdinalIgnoreCase)
                        || file.IndexOf(assetFragment, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    SpawnCard card = Addressables.LoadAssetAsync<SpawnCard>(rawKey).WaitForCompletion();
                    // The first loaded card that has a prefab and, when asked, the component on
                    // itself or any child, inactive ones included, is taken. A broad fragment may
                    // therefore match an unintended card.
                    if (!card || !card.prefab || (componentName != null && (component == null
                        || !card.prefab.GetComponentInChildren(component, true)))) continue;
                    Cards[key] = card;
                    return card;
                }
            }
            throw new InvalidOperationException("Could not find an interactable spawn card matching " + assetFragment + ".");
        }

        internal static GameObject Interactable(string fragment, string componentName)
        {
            // Only a failed card search falls through to the prefab scan. componentName must not
            // be null here, because GetType needs it.
            try { return Card(fragment, componentName).prefab; }
            catch (InvalidOperationException) { }
            Type component = typeof(Run).Assembly.GetType(componentName);
            if (component == null) throw new InvalidOperationException("Controller unavailable: " + componentName);
            foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locator
                     in Addressables.ResourceLocators)
            {
                foreach (object rawKey in locator.Keys)
                {
                    string address = rawKey as string;
                    if (address == null || !address.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                    string file = address.Substring(address.LastIndexOf('/') + 1);
                    // The fragment may appear anywhere in the prefab file name. A match is
                    // returned only when the prefab carries the component.
                    if (file.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    GameObject prefab = Addressables.LoadAssetAsync<GameObject>(rawKey).WaitForCompletion();
                    if (prefab && prefab.GetComponentInChildren(component, true)) return prefab;
                }
            }
            throw new InvalidOperationException("Could not find interactable " + fragment + ".");
        }

        internal static GameObject Prefab(string basename)
        {
            GameObject cached; if (Prefabs.TryGetValue(basename, out cached) && cached) return cached;
            // Requires the exact file name after a slash, case-insensitively, unlike the fragment
            // matching above.
            string suffix = "/" + basename + ".prefab";
            foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locator in Addressables.ResourceLocators)
                foreach (object rawKey in locator.Keys)
                {
                    string address = rawKey as string;
                    if (address == null || !address.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                    GameObject prefab = Addressables.LoadAssetAsync<GameObject>(rawKey).WaitForCompletion();
                    // Assets that fail to load are skipped, and the scan goes on to later keys.
                    if (prefab) { Prefabs[basename] = prefab; return prefab; }
                }
            throw new InvalidOperationException("Could not find " + basename + ".prefab in the address catalogue.");
        }
    }
}
