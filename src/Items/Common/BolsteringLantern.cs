/*
 * Retunes Bolstering Lantern's attack speed per nearby body, its detection radius, its body cap
 * and its refresh rate. Init binds the entries and, only if the section is enabled at startup,
 * installs three patches: a transpiler on CharacterBody.RecalculateStats, a postfix on
 * AttackSpeedPerNearbyCollider.UpdateValues and a prefix on TryUpdateCharactersInRange. The
 * transpiler routes native constants through Base, Extra and Duplicate, while the collider hooks
 * overwrite its size, cap and sync interval. Every hook re-checks settings.Active and keeps native
 * values when it is off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Config;
using UnityEngine;

namespace Tweaks.Items.Common
{
    internal static class BolsteringLantern
    {
        private static VanillaCommonConfig settings;
        private static ConfigEntry<float> attack, extra, radius, refresh;
        private static ConfigEntry<int> cap, capStack;

        internal static void Init()
        {
            settings = new VanillaCommonConfig("Bolstering Lantern", true);
            attack = settings.Number("Attack Speed Per Nearby Body (%)", 10f, "Total attack-speed bonus per nearby body at one item stack. Intended vanilla: 10%; the native duplicate contribution is removed.", 0f, 100000f);
            extra = settings.Number("Attack Speed Per Stack (%)", 5f, "Additional attack speed per nearby body per extra item stack. Vanilla: 3.5%.", 0f, 100000f);
            radius = settings.Number("Radius", 20f, "Detection radius in metres. Vanilla: 20.", 0f, 100000f);
            refresh = settings.Number("Refresh Interval", 3f, "Periodic nearby-body refresh interval in seconds. Vanilla: 3.", 0.02f, 100000f);
            cap = settings.Integer("Maximum Nearby Bodies", 3, "Maximum nearby bodies counted at one stack. Vanilla: 3.", 0, 10000);
            capStack = settings.Integer("Maximum Nearby Bodies Per Stack", 1, "Additional counted bodies per extra stack. Vanilla: 1.", 0, 10000);
            if (!settings.Enabled.Value) return;
            Harmony h = CommonItemSupport.Harmony("BolsteringLantern");
            CommonItemSupport.Patch(h, typeof(CharacterBody), "RecalculateStats", typeof(BolsteringLantern), null, null, "StatsIL");
            CommonItemSupport.Patch(h, typeof(AttackSpeedPerNearbyCollider), "UpdateValues", typeof(BolsteringLantern), null, "Values");
            CommonItemSupport.Patch(h, typeof(AttackSpeedPerNearbyCollider), "TryUpdateCharactersInRange", typeof(BolsteringLantern), "Radius");
            settings.Describe("ITEM_ATTACKSPEEDPERNEARBYALLYORENEMY_DESC", () => "Gain <style=cIsDamage>" + ConfigManager.Get(attack) + "%</style> <style=cStack>(+" + ConfigManager.Get(extra) + "% per stack)</style> <style=cIsDamage>attack speed</style> for each enemy or ally within <style=cIsUtility>" + ConfigManager.Get(radius) + "m</style>, up to <style=cIsUtility>" + ConfigManager.Get(cap) + "</style> <style=cStack>(+" + ConfigManager.Get(capStack) + " per stack)</style> nearby bodies.");
        }

        private static float Extra(float native) => settings.Active ? ConfigManager.Get(extra) / 100f : native;
        /// <summary>
        /// Base plus Extra equals the configured one-stack bonus: with 10% and 5%, each returns
        /// 0.05, summing to 0.10. The native constant passed in is used only while inactive.
        /// </summary>
        private static float Base(float native) => settings.Active ? (ConfigManager.Get(attack) - ConfigManager.Get(extra)) / 100f : native;
        /// <summary>
        /// While active, replaces with zero the native 0.1 constant found after the third buff
        /// reference.
        /// </summary>
        private static float Duplicate(float native) => settings.Active ? 0f : native;

        private static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> input)
        {
            var code = new List<CodeInstruction>(input);
            int anchor = code.FindIndex(i => i.operand is FieldInfo f && f.Name == "AttackSpeedPerNearbyAllyOrEnemyBuff");
            if (anchor < 0) throw new InvalidOperationException("Bolstering Lantern buff anchor missing.");
            // Extra replaces 0.035 and Base replaces 0.065. Each call is inserted after the
            // constant load, so it consumes the constant and leaves its own value on the stack.
            // Both searches start at the first buff reference and look at most 40 instructions
            // ahead, and a missing constant throws.
            foreach (var pair in new[] { (0.035f, nameof(Extra)), (0.065f, nameof(Base)) })
            {
                int found = code.FindIndex(anchor, Math.Min(40, code.Count - anchor), i => i.LoadsConstant(pair.Item1));
                if (found < 0) throw new InvalidOperationException("Bolstering Lantern stacking coefficient missing: " + pair.Item1);
                code.Insert(found + 1, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BolsteringLantern), pair.Item2)));
            }

            int seen = 0, dup = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (!(code[i].operand is FieldInfo f) || f.Name != "AttackSpeedPerNearbyAllyOrEnemyBuff") continue;
                // The 0.1 constant is looked for only within ten instructions of the third
                // reference to the buff field; the earlier references are skipped.
                if (++seen == 3)
                {
                    dup = code.FindIndex(i, Math.Min(10, code.Count - i), instruction => instruction.LoadsConstant(0.1f));
                    break;
                }
            }
            if (dup < 0) throw new InvalidOperationException("Bolstering Lantern duplicate attack-speed contribution missing.");
            code.Insert(dup + 1, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BolsteringLantern), nameof(Duplicate))));
            return code;
        }

        private static void Values(AttackSpeedPerNearbyCollider __instance, int itemCount, ref float diameter)
        {
            if (!settings.Active) return;
            // The collider takes a diameter, so the configured radius is doubled: 20 m gives 40.
            diameter = 2f * ConfigManager.Get(radius);
            // maxCharacterCount and syncInterval are written through reflection, and the cap comes
            // from Linear over the item count with the cap and per-stack entries.
            ReflectionTools.Field(typeof(AttackSpeedPerNearbyCollider), "maxCharacterCount").SetValue(__instance, (int)CommonItemSupport.Linear(itemCount, ConfigManager.Get(cap), ConfigManager.Get(capStack)));
            ReflectionTools.Field(typeof(AttackSpeedPerNearbyCollider), "syncInterval").SetValue(__instance, ConfigManager.Get(refresh));
        }

        /// <summary>
        /// Prefix that overwrites the radius argument before the range check runs; the static field
        /// of the same name is qualified with the class name because the parameter hides it.
        /// </summary>
        private static void Radius(ref float radius) { if (settings.Active) radius = ConfigManager.Get(BolsteringLantern.radius); }
    }
}
