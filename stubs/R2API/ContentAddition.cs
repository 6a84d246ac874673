// Stand-in for R2API's ContentAddition: adds a def to what the game's catalog hands out.
using System.Linq;
using RoR2;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddArtifactDef(ArtifactDef artifactDef)
        {
            // This stub rewrites the catalog at once; R2API adds the def to a content pack that is
            // loaded later.
            var defs = Enumerable.Range(0, ArtifactCatalog.artifactCount).Select(i => ArtifactCatalog.GetArtifactDef((ArtifactIndex)i)).ToArray();
            if (defs.Contains(artifactDef)) return false;
            ArtifactCatalog.SetArtifactDefs(defs.Append(artifactDef).ToArray());
            return true;
        }

        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (BuffCatalog.buffDefs.Contains(buffDef)) return false;
            BuffCatalog.SetBuffDefs(BuffCatalog.buffDefs.Append(buffDef).ToArray());
            return true;
        }

        public static bool AddItemDef(ItemDef itemDef)
        {
            if (ItemCatalog.allItemDefs.Contains(itemDef)) return false;
            ItemCatalog.SetItemDefs(ItemCatalog.allItemDefs.Append(itemDef).ToArray());
            return true;
        }
    }
}
