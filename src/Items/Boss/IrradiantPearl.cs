/*
 * Declares the all-stats pearl's percentage increase and three toggles for how armour and
 * regeneration are scaled. The behaviour itself is left to BossItemSupport.Pearl.
 */
using HarmonyLib;
using RoR2;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class IrradiantPearl {
 internal static Tweaks.Items.Uncommon.UncommonConfig c;
 internal static void Init(){
  c=BossItemSupport.Config("Irradiant Pearl","ShinyPearl",true);
  c.Pair("Stat Increase (%)",10,10,"Health, damage, speed, attack speed, critical chance, armour and regeneration increase. Vanilla: 10% per stack except flat regeneration and critical chance.");
  c.B("Multiply Actual Armour",true,"Multiply total armour, including buffs and items. Vanilla: only the early base armour calculation.");
  c.B("Percentage Regeneration",true,"Increase actual regeneration by the configured percentage instead of adding flat regeneration. Vanilla: false.");
  // Defaults to false, so by its own description the multiplier leaves negative regeneration
  // unchanged.
  c.B("Multiply Negative Regeneration",false,"Allow the regeneration multiplier to increase negative regeneration.");
  BossItemSupport.Pearl();
  c.Text(()=>"Increase <style=cIsUtility>all stats</style> by "+c.V("Stat Increase (%)","%","cIsUtility")+".",()=>"Increase all stats.");
 }
}}
