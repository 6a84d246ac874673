/*
 * Logs which projectile prefabs a player's skills fire, tying each projectile to the skill
 * activation before it. A postfix on CharacterBody.OnSkillActivated opens a numbered SkillWindow
 * per player body, and a prefix on ProjectileManager.FireProjectile logs projectiles that body
 * fires within the configured seconds, with repeats of the same prefab and ghost dropped unless
 * the setting allows them. Prefabs whose name contains DrifterJunkBallette are dumped once each as
 * a hierarchy of objects, components and visual-related object fields, triggered either from
 * FireProjectile or from a postfix on AimMagicBag.OnEnter. Nothing is logged unless Debug Options
 * and the main enable setting are both on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace Tweaks.DebugStuff
{
    internal static class SkillPrefabs
    {
        private sealed class SkillWindow
        {
            internal int Number;
            internal string SkillName;
            internal string StateName;
            /// <summary>
            /// Uses realtimeSinceStartup, so the window is measured in real seconds whatever the
            /// time scale.
            /// </summary>
            internal float Started;
            /// <summary>
            /// Counts every projectile in the window, including repeats that were not logged.
            /// </summary>
            internal int Projectiles;
            /// <summary>
            /// Holds "prefab|ghost" keys already logged for this window.
            /// </summary>
            internal readonly HashSet<string> Seen = new HashSet<string>();
        }

        /// <summary>
        /// One window per body object; a new activation replaces the old one, so projectiles are
        /// credited to the latest skill.
        /// </summary>
        private static readonly Dictionary<GameObject, SkillWindow> recent = new Dictionary<GameObject, SkillWindow>();
        /// <summary>
        /// Instance IDs of prefabs already dumped, so each prefab is inspected once per session.
        /// </summary>
        private static readonly HashSet<int> inspectedDrifterPrefabs = new HashSet<int>();
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<int> captureSeconds;
        private static ConfigEntry<bool> logRepeatedProjectiles;
        private static ConfigEntry<bool> inspectDrifterProjectile;
        private static int nextWindow;

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool("Debug - Skill Prefabs", "Log Player Skill Projectiles", true,
                "Log projectile prefab and ghost names observed after any player skill activation. Requires Debug Options. Hitscan and non-projectile skills may not fire a projectile.", true);
            captureSeconds = Config.ConfigManager.Bind("Debug - Skill Prefabs", "Skill Prefab Capture Seconds", 5,
                "Log projectiles fired for this many seconds after a skill activation (default 5). Long windows may include unrelated projectiles.", true);
            logRepeatedProjectiles = Config.ConfigManager.BindBool("Debug - Skill Prefabs", "Include Repeated Projectiles", false,
                "Log each projectile fired, even when the same prefab has already been recorded for the current skill. Useful for testing multi-shot skills.", true);
            inspectDrifterProjectile = Config.ConfigManager.BindBool("Debug - Skill Prefabs", "Inspect Drifter Junk Projectile", true,
                "When Drifter fires Cleanup, log the shotgun projectile prefab's components, renderers, child hierarchy, and referenced visual effects once. Requires Debug Options.", true);
            var harmony = new Harmony("quameTia.sybeVia.Debug.SkillPrefabs");
            // Parameter types pick the GenericSkill overload; if it is not found, only a warning
            // is logged and skill windows never open.
            MethodInfo activated = AccessTools.Method(typeof(CharacterBody), "OnSkillActivated", new Type[] { typeof(GenericSkill) });
            if (activated != null) harmony.Patch(activated, postfix: new HarmonyMethod(typeof(SkillPrefabs), nameof(Activated)));
            else RaldaLio.Log.Warning("[Skill Prefabs] Could not hook CharacterBody.OnSkillActivated(GenericSkill).");
            MethodInfo drifterShoot = AccessTools.Method(typeof(EntityStates.Drifter.AimMagicBag), "OnEnter");
            // No warning is logged when this hook is missing; the Drifter dump then comes only
            // from FireProjectile.
            if (drifterShoot != null) harmony.Patch(drifterShoot,
                postfix: new HarmonyMethod(typeof(SkillPrefabs), nameof(DumpDrifterCleanup)));
            MethodInfo fired = AccessTools.Method(typeof(ProjectileManager), "FireProjectile",
                new Type[] { typeof(FireProjectileInfo) });
            // The prefix binds the argument through __0, by position, so the library's parameter
            // name does not matter.
            if (fired != null) harmony.Patch(fired, prefix: new HarmonyMethod(typeof(SkillPrefabs), nameof(FiredProjectile)));
            else RaldaLio.Log.Warning("[Skill Prefabs] Could not hook ProjectileManager.FireProjectile(FireProjectileInfo).");
        }

        /// <summary>
        /// Read at each hook call, so toggling the settings takes effect without a restart.
        /// </summary>
        private static bool Active => Config.ConfigManager.DebugOptionsEnabled && Config.ConfigManager.Get(enabled);

        private static void Activated(CharacterBody __instance, GenericSkill skill)
        {
            if (!Active || !__instance || !__instance.isPlayerControlled || !skill) return;
            var definition = skill.skillDef;
            string skillName = definition ? definition.skillName : "<unknown>";
            // Falls back to "<unknown>" when the skill has no definition or no activation state
            // type.
            string state = definition && definition.activationState.stateType != null
                ? definition.activationState.stateType.FullName : "<unknown>";
            var window = new SkillWindow { Number = ++nextWindow, SkillName = skillName, StateName = state,
                Started = Time.realtimeSinceStartup };
            recent[__instance.gameObject] = window;
            RaldaLio.Log.Info($"[Skill Prefabs] #{window.Number} START body={__instance.name} skill={skillName} state={state}");
        }

        private static void DumpDrifterCleanup(EntityStates.Drifter.AimMagicBag __instance)
        {
            if (!Active || __instance == null || !__instance.characterBody ||
                !__instance.characterBody.isPlayerControlled) return;
            GameObject shot = (GameObject)__instance.shotgunShotPrefab;
            GameObject flash = (GameObject)__instance.shotgunMuzzleFlashPrefab;
            ProjectileController controller = shot ? shot.GetComponent<ProjectileController>() : null;
            GameObject ghost = controller ? controller.ghostPrefab : null;
            // Inspection runs on entering the state, whether or not a shot is fired afterwards.
            InspectDrifterProjectile(shot, "AimMagicBag.shotgunShotPrefab");
            RaldaLio.Log.Info("[Skill Prefabs] DRIFTER AIM MAGIC BAG serialized shotgunShotPrefab=" +
                (shot ? shot.name : "<null>") + " shotgunMuzzleFlashPrefab=" + (flash ? flash.name : "<null>") +
                " ghost=" + (ghost ? ghost.name : "<null>") +
                " projectileController=" + (controller ? "yes" : "no"));
        }

        private static void FiredProjectile(FireProjectileInfo __0)
        {
            if (!Active || !__0.owner) return;
            // The owner may be a child object, so the body is searched on the parent chain as a
            // fallback.
            CharacterBody body = __0.owner.GetComponent<CharacterBody>() ??
                __0.owner.GetComponentInParent<CharacterBody>();
            if (!body || !body.isPlayerControlled) return;
            if (!recent.TryGetValue(body.gameObject, out SkillWindow window)) return;
            float age = Time.realtimeSinceStartup - window.Started;
            // The window is at least one second: a setting of 0 or -3 gives 1 s; with 5, a shot at
            // age 4.9 s is logged and one at 5.1 s is not.
            if (age < 0f || age > Mathf.Max(1, Config.ConfigManager.Get(captureSeconds))) return;

            GameObject prefab = __0.projectilePrefab;
            ProjectileController controller = prefab ? prefab.GetComponent<ProjectileController>() : null;
            GameObject ghost = controller ? controller.ghostPrefab : null;
            InspectDrifterProjectile(prefab, "ProjectileManager.FireProjectile");
            string prefabName = prefab ? prefab.name : "<null>";
            string ghostName = ghost ? ghost.name : "<null>";
            string key = prefabName + "|" + ghostName;
            // Counted before the repeat check: three identical shots log once with count=1, or
            // with repeats enabled log three times with counts 1, 2 and 3.
            window.Projectiles++;
            // HashSet.Add returns false for a key already seen, which drops the repeat.
            if (!Config.ConfigManager.Get(logRepeatedProjectiles) && !window.Seen.Add(key)) return;
            RaldaLio.Log.Info($"[Skill Prefabs] #{window.Number} +{age:F2}s skill={window.SkillName} " +
                $"projectile={prefabName} ghost={ghostName} owner={__0.owner.name} " +
                $"projectileController={(controller ? "yes" : "no")} count={window.Projectiles}");
        }
        private static void InspectDrifterProjectile(GameObject prefab, string source)
        {
            if (!Active || !Config.ConfigManager.Get(inspectDrifterProjectile) || !prefab ||
                prefab.name.IndexOf("DrifterJunkBallette", StringComparison.OrdinalIgnoreCase) < 0) return;
            // Add fails for an ID already inspected, so the dump is not repeated.
            if (!inspectedDrifterPrefabs.Add(prefab.GetInstanceID())) return;
            var report = new StringBuilder(2048);
            report.AppendLine($"[Skill Prefabs] DRIFTER PROJECTILE INSPECTION source={source} prefab={prefab.name} instanceID={prefab.GetInstanceID()}");
            DumpObject(prefab.transform, report, 0);
            RaldaLio.Log.Info(report.ToString());
        }
        private static void DumpObject(Transform transform, StringBuilder report, int depth)
        {
            // Objects deeper than 12 levels are skipped without any note in the report.
            if (!transform || depth > 12) return;
            GameObject go = transform.gameObject;
            // Each depth level indents two spaces; components indent two more and fields four.
            report.Append(' ', depth * 2).Append("Object: ").Append(go.name).Append(" activeSelf=")
                .Append(go.activeSelf).Append(" layer=").Append(go.layer).AppendLine();
            foreach (Component component in go.GetComponents<Component>())
            {
                // A component reference that compares false, such as a missing script, is noted
                // and skipped.
                if (!component)
                {
                    report.Append(' ', depth * 2 + 2).AppendLine("<missing component>");
                    continue;
                }
                report.Append(' ', depth * 2 + 2).Append("Component: ").Append(component.GetType().FullName);
                if (component is Renderer renderer)
                {
                    report.Append(" enabled=").Append(renderer.enabled);
                    Material material = renderer.sharedMaterial;
                    report.Append(" material=").Append(material ? material.name : "<null>");
                }
                if (component is MeshFilter meshFilter) report.Append(" mesh=").Append(meshFilter.sharedMesh ? meshFilter.sharedMesh.name : "<null>");
                if (component is ParticleSystem particle) report.Append(" playing=").Append(particle.isPlaying);
                report.AppendLine();
                // Walks up the type chain until a Unity base type, and DeclaredOnly lists each
                // field only at the type that declares it.
                for (Type type = component.GetType();
                     type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component);
                     type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only fields whose type is a UnityEngine.Object are considered.
                        if (!typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) continue;
                        string name = field.Name;
                        // Keeps only fields whose name mentions ghost, effect, visual, prefab,
                        // tracer or mesh.
                        if (name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("visual", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("tracer", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("mesh", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        try
                        {
                            // A failed read is written into the report instead of stopping the
                            // dump.
                            object value = field.GetValue(component);
                            report.Append(' ', depth * 2 + 4).Append(name).Append(" = ")
                                .AppendLine((value as UnityEngine.Object) ? ((UnityEngine.Object)value).name : "<null>");
                        }
                        catch (Exception exception)
                        {
                            report.Append(' ', depth * 2 + 4).Append(name).Append(" = <read failed: ")
                                .Append(exception.GetType().Name).AppendLine(">");
                        }
                    }
                }
            }
            // Children are dumped recursively, one level deeper each time.
            for (int i = 0; i < transform.childCount; i++) DumpObject(transform.GetChild(i), report, depth + 1);
        }
    }
}
