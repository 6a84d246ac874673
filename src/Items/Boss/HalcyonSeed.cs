/*
 * Configures Aurelionite's damage and health bonuses for extra Halcyon Seeds and leaves the summon
 * to BossItemSupport.Titan. The defaults give no bonus at one seed and 100% per additional seed.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class HalcyonSeed {
 internal static Tweaks.Items.Uncommon.UncommonConfig c;
 internal static void Init(){
  c=BossItemSupport.Config("Halcyon Seed","TitanGoldDuringTP",true);
  c.Pair("Damage Bonus (%)",0,100,"Bonus Aurelionite damage relative to one seed. Vanilla: square-root scaling with total seeds.");
  c.Pair("Health Bonus (%)",0,100,"Bonus Aurelionite health relative to one seed. Vanilla: 100% per extra seed.");
  BossItemSupport.Titan();
  // Reads the keys with " Per Stack" appended, so the text shows only the per-extra-seed amounts.
  c.Text(()=>"Summon <style=cIsUtility>Aurelionite</style> during the teleporter event. Additional seeds grant <style=cIsDamage>"+c.F("Damage Bonus (%) Per Stack").ToString("0.##")+"%</style> damage and <style=cIsHealing>"+c.F("Health Bonus (%) Per Stack").ToString("0.##")+"%</style> health each.",()=>"Summon Aurelionite during teleporter events.");
 }
}}
