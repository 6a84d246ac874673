/*
 * Registers LookingGlass stat lines for the common items this mod reworks. Each Register call
 * finds a class under Tweaks.Items.Common by name and gives the registry three delegates: one
 * resolves the item index by catalog name, one builds the text, and one reports whether the rework
 * is on. The text builder wraps the master, stack count and current text in a fresh Stats object.
 * The formatter reads config values from that class's static fields by name through reflection and
 * appends a line for each nonzero value.
 */
using System;
using BepInEx.Configuration;
using Config;
using RoR2;
using UnityEngine;
#nullable enable

namespace Tweaks.ModCompatibility;

internal static class LookingGlassCommonItemStats
{
    /// <summary>
    /// Holds the state for one formatting call; Text starts as the incoming text and collects every
    /// appended line.
    /// </summary>
    private sealed class Stats
    {
        internal readonly Type Type;
        internal readonly int Stacks;
        internal readonly CharacterBody? Body;
        internal string Text;

        internal Stats(Type type, CharacterMaster? master, int stacks, string? text)
        {
            Type = type;
            Stacks = stacks;
            // Unity's bool conversion treats a destroyed master like null, so Body stays null and
            // formatters fall back to stack-only lines.
            Body = master ? master!.GetBody() : null;
            Text = text ?? "";
        }

        /// <summary>
        /// Reads a static ConfigEntry field of the item class by name; int entries widen to float,
        /// and a missing field or another entry type yields 0, which Add then skips.
        /// </summary>
        internal float F(string name)
        {
            var value = RaldaLio.ReflectionTools.Field(Type, name)?.GetValue(null);
            return value switch
            {
                ConfigEntry<float> c => ConfigManager.Get(c),
                ConfigEntry<int> c => ConfigManager.Get(c),
                _ => 0f,
            };
        }

        /// <summary>
        /// True only when the field exists, is a ConfigEntry&lt;bool&gt; and its value is true.
        /// </summary>
        internal bool B(string name)
            => RaldaLio.ReflectionTools.Field(Type, name)?.GetValue(null) is ConfigEntry<bool> c && ConfigManager.Get(c);

        /// <summary>
        /// Feeds the stack count plus the base and per-stack settings to CommonItemSupport.Linear;
        /// a missing field contributes 0.
        /// </summary>
        internal float Total(string first, string additional) => Items.Common.CommonItemSupport.Linear(Stacks, F(first), F(additional));

        internal void Add(string name, float value, string suffix = "", string color = "#E5C962")
        {
            // Zero values add no line, so an item whose setting is absent or set to 0 shows
            // nothing for that stat. The default color is used unless a caller passes its own.
            if (value != 0)
                Text = LookingGlassStatRegistry.AddValue(Text, name, value, suffix, color);
        }
    }

    /// <summary>
    /// Prefers a static "settings" field of type VanillaCommonConfig, then a static "enabled" bool
    /// entry; with neither, the item is reported inactive.
    /// </summary>
    private static bool Active(Type type)
    {
        if (RaldaLio.ReflectionTools.Field(type, "settings")?.GetValue(null) is Items.Common.VanillaCommonConfig settings)
            return settings.Active;
        return RaldaLio.ReflectionTools.Field(type, "enabled")?.GetValue(null) is ConfigEntry<bool> enabled
            && ConfigManager.Get(enabled);
    }

    private static void Register(string typeName, string itemName, Action<Stats> formatter)
    {
        // Passing true makes GetType throw for a misspelled class name, so the error surfaces
        // during Init and not while a tooltip is drawn.
        var type = typeof(LookingGlassCommonItemStats).Assembly.GetType("Tweaks.Items.Common." + typeName, true)!;
        LookingGlassStatRegistry.RegisterItem(
            () => ItemCatalog.FindItemIndex(itemName),
            (master, stacks, text) =>
            {
                // A new Stats per call keeps text from one tooltip out of the next.
                var stats = new Stats(type, master, stacks, text);
                formatter(stats);
                return stats.Text;
            },
            () => Active(type));
    }

