/*
 * Registers Hardlight Afterburner's config and reshapes its utility bonuses. The constant
 * 0.6666667 inside CharacterBody.RecalculateStats is rebound to 1 − reduction/100, so the default
 * 33.33% reproduces roughly 0.6667. When the config is enabled, a transpiler routes the utility
 * bonus stock value through UtilityStocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Tweaks.Items.Uncommon;
using RaldaLio;
namespace Tweaks.Items.Legendary { internal static class HardlightAfterburner { private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager"; private static LegendaryConfig afterburner; internal static void Init()
=> LegendaryConfigSupport.Register("UtilitySkillMagazine", Configure);
 private static void Configure(LegendaryConfig c)
 { UncommonConfig f = c.Values; c.Number("Utility Cooldown Reduction (%)", 100 / 3F, "Utility cooldown reduction.", 1); f.Literal(Body, "RecalculateStats", 0.6666667F, () => 1 - f.F("Utility Cooldown Reduction (%)") / 100, window: int.MaxValue); c.Pair("Extra Utility Stocks", 2, 2, "Extra utility skill stocks.", 1); afterburner = c;
 if (f.Enabled.Value) UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), transpiler: new HarmonyMethod(typeof(HardlightAfterburner), nameof(AfterburnerIL)));
 }
 private static IEnumerable<CodeInstruction> AfterburnerIL(IEnumerable<CodeInstruction> input)
 { bool utility = false; foreach (CodeInstruction ins in input) { if (ins.operand is FieldInfo f && f.Name == "utilityBonusStockSkill") utility = true;
 // Once the utilityBonusStockSkill field has been seen, the next SetBonusStockFromBody call is
 // preceded by loading `this` and calling UtilityStocks. That call consumes the pending stock
 // count and pushes the adjusted one. The flag then resets, so only that call site is affected.
 if (utility && ins.operand is MethodInfo m && m.Name == "SetBonusStockFromBody") { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(HardlightAfterburner), nameof(UtilityStocks))); utility = false; } yield return ins; } }
 /// <summary>
 /// Removes the stocks assumed as two per stack from the native count and adds the configured
 /// total. With 3 stacks and a total of 8, it returns native + 8 − 6. A body without the item keeps
 /// its native count.
 /// </summary>
 private static int UtilityStocks(int native, CharacterBody b)
 { int n = afterburner.Values.Count(b); return n > 0 ? native + Mathf.RoundToInt(afterburner.Values.Total("Extra Utility Stocks", n)) - 2 * n : native; } } }
