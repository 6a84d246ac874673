using BepInEx.Configuration;
using Config;
using HarmonyLib;
using RoR2;
using System;
using System.Reflection;
using System.Reflection.Emit;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Common
{
  /// <summary>Warped Echo timing, recharge, hit count, retention, and description hooks.</summary>
  internal static class WarpedEcho
  {
    static VanillaCommonConfig settings;
    static ConfigEntry<float> retained;
    static ConfigEntry<float> interval;
    static ConfigEntry<float> cooldown;
    static ConfigEntry<float> initial;
    static ConfigEntry<int> hits;
    static ConfigEntry<int> extra;

    internal static void Init()
    {
      settings = new VanillaCommonConfig("Warped Echo", false);
      retained = settings.Number("Damage Retained (%)", 90, $"Damage retained after splitting; 90 means 10% damage reduction. Native default: 90%.", 0, 100);
      interval = settings.Number("Hit Interval", .75f, "Seconds between delayed hits. Native default: 0.75.", 0, 100000);
      cooldown = settings.Number("Recharge Time", 10, "Seconds to recharge after consumption. Native default: 10.", .02f, 100000);
      initial = settings.Number("Initial Recharge Delay", 15, "Initial body recharge timer. Native default: 15.", 0, 100000);
      hits = settings.Integer("Delayed Hits", 3, "Delayed hits from one stack. Native default: 3.", 1, 10000);
      extra = settings.Integer("Delayed Hits Per Stack", 1, "Additional delayed hits per stack. Native default: 1.", 0, 10000);
      // The percentage is converted to a fraction, so 90 replaces the 0.9 literal.
      settings.Literal("RoR2.HealthComponent", "TakeDamageProcess", .9f, () => ConfigManager.Get(retained) / 100, "DelayedDamageBuff", 0, 100);
      settings.Literal("RoR2.HealthComponent", "TakeDamageProcess", .75f, () => ConfigManager.Get(interval), "DelayedDamageBuff", 0, 300);
      // Settings and literals are registered before this check, so they exist even when disabled.
      if (!settings.Enabled.Value) return;
      var harmony = CommonItemSupport.Harmony("WarpedEcho");
      CommonItemSupport.Patch(harmony, typeof(HealthComponent), nameof(HealthComponent.TakeDamageProcess), typeof(WarpedEcho), null, null, nameof(IL), null);
      CommonItemSupport.Patch(harmony, typeof(CharacterBody), nameof(CharacterBody.UpdateDelayedDamage), typeof(WarpedEcho), nameof(Update));
      CharacterBody.onBodyStartGlobal += b =>
      {
        // Active is read on each body start, not at patch time.
        if (settings.Active) Field(typeof(CharacterBody), "delayedDamageRefreshTimer").SetValue(b, ConfigManager.Get(initial));
      };
      settings.Describe("ITEM_DELAYEDDAMAGE_DESC", () => $"Every <style=cIsUtility>{ConfigManager.Get(cooldown)} seconds</style>, split an incoming hit into <style=cIsUtility>{ConfigManager.Get(hits)}</style> <style=cStack>(+{ConfigManager.Get(extra)} per stack)</style> delayed hits spaced <style=cIsUtility>{ConfigManager.Get(interval)} seconds</style> apart, retaining <style=cIsHealth>{ConfigManager.Get(retained)}%</style> of its damage.");
    }

    static void Update(CharacterBody __instance) { if (settings.Active) Field(typeof(CharacterBody), "delayedDamageRefreshTime").SetValue(__instance, ConfigManager.Get(cooldown)); }
    /// <summary>
    /// The result is reduced by 2 before it replaces the item count, so a Linear result of 3 is
    /// passed on as 1. When inactive, the count passes through unchanged.
    /// </summary>
    static int Count(int n) => settings.Active ? (int)CommonItemSupport.Linear(n, ConfigManager.Get(hits), ConfigManager.Get(extra)) - 2 : n;
    static System.Collections.Generic.IEnumerable<CodeInstruction> IL(System.Collections.Generic.IEnumerable<CodeInstruction> source)
    {
      bool pending = false, patched = false;
      foreach (var i in source)
      {
        yield return i;
        // Only the first GetItemCountEffective call after a DelayedDamage field reference is
        // rewritten; pending resets afterwards.
        if (i.operand is FieldInfo f && f.Name == "DelayedDamage") pending = true;
        else if (pending && i.operand is MethodInfo m && m.Name == nameof(Inventory.GetItemCountEffective))
        {
          // Inserted after the count call, so Count consumes its returned value and leaves the
          // replacement on the stack.
          yield return new CodeInstruction(OpCodes.Call, Method(typeof(WarpedEcho), nameof(Count)));
          pending = false;
          patched = true;
        }
      }
      // Failing here stops the patch from leaving the original hit count in place unnoticed.
      if (!patched) throw new InvalidOperationException("Warped Echo hit count missing");
    }
  }
}
