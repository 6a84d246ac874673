// Stand-in for the game's RoR2.ContentManagement.ContentManager: collects the content pack providers.
using System;
using System.Collections.Generic;

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        public static List<IContentPackProvider> CollectContentPackProviders()
        {
            List<IContentPackProvider> providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            return providers;
        }
    }
}
