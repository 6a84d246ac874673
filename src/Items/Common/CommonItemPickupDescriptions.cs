/*
 * Replaces the pickup text of common items with short summaries that follow each tweak module's
 * config. After the game loads, Register pairs each item with a module name. Bind looks up the
 * item, points its pickup token at a new token, and registers one text function for both the new
 * token and the old one. The helpers read config entries by reflection from static fields of
 * module types found by name. The text functions check these settings when they are called and
 * fall back to the captured vanilla text when the module is inactive.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using Config;
using R2API;
using RoR2;
using RaldaLio;

namespace Tweaks.Items.Common
{
    internal static class CommonItemPickupDescriptions
    {
        /// <summary>
        /// Registration waits for RoR2Application.onLoad because Bind depends on ItemCatalog and
        /// Language lookups.
        /// </summary>
        internal static void Init() => RoR2Application.onLoad += Register;

        /// <summary>
        /// Passing true makes GetType throw when no type of that name exists in this assembly, so a
        /// misspelled module name fails at once instead of yielding null.
        /// </summary>
        private static Type Module(string name) => typeof(CommonItemPickupDescriptions).Assembly
            .GetType("Tweaks.Items.Common." + name, true);

        /// <summary>
        /// DelicateWatch uses its own Active property. Other modules use a static
        /// VanillaCommonConfig "settings" field first, then a static ConfigEntry&lt;bool&gt;
        /// "enabled" field. A module with neither counts as inactive.
        /// </summary>
        private static bool Active(string name)
        {
            if (name == "DelicateWatch")
                return DelicateWatch.Active;

            var module = Module(name);
            if (ReflectionTools.Field(module, "settings")?.GetValue(null) is VanillaCommonConfig settings)
                return settings.Active;

            return ReflectionTools.Field(module, "enabled")?.GetValue(null) is ConfigEntry<bool> enabled
                && ConfigManager.Get(enabled);
        }

        private static bool Flag(string name, string field)
            => ReflectionTools.Field(Module(name), field)?.GetValue(null) is ConfigEntry<bool> setting && ConfigManager.Get(setting);

        /// <summary>
        /// Float entries are read directly and int entries are converted to float. A missing field
        /// or another type gives 0, which callers treat as no effect.
        /// </summary>
        private static float Number(string name, string field)
        {
            var value = ReflectionTools.Field(Module(name), field)?.GetValue(null);
            return value is ConfigEntry<float> number
                ? ConfigManager.Get(number)
                : value is ConfigEntry<int> amount ? ConfigManager.Get(amount) : 0f;
        }

        private static void Bind(string module, string itemName, Func<string> summary)
        {
            // A module that is inactive at registration is skipped entirely, so turning it on
            // later adds no summary for that item.
            if (!Active(module))
                return;

            var definition = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(itemName));
            // An unknown item name yields no definition, and the Unity object bool check skips it.
            if (!definition)
                return;

            var original = definition.pickupToken;
            // This is read once here, so the fallback is whatever the original token resolved to
            // at registration.
            var vanillaText = Language.GetString(original);
            var token = "MELREVEX_ITEM_" + itemName.ToUpperInvariant() + "_PICKUP";
            // Active is checked on every call, so disabling the module later brings back the
            // vanilla text.
            Func<string> restoreVanilla = () => Active(module) ? summary() : vanillaText;
            CommonItemSupport.Text(token, restoreVanilla);
            // The original token is also overridden so anything still using it shows the same
            // text. An empty token is left alone.
            if (!string.IsNullOrEmpty(original))
                CommonItemSupport.Text(original, restoreVanilla);
            definition.pickupToken = token;
        }

        private static string ElixirEffects(string module, string heal, string barrier)
        {
            // For example, heal 0.25 with barrier 0 gives " restores health" only, and both at 0
            // give an empty string.
            var hasHeal = Number(module, heal) > 0f;
            var hasBarrier = Number(module, barrier) > 0f;
            return hasHeal && hasBarrier ? " restores <style=cIsHealing>health</style> and grants <style=cIsHealing>barrier</style>"
                : hasHeal ? " restores <style=cIsHealing>health</style>"
                : hasBarrier ? " grants <style=cIsHealing>barrier</style>" : "";
        }

        private static string RepairWatch
        {
            get
            {
                // When the rework is active, its RepairOnStage decides. Otherwise the broken watch
                // module's "regen" flag decides.
                var reworked = DelicateWatchRework.Active ? DelicateWatchRework.RepairOnStage : Flag("DelicateWatchBroken", "regen");
                return reworked ? " Repairs next stage." : "";
            }
        }

        private static void Register()
        {
            Bind("DelicateWatch", "FragileDamageBonus", () => DelicateWatchRework.Active
                ? "Increase <style=cIsDamage>damage</style>. Taking damage wears out and eventually breaks the watches." + RepairWatch
                : "Increase <style=cIsDamage>damage</style>. Breaks at low health.");
            // If either damage or extra is above 0, the text describes a slight bonus; if both are
            // 0, it reads "A broken watch.". The repair sentence is appended in both cases.
            Bind("DelicateWatchBroken", "FragileDamageBonusConsumed", () => (Number("DelicateWatchBroken", "damage") > 0f || Number("DelicateWatchBroken", "extra") > 0f
                ? "Slightly increase <style=cIsDamage>damage</style>." : "A broken watch.") + RepairWatch);
            Bind("PowerElixir", "HealingPotion", () => "At low health, consuming this elixir" + ElixirEffects("PowerElixir", "heal", "barrier") + ".");
            Bind("PowerElixirConsumed", "HealingPotionConsumed", () => (Flag("PowerElixirConsumed", "onHit")
                ? "Taking damage" + ElixirEffects("PowerElixirConsumed", "heal", "barrier") + "." : "An empty elixir.") + (Flag("PowerElixirConsumed", "regen") ? " Refills next stage." : ""));
            Bind("Crowbar", "Crowbar", () =>
            {
                var text = "Deal bonus <style=cIsDamage>damage</style> ";
                // A missing field or an entry of another type gives null, which falls back to the
                // high-health wording.
                var first = ReflectionTools.Field(Module("Crowbar"), "mode")?.GetValue(null)
                    as ConfigEntry<Crowbar.DamageMode>;
                return text + (first != null && ConfigManager.Get(first) == Crowbar.DamageMode.FirstHit
                    ? "on your first hit against each enemy." : "to enemies at high health.");
            });
            Bind("BundleOfFireworks", "Firework", () => "Opening an interactable launches <style=cIsDamage>fireworks</style> at nearby enemies.");
            Bind("BustlingFungus", "Mushroom", () => "Standing still creates a zone that <style=cIsHealing>heals</style> you and nearby allies.");
            Bind("EclipseLite", "BarrierOnCooldown", () => "Gain <style=cIsHealing>barrier</style> when a skill recharges.");
            Bind("OddlyShapedOpal", "OutOfCombatArmor", () => "Gain <style=cIsHealing>armor</style> after avoiding damage, until you are hit again.");
            Bind("StickyBomb", "StickyBomb", () => "Chance on hit to attach a <style=cIsDamage>bomb</style> to an enemy.");
            Bind("StunGrenade", "StunChanceOnHit", () => "Chance on hit to <style=cIsDamage>stun</style> enemies" +
                (Number("StunGrenade", "damage") > 0f || Number("StunGrenade", "damageStack") > 0f ? " and deal bonus damage." : "."));
            Bind("TopazBrooch", "BarrierOnKill", () => "Gain temporary <style=cIsHealing>barrier</style> on kill.");
            Bind("TougherTimes", "Bear", () => "Chance to <style=cIsHealing>block</style> incoming damage.");
            // The clauses are appended in order, so with all three flags off the text ends at
            // "nearby allies.".
            Bind("Warbanner", "WardOnLevel", () => "Drop a <style=cIsUtility>banner</style> that strengthens nearby allies" +
                (Flag("Warbanner", "onLevel") ? " when you level up" : "") +
                (Flag("Warbanner", "holdouts") ? " or begin charging a holdout zone" : "") +
                (Flag("Warbanner", "bosses") ? " or face a final boss" : "") + ".");
            Bind("BolsteringLantern", "AttackSpeedPerNearbyAllyOrEnemy", () => "Gain <style=cIsDamage>attack speed</style> for nearby enemies and allies.");
            Bind("ChronicExpansion", "IncreaseDamageOnMultiKill", () => "Kills increase <style=cIsDamage>damage</style>. Keep killing to maintain the bonus.");
        }
    }
}
