/*
 * Exposes the healing-nova skull's numbers: stack scaling and constants in
 * HealthComponent.ServerFixedUpdate, DevilOrb and two orb effect prefabs, plus a proc coefficient
 * that a patch on DevilOrb.Begin writes onto skull orbs. skulls is set before the patch is
 * registered, so the patch always finds it.
 */
using System.Linq;
using UnityEngine.Networking;
using R2API;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Legendary
{
    internal static class NkuhanasOpinion
    {
        private const string Body = "RoR2.CharacterBody";
        private const string Health = "RoR2.HealthComponent";
        private const string Events = "RoR2.GlobalEventManager";
        private static LegendaryConfig skulls;

        internal static void Init() => LegendaryConfigSupport.Register("NovaOnHeal", Configure);

        private static void Configure(LegendaryConfig c)
        {
            UncommonConfig v = c.Values;
            skulls = c;
            c.Number("Proc Coefficient", .2f, "Proc coefficient of a skull.", 1);
            if (v.Enabled.Value) UncommonItemSupport.Patch(typeof(RoR2.Orbs.DevilOrb), "Begin",
                typeof(NkuhanasOpinion), nameof(Skull));
            c.Count(Health, "ServerFixedUpdate", "novaOnHeal", 2.5f,
                "Base Skull Damage (%)", 100);
            // The same native 2.5 appears twice after the novaOnHeal anchor; occurrence 1 and the
            // window select a different copy than the one Count works on.
            c.Literal(Health, "ServerFixedUpdate", 2.5f,
                "Stored Healing Damage (%)", 100, 1, "novaOnHeal", 150);
            c.Literal(Health, "ServerFixedUpdate", 10f,
                "Health Per Skull Divisor", 1, 0, "novaOnHeal", 150);
            c.Literal(Health, "ServerFixedUpdate", 40f, "Skull Range", 1, 0, "novaOnHeal", 180);
            c.Assets("RoR2.Orbs.DevilOrb", "RoR2.Orbs.DevilOrb+EffectType");
            c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OrbEffects/DevilOrbEffect"));
            c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OrbEffects/WispOrbEffect"));
        }

        /// <summary>
        /// Changes only skull orbs started through the HealNova proc chain, and only when the
        /// attacker's item count is above zero.
        /// </summary>
        private static void Skull(RoR2.Orbs.DevilOrb __instance)
        {
            if (__instance.effectType != RoR2.Orbs.DevilOrb.EffectType.Skull ||
                !__instance.procChainMask.HasProc(RoR2.ProcType.HealNova)) return;
            CharacterBody attacker = __instance.attacker ? __instance.attacker
                .GetComponent<CharacterBody>() : null;
            if (skulls.Values.Count(attacker) > 0)
                __instance.procCoefficient = skulls.Values.F("Proc Coefficient");
        }
    }
}
