/*
 * Declares the settings for the elite-kill construct summon item: damage and health bonuses,
 * construct cap, mechanical flag, replace-oldest behaviour and summon chance. It then calls
 * BossItemSupport.Summons and registers description text built from the configured values.
 */
using HarmonyLib;
using RoR2;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class DefenseNucleus {
 internal static Tweaks.Items.Uncommon.UncommonConfig c;
 internal static void Init(){
  c=BossItemSupport.Config("Defense Nucleus","MinorConstructOnKill",true);
  c.Pair("Damage Bonus (%)",100,150,"Construct bonus damage. Vanilla: 100% +100% per stack.");
  c.Pair("Health Bonus (%)",100,150,"Construct bonus health. Vanilla: 100% +100% per stack.");
  // The quoted vanilla rule is 4 plus 4 per stack, but the defaults here give 4 with no per-stack
  // increase.
  c.Pair("Maximum Constructs",4,0,"Maximum active constructs. Vanilla: 4 +4 per stack.");
  c.B("Mechanical",true,"Constructs count as mechanical allies. Vanilla: false.");c.B("Replace Oldest",true,"Replace the oldest construct when summoning at the limit. Vanilla: false.");
  c.Pair("Summon Chance (%)",100,0,"Chance to summon on an elite kill. Vanilla: 100%.");
  BossItemSupport.Summons();
  c.Text(()=>"Killing an elite summons an <style=cIsUtility>Alpha Construct</style>. Maximum "+c.V("Maximum Constructs","","cIsUtility")+". Constructs gain "+c.V("Damage Bonus (%)","%","cIsDamage")+" damage and "+c.V("Health Bonus (%)","%","cIsHealing")+" health.",()=>"Killing elites summons powerful allied constructs.");
 }
}}
