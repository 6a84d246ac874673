/*
 * Changes Lepton Daisy so holdout zones release healing novas either on a per-team timer or at
 * evenly spaced charge points, with optional overflow into barrier. While the item is active,
 * Native returns false. Tick runs on the server after each zone Update, decides when each team
 * pulses and calls Pulse. Pulse spawns the native nova prefab, whose HealTarget is redirected to
 * Heal, or heals bodies in the zone directly if the prefab can't be resolved. Per-zone timers and
 * pulse counts live in a weakly keyed State.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Uncommon
{
    internal static class LeptonDaisy
    {
        static UncommonConfig c;
        static readonly ConditionalWeakTable<HoldoutZoneController, State> states = new ConditionalWeakTable<HoldoutZoneController, State>();
        /// <summary>
        /// Per team, Timers holds seconds accumulated toward the next rework pulse and Pulses
        /// counts normal-mode pulses already fired.
        /// </summary>
        sealed class State { internal readonly Dictionary<TeamIndex, float> Timers = new Dictionary<TeamIndex, float>(); internal readonly Dictionary<TeamIndex, int> Pulses = new Dictionary<TeamIndex, int>(); }
        internal static void Init()
        {
            c = new UncommonConfig("Lepton Daisy", "TPHealingNova");
            c.B("Rework", true, "Pulse periodically while charging rather than at fixed charge milestones.");
            c.Pair("Healing (%)", 50f, 10, "Maximum health healed per pulse. Vanilla: 50%, no healing scaling.");
            c.Pair("Pulses Per Event", 1f, 1, "Number of pulses in normal mode. Vanilla: one per stack.");
            c.Pair("Pulse Interval", 20f, -1, "Seconds between pulses in rework mode. Minimum interval is 1 second. Vanilla: based on charge progress.", -100000f);
            c.B("Excess Healing Becomes Barrier", true, "Convert the part of a pulse that exceeds missing health into barrier.");
            c.B("Mention Holdout Zones", true, "Use holdout-zone wording instead of teleporter-event wording.");
            if (c.Enabled.Value)
            {
                // Native returns true only while the item is inactive.
                UncommonItemSupport.Patch(typeof(HoldoutZoneController), "UpdateHealingNovas", typeof(LeptonDaisy), nameof(Native));
                UncommonItemSupport.Patch(typeof(HoldoutZoneController), "Update", typeof(LeptonDaisy), null, nameof(Tick));
                // HealPulse is a private nested type, so it is found by name with NonPublic
                // binding.
                Type pulse = typeof(EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse).GetNestedType("HealPulse", BindingFlags.NonPublic); UncommonItemSupport.Patch(pulse, "HealTarget", typeof(LeptonDaisy), nameof(HealTarget));
            }
            // The displayed interval is clamped to 1 second, matching the minimum Tick uses.
            c.StatValue = (key, n, value) => key == "Pulse Interval" ? Mathf.Max(1, value) : value;
            c.ShowStat = key => c.B("Rework") ? !key.StartsWith("Pulses Per Event") : !key.StartsWith("Pulse Interval");
            c.Text(() => "During a <style=cIsUtility>" + (c.B("Mention Holdout Zones") ? "holdout zone" : "teleporter event") + "</style>, release a healing nova " + (c.B("Rework") ? "every " + c.V("Pulse Interval", "s", "cIsUtility") : c.V("Pulses Per Event", "", "cIsUtility") + " times") + ", healing allies inside for " + c.V("Healing (%)", "%", "cIsHealing") + " of maximum health." + (c.B("Excess Healing Becomes Barrier") ? " Excess healing grants <style=cIsHealing>barrier</style>." : ""),
                () => "Release <style=cIsHealing>healing novas</style> during " + (c.B("Mention Holdout Zones") ? "holdout zones" : "teleporter events") + ".");
        }
        static bool Native() => !c.Active;
        static void Tick(HoldoutZoneController __instance)
        {
            HoldoutZoneController zone = __instance;
            // Pulses happen only on the server, while the zone is enabled and its charge is
            // strictly between 0 and 1.
            if (!c.Active || !NetworkServer.active || !zone.isActiveAndEnabled || zone.charge <= 0 || zone.charge >= 1) return;
            State s = states.GetOrCreateValue(zone); var counts = new Dictionary<TeamIndex, int>();
            // Stacks are summed per team across all masters, so each team pulses on its combined
            // count.
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList) if (m && m.inventory) { int n = m.inventory.GetItemCountEffective(c.Item); if (n > 0) { counts.TryGetValue(m.teamIndex, out int old); counts[m.teamIndex] = old + n; } }
            foreach (var kvp in counts)
            {
                // In normal mode pulses are spaced evenly: with max 2 they fire at charge 1/3 and
                // 2/3. The count is kept per zone, so each threshold fires once.
                TeamIndex team = kvp.Key; int n = kvp.Value; bool pulse = false;
                // In rework mode, deltaTime accumulates and the interval is subtracted, keeping
                // the remainder, so at most one pulse fires per frame. Example: interval 20 and a
                // timer at 19.9 plus 0.2 give a pulse with 0.1 left.
                if (c.B("Rework")) { s.Timers.TryGetValue(team, out float t); t += Time.deltaTime; float interval = Mathf.Max(1f, c.Total("Pulse Interval", n)); if (t >= interval) { t -= interval; pulse = true; } s.Timers[team] = t; }
                else { s.Pulses.TryGetValue(team, out int pulses); int max = Mathf.Max(0, Mathf.FloorToInt(c.Total("Pulses Per Event", n))); if (pulses < max && zone.charge >= (pulses + 1f) / (max + 1f)) { s.Pulses[team] = pulses + 1; pulse = true; } }
                if (pulse) Pulse(zone, team, n);
            }
        }
        static void Pulse(HoldoutZoneController zone, TeamIndex team, int count)
        {
            // Reads the native generator's static pulsePrefab. Its GameObject comes from a
            // gameObject property, or from a field when no such property exists.
            object prefab = ReflectionTools.Field(typeof(EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain), "pulsePrefab").GetValue(null);
            GameObject prefabObject = prefab != null ? (ReflectionTools.Property(prefab.GetType(), "gameObject")?.GetValue(prefab, null) ?? ReflectionTools.Field(prefab.GetType(), "gameObject")?.GetValue(prefab)) as GameObject : null;
            // The nova is parented to the zone and given the team before being spawned on the
            // network.
            if (prefabObject) { GameObject pulse = UnityEngine.Object.Instantiate(prefabObject, zone.transform.position, zone.transform.rotation, zone.transform); pulse.GetComponent<TeamFilter>().teamIndex = team; NetworkServer.Spawn(pulse); return; }
            // Fallback: heals team bodies whose core is within the zone's current radius,
            // comparing squared distances.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) if (body && body.healthComponent && body.teamComponent.teamIndex == team && (body.corePosition - zone.transform.position).sqrMagnitude <= zone.currentRadius * zone.currentRadius) Heal(body.healthComponent, count);
        }
        static bool HealTarget(HealthComponent target)
        {
            // While active, heals through Heal using the target team's total stack count and
            // returns false. When inactive it returns true without healing.
            if (!c.Active) return true; int n = 0; foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList) if (m && m.inventory && m.teamIndex == target.body.teamComponent.teamIndex) n += m.inventory.GetItemCountEffective(c.Item); Heal(target, n); return false;
        }
        static void Heal(HealthComponent target, int count)
        {
            // Nothing happens with no stacks or a dead target. oldHealth is kept to measure health
            // that was missing before the heal.
            if (count <= 0 || !target.alive) return; float fraction = c.Total("Healing (%)", count) / 100f; float oldHealth = target.health;
            float healed = target.HealFraction(fraction, default);
            if (c.B("Excess Healing Becomes Barrier") && !target.body.HasBuff(RoR2Content.Buffs.HealingDisabled))
            {
                float full = (float)ReflectionTools.Method(typeof(Tweaks.Others.ShieldMechanics), "HealingHealth")?.Invoke(null, new object[] { target });
                // Barrier is the part of the pulse beyond missing health. Example: if
                // HealingHealth gives 1000 at 50%, the pulse is 500; with 200 missing, 300 becomes
                // barrier. Targets under HealingDisabled get no barrier.
                float excess = Mathf.Max(0f, full * fraction - Mathf.Max(0f, target.fullHealth - oldHealth)); target.AddBarrier(excess);
            }
            Util.PlaySound("Play_item_proc_TPhealingNova_hitPlayer", target.gameObject);
        }
    }
}
