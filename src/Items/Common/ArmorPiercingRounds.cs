/*
 * Makes the boss damage bonus configurable. Two percent settings feed a per-stack count on damage
 * processing, and the item description is rebuilt from their current values.
 */
using System;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using static Config.ConfigManager;
namespace Tweaks.Items.Common {
internal static class ArmorPiercingRounds{private static VanillaCommonConfig settings;private static BepInEx.Configuration.ConfigEntry<float> v0,v1;
internal static void Init(){settings=new VanillaCommonConfig("Armor-Piercing Rounds",false);
v0=settings.Number("Damage Bonus (%)",20,"First-stack damage bonus against bosses. Vanilla: 20%.");
v1=settings.Number("Damage Bonus Per Stack (%)",20,"Additional boss damage per stack. Vanilla: 20%.");
// The native per-stack value is 0.2; with the scale of 100, the default entries of 20 correspond
// to it.
settings.Count("RoR2.HealthComponent","TakeDamageProcess","BossDamageBonus",.2f,v0,v1,100);
settings.Describe("ITEM_BOSSDAMAGEBONUS_DESC",()=>"Deal <style=cIsDamage>"+Get<float>(v0)+"%</style> <style=cStack>(+"+Get<float>(v1)+"% per stack)</style> additional <style=cIsDamage>damage</style> to bosses.");}}
}