    internal static void Init()
    {
        // The two names given to Total are the base and per-stack fields of the item class,
        // usually v0/v1, v2/v3 and so on in pairs.
        Register("ArmorPiercingRounds", "BossDamageBonus", s => s.Add("Boss Damage Bonus", s.Total("v0", "v1"), "%"));
        Register("BackupMagazine", "SecondarySkillMagazine", s => s.Add("Secondary Stocks", s.Total("stocks", "extra")));
        Register("BisonSteak", "FlatHealth", s => s.Add("Maximum Health", s.Total("v0", "v1")));
        Register("EnergyDrink", "SprintBonus", s => s.Add("Sprint Speed", s.Total("v0", "v1"), "%"));
        Register("PaulsGoatHoof", "Hoof", s => s.Add("Movement Speed", s.Total("v0", "v1"), "%"));
        Register("SoldiersSyringe", "Syringe", s => s.Add("Attack Speed", s.Total("v0", "v1"), "%"));
        Register("PersonalShieldGenerator", "PersonalShield", s => s.Add("Shield", s.Total("v0", "v1"), "%"));
        Register("LensMakersGlasses", "CritGlasses", s => s.Add("Critical Chance", s.Total("v0", "v1"), "%"));
        Register("CautiousSlug", "HealWhileSafe", s => s.Add("Regeneration", s.Total("v0", "v1"), " HP/s"));
        Register("Mocha", "AttackSpeedAndMoveSpeed", s => { s.Add("Attack Speed", s.Total("v0", "v1"), "%"); s.Add("Movement Speed", s.Total("v2", "v3"), "%"); });
        Register("FocusCrystal", "NearbyDamageBonus", s => s.Add("Bonus Damage", s.Total("v0", "v1"), "%"));
        Register("RepulsionArmorPlate", "ArmorPlate", s => s.Add("Damage Reduction", s.Total("v0", "v1")));
        Register("MonsterTooth", "Tooth", s => { s.Add("Flat Healing", s.Total("v0", "v1")); s.Add("Percent Healing", s.Total("v2", "v3"), "%"); });
        Register("Medkit", "Medkit", s => { s.Add("Flat Healing", s.Total("v0", "v1")); s.Add("Percent Healing", s.Total("v2", "v3"), "%"); });
        Register("Gasoline", "IgniteOnKill", s => { s.Add("Explosion Damage", s.Total("v0", "v1"), "%"); s.Add("Burn Damage", s.Total("v2", "v3"), "%"); s.Add("Radius", s.Total("v4", "v5"), "m"); });
        Register("TriTipDagger", "BleedOnHit", s => { s.Add("Bleed Chance", s.Total("chance", "chanceStack"), "%"); s.Add("Bleed Damage Per Second", s.Total("damage", "damageStack"), "%"); });
        Register("HikersBoots", "CritAtLowerElevation", s => { s.Add("Maximum Buffs", s.Total("cap", "capStack")); s.Add("Buffs Per Hit", s.Total("gain", "gainStack")); });
        Register("ElusiveAntlers", "SpeedBoostPickup", s => s.Add("Maximum Buffs", s.Total("cap", "capStack")));
        Register("RollOfPennies", "GoldOnHurt", s => s.Add("Base Gold Per Hit", s.Total("gold", "extra")));
        Register("WarpedEcho", "DelayedDamage", s => s.Add("Delayed Hits", s.Total("hits", "extra")));
        Register("BundleOfFireworks", "Firework", s => { s.Add("Fireworks", s.Total("count", "countStack")); s.Add("Damage Per Firework", s.Total("damage", "extra"), "%"); });
        // Activation Delay uses F directly, so it ignores the stack count.
        Register("BustlingFungus", "Mushroom", s => { s.Add("Healing Per Second", s.Total("heal", "extra"), "%", "#A5EE77"); s.Add("Radius", s.Total("radius", "radiusStack"), "m", "#95D5E8"); s.Add("Activation Delay", s.F("delay"), "s", "#95D5E8"); });
        Register("Crowbar", "Crowbar", s => s.Add("Bonus Damage", s.Total("damage", "extra"), "%"));
        Register("EclipseLite", "BarrierOnCooldown", s => s.Add("Barrier Per Cooldown Second", s.Total("barrier", "extra"), "%", "#A5EE77"));
        Register("OddlyShapedOpal", "OutOfCombatArmor", s => { s.Add("Armour", s.Total("armour", "extra"), "", "#A5EE77"); s.Add("Activation Delay", s.F("delay"), "s", "#95D5E8"); });
        Register("StickyBomb", "StickyBomb", s => { s.Add("Chance", s.Total("chance", "chanceStack"), "%"); s.Add("Bomb Damage", s.Total("damage", "extra"), "%"); });
        // When "linear" is off, the stacked chance is turned into a diminishing one; for example,
        // a total of 100 becomes 50.
        Register("StunGrenade", "StunChanceOnHit", s => { var chance = s.Total("chance", "extra"); s.Add("Chance", s.B("linear") ? chance : Util.ConvertAmplificationPercentageIntoReductionPercentage(chance), "%"); s.Add("Stun Duration", s.Total("duration", "durationStack"), "s", "#95D5E8"); s.Add("Damage", s.Total("damage", "damageStack"), "%"); });
        // With a body, flat and percent combine into one figure; for example, flat 15 and percent
        // 5 on 200 combined health give 15 + 10 = 25. Without a body, the two parts are listed
        // separately.
        Register("TopazBrooch", "BarrierOnKill", s => { var flat = s.Total("flat", "flatStack"); var percent = s.Total("percent", "percentStack"); if (s.Body) s.Add("Barrier On Kill", flat + s.Body!.healthComponent.fullCombinedHealth * percent / 100f, "", "#A5EE77"); else { s.Add("Flat Barrier", flat, "", "#A5EE77"); s.Add("Maximum Health Barrier", percent, "%", "#A5EE77"); } });
        Register("TougherTimes", "Bear", s => { var chance = s.Total("chance", "extra"); s.Add("Block Chance", s.B("linear") ? chance : Util.ConvertAmplificationPercentageIntoReductionPercentage(chance), "%", "#95D5E8"); });
        // Only the radius and duration scale with stacks; the buff values are read unscaled with
        // F.
        Register("Warbanner", "WardOnLevel", s => { s.Add("Radius", s.Total("radius", "radiusStack"), "m", "#95D5E8"); s.Add("Movement Speed", s.F("move"), "%", "#95D5E8"); s.Add("Attack Speed", s.F("attack"), "%"); s.Add("Damage", s.F("damage"), "%"); s.Add("Regeneration", s.F("regen"), " HP/s", "#A5EE77"); s.Add("Armour", s.F("armour"), "", "#A5EE77"); s.Add("Critical Chance", s.F("crit"), "%"); s.Add("Buff Duration", s.Total("duration", "durationStack"), "s", "#95D5E8"); });
        Register("PowerElixir", "HealingPotion", s => { s.Add("Healing", s.Total("heal", "healStack"), "%", "#A5EE77"); s.Add("Barrier", s.Total("barrier", "barrierStack"), "%", "#A5EE77"); s.Add("Activation Health", s.F("threshold"), "%", "#E58282"); });
        Register("DelicateWatchBroken", "FragileDamageBonusConsumed", s => s.Add("Bonus Damage", s.Total("damage", "extra"), "%"));
        Register("PowerElixirConsumed", "HealingPotionConsumed", s => { s.Add("Healing On Hit Taken", s.Total("heal", "healStack"), "%", "#A5EE77"); s.Add("Barrier On Hit Taken", s.Total("barrier", "barrierStack"), "%", "#A5EE77"); });
        // The maximum is the per-body bonus times the cap; for example, 5% with a cap of 4 gives
        // 20%. The current bonus multiplies the bonus by the live buff count, so 3 buffs give 15%.
        Register("BolsteringLantern", "AttackSpeedPerNearbyAllyOrEnemy", s => { var bonus = s.Total("attack", "extra"); var cap = s.Total("cap", "capStack"); s.Add("Attack Speed Per Nearby Body", bonus, "%"); s.Add("Maximum Attack Speed", bonus * cap, "%"); s.Add("Radius", s.F("radius"), "m", "#95D5E8"); if (s.Body) s.Add("Current Attack Speed Bonus", bonus * s.Body!.GetBuffCount(DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff), "%"); });
        // Same pattern as the lantern: the maximum is bonus times cap, and the current value is
        // bonus times the body's IncreaseDamageBuff count.
        Register("ChronicExpansion", "IncreaseDamageOnMultiKill", s => { var bonus = s.Total("damage", "extra"); s.Add("Damage Per Kill Buff", bonus, "%"); s.Add("Maximum Buffs", s.Total("cap", "capStack")); s.Add("Maximum Damage Bonus", bonus * s.Total("cap", "capStack"), "%"); if (s.Body) s.Add("Current Damage Bonus", bonus * s.Body!.GetBuffCount(DLC2Content.Buffs.IncreaseDamageBuff), "%"); });
    }
}
