/*
 * Retunes Bustling Fungus's healing ward and the standing-still delay before it activates. When
 * the section is enabled at startup, a transpiler and a postfix are both installed on
 * MushroomBodyBehavior.FixedUpdate. The transpiler swaps the body's not-moving check for Still,
 * and the postfix rewrites the ward's interval, heal fraction, flat healing and radius from the
 * current stack on each update. Both keep native behaviour while the section is inactive.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using Config;
using UnityEngine;

namespace Tweaks.Items.Common
{
    internal static class BustlingFungus
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> heal, extra, radius, radiusStack, interval, delay, flat, flatStack;

        internal static void Init()
        {
            string s = CommonItemSupport.Section("Bustling Fungus");
            enabled = CommonItemSupport.Enable(s);
            heal = CommonItemSupport.Num(s, "Base Heal (%)", 5f, "Maximum-health healing per second. Vanilla: 4.5%.", 0, 100000);
            extra = CommonItemSupport.Num(s, "Heal Per Stack (%)", 2.5f, "Additional maximum-health healing per second per extra stack. Vanilla: 2.25%.", 0, 100000);
            radius = CommonItemSupport.Num(s, "Base Radius", 5, "Healing radius in metres, measured from the centre.", 0, 100000);
            radiusStack = CommonItemSupport.Num(s, "Radius Per Stack", 2.5f, "Extra metres per additional stack. Vanilla: 1.5.", 0, 100000);
            interval = CommonItemSupport.Num(s, "Healing Interval", .25f, "Seconds between healing ticks. Healing per tick scales with this interval. Vanilla: 0.25.", .02f, 100000);
            delay = CommonItemSupport.Num(s, "Stationary Delay", 1, "Seconds stationary before activating. Vanilla: 1.", 0, 100000);
            flat = CommonItemSupport.Num(s, "Flat Healing Per Second", 0f, "Flat healing per second, in addition to percentage healing.", 0, 100000);
            flatStack = CommonItemSupport.Num(s, "Flat Healing Per Second Per Stack", 0, "Extra flat healing per additional stack.", 0, 100000);
            if (!enabled.Value) return;
            Harmony h = CommonItemSupport.Harmony("Fungus");
            CommonItemSupport.Patch(h, typeof(MushroomBodyBehavior), "FixedUpdate", typeof(BustlingFungus), null, "After", "IL");
            CommonItemSupport.Text("ITEM_MUSHROOM_DESC", () => "After standing still for <style=cIsUtility>" + ConfigManager.Get(delay) + " seconds</style>, <style=cIsHealing>heal</style> nearby allies for <style=cIsHealing>" + ConfigManager.Get(heal) + "%</style> <style=cStack>(+" + ConfigManager.Get(extra) + "% per stack)</style> maximum health per second within <style=cIsUtility>" + ConfigManager.Get(radius) + "m</style> <style=cStack>(+" + ConfigManager.Get(radiusStack) + "m per stack)</style>.");
        }

        /// <summary>
        /// Compares the private notMovingStopwatch with the configured delay instead of calling the
        /// native check, which is used only while inactive.
        /// </summary>
        private static bool Still(CharacterBody b) => CommonItemSupport.Active(enabled) ? (float)RaldaLio.ReflectionTools.Field(typeof(CharacterBody), "notMovingStopwatch").GetValue(b) >= ConfigManager.Get(delay) : b.GetNotMoving();

        private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> code)
        {
            foreach (var i in code)
            {
                // The body the instance method was called on is already on the stack and becomes
                // Still's only argument; the opcode is set to call because Still is static.
                if (i.Calls(RaldaLio.ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.GetNotMoving))))
                {
                    i.opcode = OpCodes.Call;
                    i.operand = RaldaLio.ReflectionTools.Method(typeof(BustlingFungus), nameof(Still));
                }
                yield return i;
            }
        }

        private static void After(MushroomBodyBehavior __instance)
        {
            if (!CommonItemSupport.Active(enabled)) return;
            var ward = RaldaLio.ReflectionTools.Field(typeof(MushroomBodyBehavior), "mushroomHealingWard").GetValue(__instance) as HealingWard;
            // The postfix does nothing while the ward field holds no ward.
            if (!ward) return;
            int stack = __instance.stack;
            ward.interval = ConfigManager.Get(interval);
            // Entries are per second, so they are scaled by the tick interval: a total of 5% at
            // 0.25 s gives a heal fraction of 0.0125 per tick, and four ticks a second make 5%.
            ward.healFraction = CommonItemSupport.Total(heal, extra, stack) / 100f * ward.interval;
            ward.healPoints = CommonItemSupport.Total(flat, flatStack, stack) * ward.interval;
            // The radius is written through the networked property rather than the plain field.
            ward.Networkradius = CommonItemSupport.Total(radius, radiusStack, stack);
        }
    }
}
