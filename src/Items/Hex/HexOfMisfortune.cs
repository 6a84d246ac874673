/*
 * Exposes the Hex of Misfortune roll chance, its damage-over-time multiplier, and the duration and
 * stacks of every entry in the native static debuff pool. Pool entries are rewritten in place from
 * their captured originals whenever effective settings change.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using UnityEngine;

namespace Tweaks.Items.Hex;

internal static class HexOfMisfortune
{
    internal static void Init() => HexConfigSupport.Register("RandomDebuffOnInteract", Configure);

    private static void Configure(HexConfig c)
    {
        c.Number("Debuff Chance Per Stack (%)", 50f, "Chance per stack to apply the debuff set on interacting. Failed chance shrines always trigger it.");
        // Replaces the native literal 50 in RollChanceForDebuff with 100 minus the setting, so the
        // default 50 leaves the native value unchanged.
        c.Values.Literal("RoR2.Items.RandomDebuffOnInteractBehaviour", "RollChanceForDebuff", 50f,
            () => 100f - c.Values.F("Debuff Chance Per Stack (%)"));
        c.Literal("RoR2.Items.RandomDebuffOnInteractBehaviour", "ApplyDebuff", .5f, "Damage Over Time Multiplier");

        // The native debuff pool is authored as mutable static BuffConfig structs. Expose each
        // buff's duration and stacks without replacing its other fields.
        List<RandomDebuffOnInteractBehaviour.BuffConfig> pool = (List<RandomDebuffOnInteractBehaviour.BuffConfig>)AccessTools
            .Field(typeof(RandomDebuffOnInteractBehaviour), "_debuffPool").GetValue(null);
        for (int i = 0; i < pool.Count; i++)
        {
            // Copied per iteration so each ApplyNow closure writes to its own slot.
            int index = i;
            RandomDebuffOnInteractBehaviour.BuffConfig original = pool[i];
            BuffDef buff = BuffCatalog.GetBuffDef(original.buffIndex);
            string label = HexConfig.Words(buff.name), duration = label + " Duration", stacks = label + " Stacks";
            c.Number(duration, original.duration, "Debuff duration in seconds.");
            c.Number(stacks, original.stacks, "Number of debuff stacks applied.");
            // Settings are still registered when the item is disabled, but the pool is never
            // touched.
            if (!c.Values.Enabled.Value) continue;
            ApplyNow();
            // ApplyNow rebuilds from original every time, so turning the item inactive writes back
            // the native struct.
            Config.ConfigManager.EffectiveSettingsChanged += ApplyNow;

            void ApplyNow()
            {
                RandomDebuffOnInteractBehaviour.BuffConfig value = original;
                if (c.Values.Active)
                {
                    value.duration = c.Values.F(duration);
                    // Stacks are stored as an int, so fractional settings round to the nearest
                    // whole stack.
                    value.stacks = Mathf.RoundToInt(c.Values.F(stacks));
                }

                pool[index] = value;
            }
        }
    }
}
