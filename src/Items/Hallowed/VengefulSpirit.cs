/*
 * Makes Vengeful Spirit configurable and adds an optional rework in which the spirit respawns and
 * allied deaths grant Vengeful. Absorbed damage and Vengeful strength are rewritten inside game
 * methods. Harmony patches, installed only when the item was enabled at Init, change what happens
 * on spirit defeat, stretch the spawn interval during each FixedUpdate, raise the deployable limit
 * and listen for character deaths. Reworked is checked on every call, so the rework-specific
 * patches fall back to the game's behaviour when the rework is off. The controller type and its
 * two reflected fields are resolved in Init and shared by the handlers.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Hallowed;

/// <summary>
/// Adds optional respawning-spirit behaviour and configurable limits, duration, Vengeful strength and Vengeful
/// cooldown reduction.
/// </summary>
internal static class VengefulSpirit
{
    private static UncommonConfig c;
    private static System.Reflection.FieldInfo interval, timer;
    private static Type controller;

    internal static void Init()
    {
        UncommonItemSupport.Ensure();
        c = new UncommonConfig("Vengeful Spirit", "VengefulSpirit", true, "Hallowed");
        c.B("Rework", true, "The spirit respawns without consuming the item. Allied deaths grant Vengeful while holding the item, including the spirit's death.");
        c.N("Spirit Respawn Time", 30, "Seconds after a spirit dies before the next spirit can spawn. Only used by the rework. Vanilla: spirit death consumes a stack until the next stage.", .1f);
        c.N("Damage Absorbed (%)", 30, "Incoming damage redirected to living spirits. Vanilla: 50%.", 0, 100);
        c.Pair("Maximum Spirits", 1, 1, "Maximum living spirits. Vanilla: 1 per stack.");
        c.Pair("Vengeful Duration", 15, 15, "Seconds of Vengeful after an allied death. Vanilla consumed item: 15 seconds per stack.", .01f);
        c.Pair("Vengeful Attack Speed (%)", 40, 0, "Attack speed gained while Vengeful. Vanilla: 40%.");
        c.Pair("Vengeful Cooldown Reduction (%)", 20, 0, "Skill cooldown reduction while Vengeful. Vanilla: 20%.");

        controller = typeof(CharacterBody).Assembly.GetType("RoR2.Items.VengefulSpiritAttachmentController");
        interval = ReflectionTools.Field(controller, "spiritSpawnInterval");
        timer = ReflectionTools.Field(controller, "spiritSpawnTimer");
        // Example: 30 absorbed writes a fraction of 0.3.
        c.Field("RoR2.Items.VengefulSpiritAttachmentController", "TryDistributeDamage", "absorbedDamageFraction", () => c.F("Damage Absorbed (%)") / 100);
        // Math.Max(1, …) keeps at least one stack's value when the body holds no item; for
        // example, 40% gives 0.4.
        c.Literal(Body, "RecalculateStats", .4f, () => c.Total("Vengeful Attack Speed (%)", Math.Max(1, c.Count(UncommonNative.Body))) / 100, "VengefulRage", 0, 60);
        // The cooldown multiplier is 1 minus the reduction, floored at 0: 20% gives 0.8 and 150%
        // gives 0.
        c.Literal(Body, "RecalculateStats", .8f, () => Mathf.Max(0, 1 - c.Total("Vengeful Cooldown Reduction (%)", Math.Max(1, c.Count(UncommonNative.Body))) / 100), "VengefulRage", 2);

        if (c.Enabled.Value)
        {
            UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(controller, "OnSpiritDefeatedServer"), prefix: new HarmonyMethod(typeof(VengefulSpirit), nameof(SpiritDied)));
            // The prefix and finalizer bracket FixedUpdate, so the interval swap is undone even
            // when FixedUpdate throws.
            UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(controller, "FixedUpdate"),
                new HarmonyMethod(typeof(VengefulSpirit), nameof(BeforeSpawn)), null, null,
                new HarmonyMethod(typeof(VengefulSpirit), nameof(AfterSpawn)));
            UncommonItemSupport.Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", typeof(VengefulSpirit), null, nameof(Maximum));

            // Subscribing to the static death event found by reflection comes first. Only when
            // that event is absent is a death method patched, trying HandleCharacterDeath before
            // OnCharacterDeath.
            EventInfo death = typeof(GlobalEventManager).GetEvent("onCharacterDeathServer",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (death != null)
                death.AddEventHandler(null, (Action<DamageReport>)AllyDied);
            else
                UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(GlobalEventManager), "HandleCharacterDeath") ??
                                                      ReflectionTools.Method(typeof(GlobalEventManager), "OnCharacterDeath"),
                    postfix: new HarmonyMethod(typeof(VengefulSpirit), nameof(AfterDeath)));
        }

        c.Text(() => "Gain " + c.V("Maximum Spirits", "", "cIsUtility") + " <style=cIsUtility>spirit allies</style> that absorb <style=cIsHealing>" + c.F("Damage Absorbed (%)").ToString("0.##") + "%</style> of incoming damage." +
               (c.B("Rework") ? " Spirits respawn after <style=cIsUtility>" + c.F("Spirit Respawn Time").ToString("0.##") +
                 " seconds</style>. Whenever an ally dies, gain <style=cIsDamage>Vengeful</style> for " + c.V("Vengeful Duration", " seconds", "cIsUtility") +
                 ", increasing attack speed by " + c.V("Vengeful Attack Speed (%)", "%", "cIsDamage") + " and reducing skill cooldowns by " +
                 c.V("Vengeful Cooldown Reduction (%)", "%", "cIsUtility") + "." : " When the spirit dies, this item transforms, granting <style=cIsDamage>Vengeful</style> when allies die until the next stage."),
            () => c.B("Rework") ? "Gain a spirit that absorbs damage and respawns. Allied deaths make you Vengeful." : "Gain a spirit that absorbs damage. Its death awakens Vengeful.");
    }

    private const string Body = "RoR2.CharacterBody";

    private static bool Reworked => c.Active && c.B("Rework");

    private static bool SpiritDied(object __instance, DamageReport damageReport)
    {
        // Returning true runs the game's handler unchanged when the rework is off.
        if (!Reworked)
            return true;
        // Under the rework the game's handler never runs. A missing damage info, or a death
        // inflicted by this controller's own object, also leaves the respawn timer untouched.
        if (damageReport?.damageInfo == null || damageReport.damageInfo.inflictor == ((Component)__instance).gameObject)
            return false;
        // Otherwise the next spirit waits the configured respawn time, for example 30 seconds.
        timer.SetValue(__instance, c.F("Spirit Respawn Time"));
        return false;
    }

    private static void BeforeSpawn(object __instance, out float? __state)
    {
        __state = null;
        if (!Reworked)
            return;
        // The native interval is saved to state and replaced only for this FixedUpdate call.
        __state = (float)interval.GetValue(__instance);
        interval.SetValue(__instance, c.F("Spirit Respawn Time"));
    }

    private static Exception AfterSpawn(object __instance, float? __state, Exception __exception)
    {
        // Having no state means the rework was off and nothing was swapped.
        if (__state.HasValue)
            interval.SetValue(__instance, __state.Value);
        return __exception;
    }
    private static void Maximum(CharacterMaster __instance, DeployableSlot slot, ref int __result)
    {
        // Compares the slot's enum name; other slots, and masters without an inventory, keep the
        // game's limit.
        if (!c.Active || slot.ToString() != "VengefulSpiritFollower" || !__instance.inventory) return;
        int count = __instance.inventory.GetItemCountEffective(c.Item);
        // The total is rounded half to even and clamped at zero, so a total of 2.5 allows 2
        // spirits.
        if (count > 0) __result = Mathf.Max(0, Mathf.RoundToInt(c.Total("Maximum Spirits", count)));
    }

    /// <summary>
    /// Harmony binds __0 to the patched method's first argument.
    /// </summary>
    private static void AfterDeath(DamageReport __0)
    {
        AllyDied(__0);
    }

    private static void AllyDied(DamageReport report)
    {
        // Runs only on the server and only under the rework.
        if (!NetworkServer.active || !Reworked || report == null)
            return;
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
        {
            int count = c.Count(body);
            // Only living holders on the victim's team gain Vengeful, and never the victim itself.
            if (count == 0 || !body.healthComponent || !body.healthComponent.alive ||
                body == report.victimBody || !body.teamComponent || body.teamComponent.teamIndex != report.victimTeamIndex)
                continue;
            // Deaths whose inflictor carries the spirit controller grant nothing.
            if (report.damageInfo?.inflictor && report.damageInfo.inflictor.GetComponent(controller))
                continue;
            // The duration comes from the holder's own stack count.
            body.AddTimedBuff(RoR2.DLC4Content.Buffs.VengefulRage, c.Total("Vengeful Duration", count));
        }
    }
}
