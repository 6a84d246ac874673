using BepInEx.Configuration;
using Config;
using RoR2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Tweaks {
    internal static class BuffPresentation {
        private static bool installed;
        /// <summary>
        /// Keyed by BuffDef.name with ordinal comparison, so a buff only matches on exact spelling
        /// and case.
        /// </summary>
        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Caches reflection lookups per "TypeFullName.fieldName". A missing field is cached as
        /// null, so later lookups go straight to the fallback.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Reads a static ConfigEntry&lt;T&gt; field of the given type by name, public or private,
        /// and returns its value through ConfigManager.Get. It returns the fallback if the field is
        /// missing or its type is not exactly ConfigEntry&lt;T&gt;. For example, a
        /// ConfigEntry&lt;int&gt; read with a float fallback yields the fallback.
        /// </summary>
        private static T Setting<T>(Type type, string name, T fallback) {
            string key = type.FullName + "." + name; FieldInfo field;
            if (!fields.TryGetValue(key, out field)) { field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); fields[key] = field; }
            return field?.GetValue(null) as ConfigEntry<T> is ConfigEntry<T> entry ? ConfigManager.Get(entry) : fallback;
        }

        private sealed class Entry { internal Func<RoR2.UI.BuffIcon, string> Title, Description; internal Func<UnityEngine.Sprite> Icon; }
        /// <summary>
        /// Lives on the BuffIcon's GameObject and holds the tooltip and raycast values from before
        /// the first override. Applied marks that values are saved and the tooltip is overridden.
        /// Created marks a TooltipProvider that the hook added itself.
        /// </summary>
        private sealed class TooltipState : UnityEngine.MonoBehaviour {
            internal BuffDef Buff;
            internal RoR2.UI.TooltipProvider Provider; internal bool Applied, Created, WasEnabled, Raycast;
            internal string TitleToken, BodyToken, Title, Body; internal UnityEngine.UI.Image Image;
            internal void Restore() {
                if (!Applied) return;
                // A provider the hook created is left disabled, because Created forces false.
                // Otherwise the provider's original enabled flag comes back.
                if (Provider) { Provider.titleToken = TitleToken; Provider.bodyToken = BodyToken; Provider.overrideTitleText = Title; Provider.overrideBodyText = Body; Provider.enabled = !Created && WasEnabled; }
                if (Image) Image.raycastTarget = Raycast; Applied = false; Buff = null;
            }
            /// <summary>
            /// Undoing the override when the icon is disabled means a reused icon never keeps a
            /// stale custom tooltip.
            /// </summary>
            private void OnDisable() => Restore();
        }

        /// <summary>
        /// Uses invariant culture with at most two decimals: 1.5 gives "1.5", 5 gives "5", and
        /// 33.333 gives "33.33".
        /// </summary>
        private static string N(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static string Utility(string text) => "<style=cIsUtility>" + text + "</style>";
        private static string Healing(string text) => "<style=cIsHealing>" + text + "</style>";

        internal static void Init() => RoR2Application.onLoad += Install;

        private static void Install() {
            // The guard stops a second onLoad from adding the same keys again, which would make
            // Dictionary.Add throw, and from hooking UpdateIcon twice.
            if (installed) return; installed = true;
            entries.Add("MELREVEX_HUNTRESS_MOMENTUM", new Entry { Title = icon => "Momentum", Description = Momentum, Icon = () => RoR2Content.Buffs.FullCrit ? RoR2Content.Buffs.FullCrit.iconSprite : null });
            entries.Add("MELREVEXCaptainSupport", new Entry { Title = icon => Setting(typeof(Survivors.Captain), "renameSupport", true) ? "Support Beacon" : "Healing Beacon", Description = Support, Icon = () => RoR2Content.Buffs.Warbanner ? RoR2Content.Buffs.Warbanner.iconSprite : null });
            // Shows the slow as its share of movement speed: a setting of 50 gives 100*50/150 =
            // 33.33%. Math.Max keeps the divisor at 1 or above for settings at or below -99.
            entries.Add("MELREVEX_CARBONIZER_SLOW", new Entry { Title = icon => "Carbonizer Slow", Description = icon => { float amount = Setting(typeof(Survivors.Engineer), "walkerSlow", 50); float percent = 100f * amount / Math.Max(1f, 100f + amount); return "Slowed by a Carbonizer Turret. Reduces movement speed by " + Utility(N(percent) + "%") + " before other slowing effects."; }, Icon = () => RoR2Content.Buffs.Slow50 ? RoR2Content.Buffs.Slow50.iconSprite : null });
            entries.Add("MELREVEX_ONE_SHOT_PROTECTION_COOLDOWN", new Entry { Title = icon => "One-Shot Protection Cooldown", Description = icon => "One-shot protection cannot trigger again until this cooldown ends.\nThe cooldown lasts " + Utility(N(Setting(typeof(Others.OneShotProtection), "cooldown", 5f)) + " seconds") + " from the trigger; healing does not reset it.", Icon = () => RoR2Content.Buffs.SmallArmorBoost ? RoR2Content.Buffs.SmallArmorBoost.iconSprite : null });
            entries.Add("MELREVEXRemoteEmergencyNova", new Entry { Title = icon => "Healing Nova", Description = icon => "Increases movement speed and armour based on Healing Nova charge. Further healing pulses refresh the duration.", Icon = () => RoR2Content.Buffs.Warbanner ? RoR2Content.Buffs.Warbanner.iconSprite : null });
            entries.Add("MELREVEXRemoteEmergencyNovaRegen", new Entry { Title = icon => "Nova Regeneration", Description = icon => "Regenerates " + Healing(N(Setting(typeof(Others.RemoteOperation.RemoteEmergencyDrone), "novaRegeneration", 5f)) + "% of maximum health per second") + " after a fully charged Healing Nova.", Icon = () => RoR2Content.Buffs.Warbanner ? RoR2Content.Buffs.Warbanner.iconSprite : null });
            entries.Add("MELREVEXRemoteEmergencyOverdrive", new Entry { Title = icon => "Overdrive", Description = icon => "Enhances Healing Beams, Siphoning Salvo and Healing Nova. Enhanced skills have distinct icons while Overdrive is active.", Icon = () => RoR2Content.Buffs.Warbanner ? RoR2Content.Buffs.Warbanner.iconSprite : null });
            entries.Add("MELREVEXRemoteEmergencyOverdriveAlly", new Entry { Title = icon => "Overdrive Support", Description = icon => "Increases attack speed by " + Utility(N(Setting(typeof(Others.RemoteOperation.RemoteEmergencyDrone), "overdriveAttackBuff", 30f)) + "%") + ", movement speed by " + Utility(N(Setting(typeof(Others.RemoteOperation.RemoteEmergencyDrone), "overdriveSpeedBuff", 30f)) + "%") + " and reduces incoming damage by " + Utility(N(Setting(typeof(Others.RemoteOperation.RemoteEmergencyDrone), "overdriveDamageReduction", 30f)) + "%") + ".", Icon = () => RoR2Content.Buffs.Warbanner ? RoR2Content.Buffs.Warbanner.iconSprite : null });
            entries.Add("MELREVEXRemoteLeech", new Entry { Title = icon => "Leech", Description = icon => "Each stack deals periodic damage and restores health to attackers that damage the afflicted target. Additional stacks increase both effects and refresh their durations.", Icon = () => RoR2Content.Buffs.Bleeding ? RoR2Content.Buffs.Bleeding.iconSprite : null });
            // Only buffs with no sprite are changed. Existing art is never replaced.
            foreach (BuffDef def in BuffCatalog.buffDefs) if (def && !def.iconSprite && entries.TryGetValue(def.name, out Entry entry)) def.iconSprite = entry.Icon();
            On.RoR2.UI.BuffIcon.UpdateIcon += UpdateIcon;
        }

        private static string Momentum(RoR2.UI.BuffIcon icon) {
            int perStack = Setting(typeof(Survivors.Huntress), "critPerStack", 1), cap = Setting(typeof(Survivors.Huntress), "maxStacks", 20);
            // The current total uses the displayed stack count, with negatives clamped to 0. For
            // example, 1% per stack with 7 stacks shows "7% currently".
            string text = "Gain " + Utility(perStack + "% critical strike chance") + " per stack (" + Utility(N(perStack * Math.Max(0, icon.buffCount)) + "% currently") + "). Build stacks while sprinting.";
            // A negative cap leaves out the maximum line.
            if (cap >= 0) text += " Maximum: " + Utility(cap + " stacks") + ".";
            // The barrier and shield lines are only added when hits reset Momentum, since they
            // describe exceptions to that reset.
            if (Setting(typeof(Survivors.Huntress), "resetHit", true)) { text += "\nTaking damage removes Momentum."; if (Setting(typeof(Survivors.Huntress), "barrierGate", true)) text += " Hits fully absorbed by barrier preserve it."; if (Setting(typeof(Survivors.Huntress), "shieldGate", false)) text += " Hits fully absorbed by shield preserve it."; }
            if (Setting(typeof(Survivors.Huntress), "resetCrit", false)) text += "\nDealing critical damage removes Momentum.";
            float grace = Setting(typeof(Survivors.Huntress), "grace", 3f);
            // A negative grace leaves the decay line out. A grace of 0 still shows it.
            if (grace >= 0) text += "\nStacks begin decaying " + Utility(N(grace) + " seconds") + " after you stop sprinting.";
            return text;
        }

        private static string Support(RoR2.UI.BuffIcon icon) {
            string text = "Heals for " + Healing(N(Setting(typeof(Survivors.Captain), "supportHeal", 10f)) + "% maximum health each second") + " and grants " + Utility(N(Setting(typeof(Survivors.Captain), "supportAttack", 30f)) + "% attack speed") + " and " + Utility(N(Setting(typeof(Survivors.Captain), "supportArmour", 25f)) + " armour") + ".";
            // The damage and persistence lines appear only when their values are nonzero or
            // positive.
            float damage = Setting(typeof(Survivors.Captain), "supportDamage", 0f); if (damage != 0f) text += " Also grants " + Utility(N(damage) + "% damage") + ".";
            float decay = Setting(typeof(Survivors.Captain), "supportDecay", 1.5f); if (decay > 0f) text += "\nPersists for " + Utility(N(decay) + " seconds") + " after leaving the beacon.";
            text += Setting(typeof(Survivors.Captain), "stackSupport", false) ? "\nBonuses from overlapping support beacons can stack." : "\nOverlapping support beacons do not stack."; return text;
        }

        private static void UpdateIcon(On.RoR2.UI.BuffIcon.orig_UpdateIcon orig, RoR2.UI.BuffIcon icon) {
            // Runs before orig so the original method sees the provider's own values when this
            // icon has switched to a different buff.
            TooltipState old = icon.GetComponent<TooltipState>(); if (old && old.Applied && old.Buff != icon.buffDef) old.Restore();
            orig(icon);
            // Icons for buffs with no entry keep whatever orig set.
            if (!icon.buffDef || !entries.TryGetValue(icon.buffDef.name, out Entry entry)) return;
            // The sprite is filled again at display time, in case it was still empty when Install
            // ran. It is also copied into iconImage, because orig has already set the image from
            // the empty sprite.
            if (!icon.buffDef.iconSprite) { icon.buffDef.iconSprite = entry.Icon(); if (icon.iconImage) icon.iconImage.sprite = icon.buffDef.iconSprite; }
            TooltipState state = old ? old : icon.gameObject.AddComponent<TooltipState>();
            RoR2.UI.TooltipProvider tooltip = icon.GetComponent<RoR2.UI.TooltipProvider>();
            if (!tooltip) { tooltip = icon.gameObject.AddComponent<RoR2.UI.TooltipProvider>(); state.Created = true; }
            // Saves the original values only on the first override. Later updates for the same
            // buff keep that first snapshot instead of saving the override text as the original.
            if (!state.Applied) { state.Provider = tooltip; state.Buff = icon.buffDef; state.TitleToken = tooltip.titleToken; state.BodyToken = tooltip.bodyToken; state.Title = tooltip.overrideTitleText; state.Body = tooltip.overrideBodyText; state.WasEnabled = tooltip.enabled; state.Image = icon.iconImage; state.Raycast = icon.iconImage && icon.iconImage.raycastTarget; state.Applied = true; }
            // The text is rebuilt on every update, so stack counts and changed settings show at
            // once. Turning on raycastTarget lets the icon receive the hover that opens the
            // tooltip.
            tooltip.titleToken = ""; tooltip.bodyToken = ""; tooltip.overrideTitleText = entry.Title(icon); tooltip.overrideBodyText = entry.Description(icon); tooltip.enabled = true; if (icon.iconImage) icon.iconImage.raycastTarget = true;
        }
    }
}
