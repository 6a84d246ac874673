// Stand-in for the game's RoR2.ContentManagement.NamedAssetCollection<TAsset>: a plain list of assets (needed by ContentPack; not named in src).
using System.Collections;
using System.Collections.Generic;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        private readonly List<TAsset> assets = new List<TAsset>();

        public int Length => assets.Count;

        public TAsset this[int i] => assets[i];

        public void Add(params TAsset[] newAssets)
        {
            assets.AddRange(newAssets);
        }

        public void CopyFrom(NamedAssetCollection<TAsset> other)
        {
            assets.Clear();
            assets.AddRange(other.assets);
        }

        public IEnumerator<TAsset> GetEnumerator()
        {
            return assets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
