/*
 * Answers spawn and content checks against the current run: expansion state, asset addresses,
 * items, scenes and item-printer tiers. Each check returns false when no run exists.
 */
using RoR2;

namespace Tweaks {
    internal static class SpawnRequirements {
        internal static bool CommandActive => RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Command);

        /// <summary>
        /// Looks for type "RoR2.&lt;name&gt;Content" and its static field &lt;name&gt;, so "DLC1"
        /// reads RoR2.DLC1Content.DLC1. If that ExpansionDef is not found, it asks
        /// StageFeatureSpawnHelper about the asset path "RoR2/DLC1/Common/DLC1.asset".
        /// </summary>
        internal static bool ExpansionEnabled(string expansionName) {
            if (!Run.instance) return false;
            var content = typeof(Run).Assembly.GetType("RoR2." + expansionName + "Content");
            var definition = content == null ? null : RaldaLio.ReflectionTools.Field(content, expansionName)?.GetValue(null) as RoR2.ExpansionManagement.ExpansionDef;
            return definition ? Run.instance.IsExpansionEnabled(definition) : Tweaks.Stages.StageFeatureSpawnHelper.ExpansionEnabled("RoR2/" + expansionName + "/Common/" + expansionName + ".asset");
        }

        internal static bool AddressAllowed(string address) {
            if (!Run.instance || string.IsNullOrEmpty(address)) return false;
            var parts = address.Split('/');
            // Only addresses of the form "RoR2/DLC…/…" need an expansion check. "RoR2/dlc2/x"
            // checks "DLC2", while "RoR2/Base/x" or a single-segment address passes.
            return parts.Length < 2 || !parts[0].Equals("RoR2", System.StringComparison.OrdinalIgnoreCase) || !parts[1].StartsWith("DLC", System.StringComparison.OrdinalIgnoreCase) || ExpansionEnabled(parts[1].ToUpperInvariant());
        }

        internal static bool ItemAllowed(ItemDef item)
            => Run.instance && item && (!item.requiredExpansion || Run.instance.IsExpansionEnabled(item.requiredExpansion));

        internal static bool SceneAllowed(SceneDef scene)
            => Run.instance && scene && (!scene.requiredExpansion || Run.instance.IsExpansionEnabled(scene.requiredExpansion));

        internal static bool PrinterTierAvailable(RoR2.ItemTier tier) {
            var run = RoR2.Run.instance; if (!run) return false;
            switch (tier) {
                case ItemTier.Tier1: return run.availableTier1DropList.Count > 0;
                case ItemTier.Tier2: return run.availableTier2DropList.Count > 0;
                case ItemTier.Tier3: return run.availableTier3DropList.Count > 0;
                case ItemTier.Boss: return run.availableBossDropList.Count > 0;
                case ItemTier.Lunar: return run.availableLunarItemDropList.Count > 0;
                // Void tiers also require DLC1, even when their drop lists are not empty.
                case ItemTier.VoidTier1: return ExpansionEnabled("DLC1") && run.availableVoidTier1DropList.Count > 0;
                case ItemTier.VoidTier2: return ExpansionEnabled("DLC1") && run.availableVoidTier2DropList.Count > 0;
                case ItemTier.VoidTier3: return ExpansionEnabled("DLC1") && run.availableVoidTier3DropList.Count > 0;
                case ItemTier.VoidBoss: return ExpansionEnabled("DLC1") && run.availableVoidBossDropList.Count > 0;
            }
            // Any other tier, for example one with no drop list here, counts as unavailable.
            return false;
        }
    }
}
