/*
 * Replaces Infusion's kill reward with a configurable kill requirement, health per award and
 * optional cap, and can pool the reward along a chain of minion owners. Kill counts progress in a
 * State for the master that Owner resolves to. SyncAll then pushes the new bonus into each
 * inventory that shares that owner. Sync, run per body tick, reconciles each inventory with the
 * shared State in both directions. State.Bonus acts as a high-water mark: inventories are only
 * ever raised to it, never lowered.
 */
using System;
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using UnityEngine;
using Tweaks.ModCompatibility;

namespace Tweaks.Items.Uncommon
{
    internal static class Infusion
    {
        static UncommonConfig c;
        /// <summary>
        /// Weak keys let a State go away with its master without explicit cleanup.
        /// </summary>
        static readonly ConditionalWeakTable<CharacterMaster, State> states = new ConditionalWeakTable<CharacterMaster, State>();
        /// <summary>
        /// Kills is a float so that the surplus left after subtracting a float requirement carries
        /// over.
        /// </summary>
        sealed class State { internal float Kills; internal uint Bonus; }
        internal static void Init()
        {
            c = new UncommonConfig("Infusion", "Infusion");
            c.N("Maximum Health Increase", -1, "Maximum bonus health per item stack. -1 means unlimited. Vanilla: 100.", -1, 100000);
            c.Pair("Health Per Award", 1f, 1, "Bonus health per completed kill requirement. Vanilla: 1 per stack.");
            c.N("Maximum Health Increase Per Stack", 100, "Additional maximum bonus health per extra item stack when the cap is enabled. Vanilla: 100.", 0, 100000);
            c.N("Enemies Per Award", 1, "Initial kills required per award. Vanilla: 1.", 1, 100000);
            c.N("Extra Enemies Per Threshold", 1, "Additional kills required for each health threshold reached. Vanilla: 0.", 0, 100000);
            c.N("Health Threshold", 100, "Each time accumulated bonus health reaches another multiple, increase the kill requirement. Vanilla: no increase.", 1, 100000);
            c.B("Share With Inheriting Allies", true, "Share permanent bonus health and kill progress with allies that inherit the owner's Infusion. Does not share with other players.");
            c.Suppress("RoR2.GlobalEventManager", "OnCharacterDeath", null);
            UncommonItemSupport.Ensure(); UncommonItemSupport.Kill += Kill; UncommonItemSupport.Tick += Sync;
            // Shows the master's own infusionBonus. The item index is -1 when the item isn't
            // loaded.
            LookingGlassStatRegistry.RegisterItem(() => c.Item ? (ItemIndex)(int)c.Item.itemIndex : (ItemIndex)(-1), (master, stacks, text) => {
                uint v = master && master.inventory ? master.inventory.infusionBonus : 0;
                return LookingGlassStatRegistry.AddValue("", "Health Gained", v, "", "#9CE562", "+");
            }, () => c.Active);
            c.Text(() => "Kills permanently increase <style=cIsHealth>health</style> by " + c.V("Health Per Award", "", "cIsHealth") + (c.F("Enemies Per Award") == 1f ? " per enemy" : " per " + c.V("Enemies Per Award", "", "cIsUtility") + " kills") + (c.F("Maximum Health Increase") >= 0f ? ", up to " + c.V("Maximum Health Increase", "", "cIsHealth") + " per item stack" : "") + "." + (c.F("Extra Enemies Per Threshold") > 0f ? " Every " + c.V("Health Threshold", "", "cIsHealth") + " bonus health increases the requirement by " + c.V("Extra Enemies Per Threshold", "", "cIsUtility") + " kills." : "") + (c.B("Share With Inheriting Allies") ? " Shared with allies that inherit your Infusion." : ""),
                () => "Kills permanently increase <style=cIsHealth>maximum health</style>.");
        }
        static CharacterMaster Owner(CharacterMaster master)
        {
            if (!c.B("Share With Inheriting Allies")) return master; CharacterMaster parent;
            // Climbs the minion-ownership chain only while the next owner also holds the item, so
            // a minion whose owner lacks Infusion keeps its own progress. The seen set ends the
            // loop if ownership ever cycles.
            var seen = new System.Collections.Generic.HashSet<CharacterMaster>(); while (master && seen.Add(master) && master.minionOwnership && master.minionOwnership.ownerMaster && (parent = master.minionOwnership.ownerMaster) && parent.inventory && parent.inventory.GetItemCountEffective(c.Item) > 0) master = parent;
            return master;
        }
        /// <summary>
        /// Raises Bonus to the inventory's current value, so progress never falls behind bonus
        /// gained elsewhere. The master must have an inventory.
        /// </summary>
        static State StateFor(CharacterMaster master) { State s = states.GetOrCreateValue(master); s.Bonus = Math.Max(s.Bonus, master.inventory.infusionBonus); return s; }
        static void Kill(DamageReport r)
        {
            CharacterBody attacker = r.attackerBody; int n = c.Count(attacker); if (n == 0 || !attacker.master) return;
            CharacterMaster owner = Owner(attacker.master); State s = StateFor(owner);
            // Subtracting need instead of zeroing keeps surplus kills. Example: with need 2.5 and
            // 3 kills, 0.5 carries over.
            float need = UncommonCalculations.InfusionRequirement(c.F("Enemies Per Award"), s.Bonus, c.F("Health Threshold"), c.F("Extra Enemies Per Threshold")); s.Kills++; if (s.Kills < need) return; s.Kills -= need;
            // The sum is done in ulong so it cannot wrap past uint.MaxValue before the cap
            // applies. Example: Bonus 95, gain 10 and cap 100 give 100. A negative Maximum Health
            // Increase removes the cap.
            uint gain = (uint)Mathf.Max(0, Mathf.RoundToInt(c.Total("Health Per Award", n))); uint cap = c.F("Maximum Health Increase") < 0 ? uint.MaxValue : (uint)c.Total("Maximum Health Increase", n); s.Bonus = (uint)Math.Min(cap, s.Bonus + (ulong)gain); SyncAll(owner, s.Bonus);
        }
        static void SyncAll(CharacterMaster root, uint bonus)
        {
            // Only members that share root and trail the bonus are raised, by the difference.
            // Their stats are then marked dirty so the new maximum health takes effect.
            foreach (CharacterMaster member in CharacterMaster.readOnlyInstancesList) if (member && member.inventory && member.inventory.GetItemCountEffective(c.Item) > 0 && Owner(member) == root && member.inventory.infusionBonus < bonus) { member.inventory.AddInfusionBonus(bonus - member.inventory.infusionBonus); CharacterBody body = member.GetBody(); if (body) body.MarkAllStatsDirty(); }
        }
        /// <summary>
        /// Two-way reconcile: a higher inventory bonus lifts the shared State, and a lower one is
        /// topped up to match it.
        /// </summary>
        static void Sync(CharacterBody b) { if (c.Count(b) == 0 || !b.master) return; CharacterMaster owner = Owner(b.master); State s = StateFor(owner); if (b.inventory.infusionBonus > s.Bonus) s.Bonus = b.inventory.infusionBonus; if (b.inventory.infusionBonus < s.Bonus) b.inventory.AddInfusionBonus(s.Bonus - b.inventory.infusionBonus); }
    }
}
