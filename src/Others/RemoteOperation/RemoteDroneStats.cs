/*
 * When its startup option is on, waits for the game to load and then builds a stat profile for
 * each listed drone whose remote-operated body prefab can be found, binding config entries that
 * default to the values given here. ApplyAll writes each profile's configured values onto the
 * prefab and onto every live body with the same body index, and it runs again whenever the
 * effective settings change. Each Apply also stops the body inheriting regeneration from its
 * master and marks its stats dirty.
 */
using System;
using System.Collections.Generic;
using RoR2;
using Tweaks.Survivors;
using UnityEngine;
using ConfigManager = Config.ConfigManager;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteDroneStats
    {
        private const string Root = "Remote Operation - Stats";
        private static BepInEx.Configuration.ConfigEntry<bool> enabled;
        private static readonly List<Profile> profiles = new List<Profile>();

        internal static void Init()
        {
            enabled = ConfigManager.BindStartupBool(
                Root,
                "Override Player-Controlled Drone Stats",
                true,
                "Use configurable base stats for player-controlled drones and remove their native 70% regeneration reduction. AI-controlled drones are unchanged.");
            // With the option off, no load handler is added and drone bodies keep their own stats.
            if (!enabled.Value) return;

            // Registration waits for load because ResolveBody searches BodyCatalog, which must be
            // filled first.
            RoR2Application.onLoad += BindAndApply;
        }

        private static void BindAndApply()
        {
            // Arguments after the two names are base and per-level values for health, regen and
            // damage, in that order.
            Add("Gunner Drone", "Drone1", 85f, 25f, 1f, 0.2f, 7f, 1.6f);
            Add("Healing Drone", "Drone2", 95f, 30f, 1.5f, 0.3f, 6f, 1.5f);
            Add("Junk Drone", "JunkDrone", 200f, 60f, 1f, 0.2f, 9f, 1.8f);
            Add("Emergency Drone", "EmergencyDrone", 200f, 60f, 1.5f, 0.3f, 10f, 2f);
            Add("Incinerator Drone", "FlameDrone", 180f, 50f, 1f, 0.2f, 10f, 2f);
            Add("Cleanup Drone", "CleanupDrone", 180f, 50f, 1f, 0.2f, 10f, 2f);
            Add("Missile Drone", "MissileDrone", 150f, 35f, 1.5f, 0.5f, 12f, 2f);
            Add("Jailer Drone", "JailerDrone", 250f, 75f, 1f, 0.2f, 11f, 1.8f);
            Add("Barrier Drone", "RechargeDrone", 230f, 60f, 1f, 0.2f, 10f, 2f);
            Add("Bombardment Drone", "BombardmentDrone", 220f, 70f, 1f, 0.2f, 10f, 2f);
            Add("Freeze Drone", "FreezeDrone", 220f, 70f, 1f, 0.2f, 10f, 2f);
            Add("TC-280 Prototype", "MegaDrone", 600f, 180f, 2f, 0.4f, 14f, 2.8f);

            // Applied once now, then again on each settings change, so edited values reach prefabs
            // and live drones without a restart.
            ApplyAll();
            ConfigManager.EffectiveSettingsChanged += ApplyAll;
        }

        private static void Add(string displayName, string internalName,
            float health, float healthLevel, float regen, float regenLevel, float damage, float damageLevel)
        {
            GameObject prefab = ResolveBody(displayName, internalName);
            // A drone that cannot be resolved is only warned about and never added to profiles, so
            // ApplyAll leaves it untouched.
            if (!prefab)
            {
                RaldaLio.Log.Warning(
                    "Remote drone stats: unable to locate the player-controlled body for " + displayName +
                    "; skipping its stat override.");
                return;
            }
            // Each drone gets its own section, for example "Remote Operation - Stats - Gunner
            // Drone".
            string section = Root + " - " + displayName;
            // Keys match CharacterBody field names and map each one to the default used for its
            // config entry.
            Dictionary<string, float> defaults = new Dictionary<string, float>
            {
                ["baseMaxHealth"] = health,
                ["levelMaxHealth"] = healthLevel,
                ["baseRegen"] = regen,
                ["levelRegen"] = regenLevel,
                ["baseDamage"] = damage,
                ["levelDamage"] = damageLevel
            };
            profiles.Add(new Profile(section, prefab, defaults));
        }

        private static GameObject ResolveBody(string displayName, string internalName)
        {
            // The exact name comes first, for example "Drone1BodyRemoteOp" for the Gunner Drone.
            GameObject exact = BodyCatalog.FindBodyPrefab(internalName + "BodyRemoteOp");
            if (exact) return exact;

            var bodies = BodyCatalog.allBodyPrefabs;
            if (bodies == null) return null;
            // First fallback: the first RemoteOp body in catalog order whose name contains the
            // internal name, ignoring case.
            foreach (GameObject candidate in bodies)
            {
                if (!candidate || candidate.name.IndexOf("RemoteOp", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (candidate.name.IndexOf(internalName, StringComparison.OrdinalIgnoreCase) >= 0) return candidate;
            }
            // Last fallback compares the localized name from baseNameToken with the display name,
            // so it matches only when the current language gives that same English text.
            foreach (GameObject candidate in bodies)
            {
                if (!candidate || candidate.name.IndexOf("RemoteOp", StringComparison.OrdinalIgnoreCase) < 0) continue;
                CharacterBody body = candidate.GetComponent<CharacterBody>();
                if (body != null && string.Equals(Language.GetString(body.baseNameToken), displayName, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        private static void ApplyAll()
        {
            // Updating the prefab template covers drones spawned later, while the loop below
            // covers drones already alive; break stops at the first profile whose body index
            // matches.
            foreach (Profile profile in profiles) profile.Apply(profile.Template);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                foreach (Profile profile in profiles)
                    if (body && body.bodyIndex == profile.BodyIndex) { profile.Apply(body); break; }
        }

        private sealed class Profile
        {
            internal readonly CharacterBody Template;
            internal readonly SurvivorSettings.Stats Stats;
            internal readonly BodyIndex BodyIndex;
            private readonly BepInEx.Configuration.ConfigEntry<float> visionDistance;
            private readonly BepInEx.Configuration.ConfigEntry<float> sprintSpeedMultiplier;

            internal Profile(string section, GameObject prefab, Dictionary<string, float> defaults)
            {
                if (!prefab) throw new InvalidOperationException("Player-controlled drone body is unavailable: " + section);
                Template = prefab.GetComponent<CharacterBody>();
                if (!Template) throw new MissingComponentException(section + " has no CharacterBody.");
                // Captured once at construction and used by ApplyAll to match live instances to
                // this profile.
                BodyIndex = Template.bodyIndex;
                Stats = new SurvivorSettings.Stats(section, Template, defaults);
                // The default and the value passed next to it are both the template's own figure,
                // so unchanged config keeps that body's vanilla vision and sprint values.
                visionDistance = SurvivorSettings.Float(section, "Vision Distance", Template.baseVisionDistance, Template.baseVisionDistance, "Maximum targeting and visibility distance in metres.");
                sprintSpeedMultiplier = SurvivorSettings.Float(section, "Sprint Speed Multiplier", Template.sprintingSpeedMultiplier, Template.sprintingSpeedMultiplier, "Movement speed multiplier while sprinting.");
            }

            internal void Apply(CharacterBody body)
            {
                if (!body) return;
                // Turning this off keeps the per-level values written by Stats.Apply instead of
                // having them derived from the base values.
                body.autoCalculateLevelStats = false;
                Stats.Apply(body);
                body.baseVisionDistance = ConfigManager.Get<float>(visionDistance);
                body.sprintingSpeedMultiplier = ConfigManager.Get<float>(sprintSpeedMultiplier);
                // Regeneration is not inherited from the master, which removes the 70% penalty.
                CharacterBodyInheritStats inheritance = body.GetComponent<CharacterBodyInheritStats>();
                // Only the Regen flag is cleared; any other inherited stat types stay as they
                // were.
                if (inheritance) inheritance.inheritStatTypes &= ~CharacterBodyInheritStats.StatType.Regen;
                // Forces a stat recalculation so live bodies pick up the new values.
                body.MarkAllStatsDirty();
            }
        }
    }
}
