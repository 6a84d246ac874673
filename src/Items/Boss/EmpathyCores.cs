/*
 * Configures the per-ally damage bonus for the item that recruits two Solus Probes. It leaves the
 * probe behaviour to BossItemSupport.Cores and supplies a full description plus a short fallback
 * text.
 */
using HarmonyLib;
using RoR2;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class EmpathyCores {
 internal static Tweaks.Items.Uncommon.UncommonConfig c;
 internal static void Init(){
  c=BossItemSupport.Config("Empathy Cores","RoboBallBuddy",false);
  c.Pair("Damage Per Ally (%)",100,100,"Bonus damage per allied team member. Vanilla: 100% per item stack.");
  BossItemSupport.Cores();
  c.Text(()=>"Recruit two <style=cIsUtility>Solus Probes</style> that gain "+c.V("Damage Per Ally (%)","%","cIsDamage")+" damage per ally on your team.",()=>"Recruit two Solus Probes that grow stronger with allies.");
 }
}}
