/*
 * Replaces the ammo pack's trigger handling so that touching it restores a configured percentage
 * of each skill's recharge interval. At 100 %, or while the config is inactive, the game's own
 * handler runs unchanged.
 */
using HarmonyLib;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Uncommon;

internal static class AmmoPackSupport
{
    static UncommonConfig c;
    internal static void Register(UncommonConfig config) { c = config; if (c.Enabled.Value) UncommonItemSupport.Patch(typeof(AmmoPickup), "OnTriggerStay", typeof(AmmoPackSupport), nameof(Pickup)); }
    static bool Pickup(AmmoPickup __instance, Collider other)
    {
        // Returning true lets the game's OnTriggerStay run. Every later path returns false, so the
        // game's handler is skipped.
        if (!c.Active || c.F("Cooldown Restored (%)") == 100) return true;
        if (!NetworkServer.active || !(bool)Field(typeof(AmmoPickup), "alive").GetValue(__instance) || !other || TeamComponent.GetObjectTeam(other.gameObject) != __instance.teamFilter.teamIndex) return false;
        CharacterBody body = other.GetComponent<CharacterBody>();
        if (!body || !body.skillLocator) return false;
        // Clearing alive before any effect keeps the pack from granting again on another trigger
        // before Destroy takes effect.
        Field(typeof(AmmoPickup), "alive").SetValue(__instance, false);
        // At 50 %, a 10 s interval yields RunRecharge(5).
        foreach (GenericSkill skill in body.skillLocator.allSkills) if (skill) skill.RunRecharge(skill.finalRechargeInterval * c.F("Cooldown Restored (%)") / 100);
        body.OnPickup(CharacterBody.PickupClass.Minor);
        EffectManager.SimpleEffect(__instance.pickupEffect, __instance.transform.position, Quaternion.identity, true);
        UnityEngine.Object.Destroy(__instance.baseObject);
        return false;
    }
}
