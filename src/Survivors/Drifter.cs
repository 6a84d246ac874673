/*
 * Reconfigures the Drifter survivor's nine skills, its scrap passive and its base stats by
 * patching game methods with Harmony. Init binds startup switches and, when the master switch is
 * on, defers Load until the game has finished loading. Load finds the body prefab and resolves a
 * skill definition for each enabled skill. It builds a Profile of config entries per skill index
 * 0–8, then Install applies the patches and Apply writes definition fields, re-running Apply
 * whenever effective settings change. At run time, hooks on entity-state methods record the
 * running Drifter state in the thread-static active and overwrite its coefficient fields, so
 * projectile, blast and junk patches fired inside that call know which skill caused them;
 * finalizers restore the earlier context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Config;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RaldaLio;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace Tweaks.Survivors
{
    internal static class Drifter
    {
        /// <summary>
        /// Resolves a full type name against the assembly that defines EntityState, so game types
        /// with no compile-time reference can be reached; yields null for unknown names, which Hook
        /// and Controller treat as "skip".
        /// </summary>
        private static Type GameType(string name) => typeof(EntityState).Assembly.GetType(name);
        /// <summary>
        /// Prefixes the Drifter state namespace, e.g. "Bag.BaggedObject" becomes
        /// "EntityStates.Drifter.Bag.BaggedObject".
        /// </summary>
        private static Type State(string name) => GameType("EntityStates.Drifter." + name);
        /// <summary>
        /// Walks from the runtime type up through each base type, trying a declared field first and
        /// then a property with any getter, public or not. Returns null for a null object or when
        /// no level declares the name.
        /// </summary>
        private static object Read(object obj, string name) { if (obj == null) return null; for (var type = obj.GetType(); type != null; type = type.BaseType) { var field = type.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static); if (field != null) return field.GetValue(obj); var property = type.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static); if (property?.GetGetMethod(true) != null) return property.GetValue(obj, null); } return null; }
        /// <summary>
        /// Looks the field up only through ReflectionTools on the runtime type and converts the
        /// value to the field's type, so an int 4 can land in a float field. With no field it falls
        /// back to a property setter, passing the value unconverted; with neither it does nothing.
        /// </summary>
        private static void Write(object obj, string name, object value) { if (obj == null) return; var field = ReflectionTools.Field(obj.GetType(), name); if (field != null) field.SetValue(obj, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture)); else ReflectionTools.Property(obj.GetType(), name)?.GetSetMethod(true)?.Invoke(obj, new object[] { value }); }
        /// <summary>
        /// Any IConvertible value (int, float, bool) becomes a float; a missing or non-convertible
        /// member yields the fallback, e.g. Number(bag, "baseBreakoutTime", 10f) gives 10 when the
        /// field is absent.
        /// </summary>
        private static float Number(object obj, string name, float fallback = 0f) => Read(obj, name) is IConvertible number ? Convert.ToSingle(number, CultureInfo.InvariantCulture) : fallback;
        /// <summary>
        /// Accepts a GameObject directly or anything exposing a gameObject member, such as a
        /// component.
        /// </summary>
        private static UnityEngine.GameObject Asset(object obj) => obj as UnityEngine.GameObject ?? Read(obj, "gameObject") as UnityEngine.GameObject;
        /// <summary>
        /// Uses Unity's implicit bool on outer, so a destroyed state machine yields null as well as
        /// a null state.
        /// </summary>
        private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// Stays false until Load has set prefab, so every patch that calls it ignores all bodies
        /// before then.
        /// </summary>
        private static bool IsDrifter(CharacterBody body) => body && prefab && body.bodyIndex == prefab.bodyIndex;
        private static float F(Profile p, string key) => ConfigManager.Get(p.Values[key]);
        /// <summary>
        /// Binds the entry in the skill's own config section, recording the vanilla value and
        /// minimum alongside the default.
        /// </summary>
        private static void Float(Profile p, string key, float value, float vanilla, string text, float minimum = 0f) => p.Values[key] = SurvivorSettings.Float(p.Skill.Section, key, value, vanilla, text, minimum);
        private static int I(Profile p, string key) => ConfigManager.Get(p.Ints[key]);
        private static bool B(Profile p, string key) => ConfigManager.Get(p.Bools[key]);
        private static void Int(Profile p, string key, int value, int vanilla, string text, int minimum = 0) => p.Ints[key] = SurvivorSettings.Int(p.Skill.Section, key, value, vanilla, text, minimum);
        private static void Bool(Profile p, string key, bool value, bool vanilla, string text) => p.Bools[key] = SurvivorSettings.Bool(p.Skill.Section, key, value, vanilla, text);
        /// <summary>
        /// Maps a skill definition back to its profile; unknown or destroyed definitions give null,
        /// which callers use to leave foreign skills untouched.
        /// </summary>
        private static Profile Definition(SkillDef def) => def && definitions.TryGetValue(def, out var profile) ? profile : null;
        /// <summary>
        /// Builds an un-entered state instance from the catalog purely to read its default field
        /// values.
        /// </summary>
        private static object Sample(string state) => State(state) == null ? null : EntityStateCatalog.InstantiateState(State(state));
        private static Component Controller(CharacterBody body, string name) => body && GameType(name) != null ? body.GetComponent(GameType(name)) : null;
        /// <summary>
        /// Maps a running state to the profile whose settings govern it, or null when the state
        /// does not belong to a loaded Drifter skill.
        /// </summary>
        private static Profile ForState(EntityState state)
        {
            if (state == null) return null;
            var ns = state.GetType().Namespace ?? ""; var name = state.GetType().Name;
            // Junk cube states run on the cube object rather than on Drifter, so ownership is
            // traced through the cube's projectile controller owner.
            if (ns == "EntityStates.JunkCube")
            {
                var controller = state.outer ? state.outer.GetComponent(GameType("JunkCubeController")) : null;
                var owner = controller is Component component && component.TryGetComponent<ProjectileController>(out var projectile) ? projectile.owner : null;
                return owner && IsDrifter(owner.GetComponent<CharacterBody>()) && profiles.TryGetValue(2, out var profile) ? profile : null;
            }
            if (!IsDrifter(Body(state))) return null;
            // The order of tests matters: "BluntForceTornado" is checked before the "BluntForce"
            // prefix, so it maps to 6 instead of 0. "BluntForceHit2" maps to 0 through the prefix,
            // and other names fall back to their position in States, e.g. "EmptyBag" gives 5. An
            // unmatched name gives -1, which has no profile.
            var index = name == "Cleanup" ? 1 : name == "JunkCube" ? 2 : name == "BaggedObject" || name == "Repossess" || name == "RepossessExit" ? 3 : name == "BluntForceTornado" || name == "TornadoSlam" ? 6 : name.StartsWith("BluntForce", StringComparison.Ordinal) ? 0 : Array.IndexOf(States, name);
            return profiles.TryGetValue(index, out var selected) ? selected : null;
        }
        /// <summary>
        /// Binds only startup-read switches here. Every skill gets a switch even when the master
        /// switch is off, but Load is registered only when the master switch is on.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Drifter changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Drifter stat changes. Restart to apply. Vanilla: False.");
            passiveEnabled = ConfigManager.BindStartupBool("Survivors - 18 Drifter - Trash To Treasure", "Changes Enabled", true, "Enable Trash to Treasure changes. Restart to apply. Vanilla: False.");
            // One switch per entry in Names, each in its own section such as "Survivors - 18
            // Drifter - Cleanup".
            for (var i = 0; i < Names.Length; i++) switches[i] = ConfigManager.BindStartupBool(Root + " - " + Names[i], "Changes Enabled", true, "Enable " + Names[i] + " changes. Restart to apply. Vanilla: False.");
            if (enabled.Value) RoR2Application.onLoad += Load;
        }
        /// <summary>
        /// Any exception from the prefab lookup onward is logged as a warning, and the remaining
        /// steps of loading are abandoned.
        /// </summary>
        private static void Load()
        {
            try
            {
                // Throwing here sends control to the catch, so nothing is patched when the body
                // cannot be found.
                prefab = BodyCatalog.FindBodyPrefab("DrifterBody")?.GetComponent<CharacterBody>();
                if (!prefab) throw new InvalidOperationException("Drifter body was not found.");
                harmony = new Harmony("quameTia.sybeVia.Survivors.Drifter");
                // stats stays null when stat changes are off; BeforeStats checks for that.
                if (statsEnabled.Value) stats = new SurvivorSettings.Stats(StatsRoot, prefab);
                // Collects every variant from every skill family on the body, dropping destroyed
                // and duplicate definitions.
                var defs = prefab.GetComponents<GenericSkill>().Where(s => s.skillFamily).SelectMany(g => g.skillFamily.variants.Select(v => v.skillDef)).Where(d => d).Distinct().ToList();
                // The bag's primary and utility override skills are read from a sample
                // BaggedObject state because they are not listed in the body's skill families.
                var bag = Sample("Bag.BaggedObject"); foreach (var name in new[] { "primaryOverride", "utilityOverride" }) if (Read(bag, name) is SkillDef d && d && !defs.Contains(d)) defs.Add(d);
                // Also adds any catalog definition that activates SuffocateSlam or EmptyBag and is
                // not yet collected.
                foreach (var d in SkillCatalog.allSkillDefs) if (d && d.activationState.stateType != null && (d.activationState.stateType == State("SuffocateSlam") || d.activationState.stateType == State("EmptyBag")) && !defs.Contains(d)) defs.Add(d);
                for (var i = 0; i < Names.Length; i++)
                {
                    if (!switches[i].Value) continue;
                    try
                    {
                        // Prefers a collected definition whose activation state matches. Otherwise
                        // it falls back to any catalog skill whose localized name matches once
                        // non-alphanumerics are stripped and case is ignored, e.g. "TORNADO SLAM!"
                        // and "Tornado Slam" both reduce to "tornadoslam".
                        var def = defs.FirstOrDefault(d => d.activationState.stateType == State(States[i])) ?? SkillCatalog.allSkillDefs.FirstOrDefault(d => d && Regex.Replace(Language.GetString(d.skillNameToken), "[^A-Za-z0-9]", "").Equals(Regex.Replace(Names[i], "[^A-Za-z0-9]", ""), StringComparison.OrdinalIgnoreCase));
                        if (!def) { Log.Warning("Drifter skill unavailable: " + Names[i]); continue; }
                        // The native description is captured before SetDescription overrides the
                        // token, so Description always rewrites the unmodified text.
                        var p = new Profile { Index = i, NativeText = Language.GetString(def.skillDescriptionToken), Skill = new SurvivorSettings.Skill("Survivors - 18 Drifter - " + Names[i], def, def.activationState.stateType, switches[i]) };
                        // The profile enters profiles and definitions only after Bind succeeds. A
                        // skill that throws is therefore absent from both, and every later
                        // profiles.ContainsKey check skips it.
                        Bind(p);
                        p.Skill.Loaded = true;
                        profiles[i] = p;
                        definitions[def] = p;
                        // The description is produced by a callback, so it reflects the current
                        // config each time it is requested.
                        SurvivorSettings.SetDescription(p.Skill, def.skillDescriptionToken, () => Description(p));
                        // Registers extra stat lines and the proc coefficient, using 1 when the
                        // skill has no proc entry.
                        LookingGlassSkillStats.Register(def, () => Extra(p), () => p.Skill.Proc == null ? 1f : ConfigManager.Get(p.Skill.Proc));
                    }
                    catch (Exception e) { Log.Warning("Drifter " + Names[i] + " changes could not be loaded: " + e); }
                }
                // white, green, red and yellow are bound only here. They stay null otherwise, and
                // the stat transpiler that reads them is installed only under the same switch.
                if (passiveEnabled.Value)
                {
                    const string root = "Survivors - 18 Drifter - Trash To Treasure";
                    white = SurvivorSettings.Float(root, "White Scrap Speed Bonus (%)", 6f, 6f, "Movement speed gained per common scrap.");
                    green = SurvivorSettings.Float(root, "Green Scrap Regen Bonus", 3f, 3f, "Health regeneration gained per uncommon scrap.");
                    red = SurvivorSettings.Float(root, "Red Scrap Attack Speed Bonus (%)", 30f, 30f, "Attack speed gained per legendary scrap.");
                    // Bound with a 0–100 range so ScrapCoefficient's 1 - yellow/100 stays between
                    // 0 and 1.
                    yellow = ConfigManager.Bind(root, "Yellow Scrap Cooldown Reduction (%)", 15f, new ConfigDescription("Skill cooldown reduction per boss scrap. Vanilla: 15.", new AcceptableValueRange<float>(0f, 100f)));
                    var locator = prefab.GetComponent<SkillLocator>();
                    SurvivorSettings.SetText(locator.passiveSkill.skillDescriptionToken, PassiveDescription);
                    // Every keyword token on the collected skills whose id contains "RECYCLE" gets
                    // the dynamic Recycle text.
                    foreach (var t in defs.SelectMany(d => d.keywordTokens ?? Array.Empty<string>()).Where(t => t.IndexOf("RECYCLE", StringComparison.OrdinalIgnoreCase) >= 0).Distinct()) SurvivorSettings.SetText(t, RecycleDescription);
                }
                // Patches go in before the first Apply, and Apply is subscribed so later config
                // edits rewrite definition fields again.
                Install(); Apply(); ConfigManager.EffectiveSettingsChanged += Apply;
            }
            catch (Exception e) { Log.Warning("Drifter changes could not be loaded: " + e); }
        }
        /// <summary>
        /// Binds each skill's index-specific entries, reading vanilla values from sample states,
        /// the skill definition or projectile prefabs so that each entry's vanilla value matches
        /// the game.
        /// </summary>
        private static void Bind(Profile p)
        {
            var skill = p.Skill; var index = p.Index;
            var native = skill.Sample;
            skill.Bind(index == 8 ? 20f : index == 6 ? 7f : (float?)null, null, index == 2 ? true : (bool?)null, false, false, false, null, false, 1f);
            // Blunt Force reads its native numbers from the first hit state and Tornado Slam from
            // the TornadoSlam state, instead of from the activation state sample.
            var source = index == 0 ? Sample("BluntForceHit1") : index == 6 ? Sample("TornadoSlam") : native;
            if (index == 1) p.Projectile = Asset(Read(native, "shotgunShotPrefab"));
            if (index == 5) p.Projectile = Asset(Read(native, "projectilePrefab"));
            // Stored as a percentage: a coefficient of 2.5 becomes 250. Cleanup reads its shotgun
            // shot coefficient instead, and a missing field gives 100.
            p.NativeDamage = Number(source, index == 1 ? "shotgunShotDamageCoefficient" : "damageCoefficient", 1f) * 100f;
            // Only indices 0, 1, 2, 4, 5 and 6 bind damage settings. The proc default comes from
            // the projectile prefab's controller when one exists, and otherwise from the source
            // state.
            if (index == 0 || index == 1 || index == 2 || index == 4 || index == 5 || index == 6) skill.BindDamage(p.NativeDamage, index == 4 ? 350f : index == 5 || index == 6 ? 300f : (float?)null, p.Projectile ? Number(p.Projectile.GetComponent<ProjectileController>(), "procCoefficient", 1f) : Number(source, "procCoefficient", 1f), index == 6);
            if (index == 0)
            {
                // NativeThird lets Description find the third-hit percentage in the native text
                // and replace it.
                p.NativeThird = Number(Sample("BluntForceHit3"), "damageCoefficient", 3.5f) * 100f;
                Float(p, "Third Hit Damage (%)", 350f, p.NativeThird, "Damage of the third hit as a percentage of base damage.");
                // The vanilla value is the source state's junkDropChance, or 0 when it has none.
                Float(p, "Junk Drop Chance On Hit (%)", 40f, Number(source, "junkDropChance"), "Chance to drop junk on hit, multiplied by proc coefficient.");
            }
            if (index == 1)
            {
                // NativeCount is the number Description searches for in the text when replacing
                // the debris count.
                p.NativeCount = (int)Number(native, "numShotgunProjectiles");
                Int(p, "Number Of Debris", 4, p.NativeCount, "Number of debris projectiles fired alongside the main projectile.");
                Int(p, "Junk To Bypass Cooldown", 2, (int)Number(skill.Definition, "minimumJunkCost"), "Junk spent to use Cleanup while it is on cooldown.");
                p.Projectile = Asset(Read(native, "shotgunShotPrefab"));
                // The native speed is the midpoint of the state's range, e.g. min 40 and max 60
                // give 50. BeforeProjectile scales each shot by configured/native, which keeps the
                // random spread.
                var speed = (Number(native, "minSpeed") + Number(native, "maxSpeed")) / 2f;
                skill.NativeProjectileSpeed = speed;
                skill.ProjectileSpeed = SurvivorSettings.Float(skill.Section, "Projectile Speed (m/s)", speed, speed, "Average launch speed in metres per second. Keeps the usual speed variation.");
            }
            if (index == 2)
            {
                // A fresh small death state supplies the explosion defaults. NativeThird is reused
                // here to hold the explosion percentage, so Description can match it, e.g.
                // coefficient 8 becomes 800.
                var death = EntityStateCatalog.InstantiateState(GameType("EntityStates.JunkCube.DeathStateSmall"));
                p.NativeThird = Number(death, "explosionDamageCoefficient", 8f) * 100f;
                Float(p, "Explosion Damage (%)", 800f, p.NativeThird, "Cube explosion damage as a percentage of base damage.");
                Int(p, "Junk To Bypass Cooldown", 4, (int)Number(skill.Definition, "minimumJunkCost"), "Junk spent to place a cube while the skill is on cooldown.");
                Bool(p, "Generate Junk From Bagged Cubes", false, true, "Allow breaking a bagged junk cube to generate junk.");
                // AfterCubeLimit turns 0 into int.MaxValue.
                Int(p, "Maximum Active Cubes", 4, 4, "Maximum active cubes per player. Use 0 for unlimited.");
                var radius = Number(death, "explosionRadius", 1f);
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", radius, radius, "Cube explosion radius in metres.");
                // The falloff choice is applied to cube death blasts in BeforeBlast.
                skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre of the explosion. Vanilla: None.");
            }
            if (index == 3)
            {
                var bag = Sample("Bag.BaggedObject");
                // Read by StoreBags, AfterBagSync, AfterAssignPassenger and Restore.
                Bool(p, "Bagged Items Persist", true, false, "Keep the object in the bag when travelling to the next stage. Creatures are not carried between stages.");
                Float(p, "Creature Escape Time", Number(bag, "baseBreakoutTime", 10f), Number(bag, "baseBreakoutTime", 10f), "Base time before a creature attempts to escape, in seconds. Mass and elite status still affect this.", 0.001f);
                // Bound directly into Values with a 0–1000000 range so that F can read it;
                // BeforeBreakout and BeforePlayerExit compare timers against it.
                p.Values["Allied Player Escape Time"] = ConfigManager.Bind(skill.Section, "Allied Player Escape Time", 12f, new ConfigDescription("Seconds before a bagged allied player is released. Use 0 to allow immediate escape. Vanilla: No forced escape; players can leave immediately.", new AcceptableValueRange<float>(0f, 1000000f)));
            }
            if (index == 4)
            {
                // The vanilla hit count comes from the prefab's bag controller, with 3 as
                // fallback; the minimum of 1 keeps at least one hit.
                var controller = Controller(prefab, "RoR2.DrifterBagController");
                Int(p, "Creature Escape Hits", 3, (int)Number(controller, "maxSmacks", 3f), "Bludgeon hits before a surviving bagged creature escapes.", 1);
                // The game counts one junk per hit plus ExtraJunk, so the vanilla value is 1 +
                // ExtraJunk, and BeforeState writes the setting minus one back, e.g. 3 gives
                // ExtraJunk 2.
                Int(p, "Junk Per Hit", 1, 1 + (int)Number(native, "ExtraJunk"), "Junk generated per hit on the bagged object.");
                Int(p, "Bonus Junk When Destroyed", 4, 4, "Additional junk generated when the bagged creature is destroyed.");
            }
            if (index == 5)
            {
                Int(p, "Junk On Landing", 4, 4, "Junk dropped where a thrown monster lands.");
                p.Projectile = Asset(Read(native, "projectilePrefab"));
                // The -1 fallback marks a missing field, so the speed entry is bound only when the
                // state has projectileBaseSpeed; otherwise ProjectileSpeed stays unset and
                // BeforeState skips it.
                var speed = Number(native, "projectileBaseSpeed", -1f);
                if (speed >= 0f) { skill.NativeProjectileSpeed = speed; skill.ProjectileSpeed = SurvivorSettings.Float(skill.Section, "Projectile Speed (m/s)", speed, speed, "Throw speed before object mass is applied, in metres per second."); }
            }
            if (index == 6)
            {
                // The vanilla value is the slam state's coefficient as a percentage, e.g. 9
                // becomes 900.
                Float(p, "Slam Damage (%)", 900f, Number(Sample("BluntForceTornado"), "damageCoefficient", 9f) * 100f, "Finishing slam damage as a percentage of base damage.");
                Bool(p, "Fix Attack Speed Scaling", true, false, "Make attack speed increase the tornado's hit rate.");
                Float(p, "Junk Drop Chance On Hit (%)", 50f, Number(source, "junkDropChance", 50f), "Chance to drop junk on hit, multiplied by proc coefficient.");
                Float(p, "Crit Junk Chance (%)", 100f, 100f, "Chance for a critical hit to generate one additional junk.");
                // Frequency is clamped to at least 0.001 before inverting, e.g. baseFireFrequency
                // 4 gives a 0.25 s interval; BeforeState turns the configured interval back into a
                // frequency.
                var interval = 1f / Math.Max(0.001f, Number(source, "baseFireFrequency", 1f));
                skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", interval, interval, "Seconds between tornado hits before attack speed is applied.", 0.001f);
                skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", Number(source, "baseDuration", 1f), Number(source, "baseDuration", 1f), "Base tornado duration in seconds.", 0.001f);
            }
            if (index == 7 || index == 8)
            {
                Int(p, "Junk Required", index == 7 ? 4 : 8, (int)Number(skill.Definition, "minimumJunkCost"), "Minimum junk needed to use the skill.");
                // A whole number or "All", parsed by UsedJunk. A non-null JunkUsed is what marks a
                // profile as a junk spender for BeforeSkillExecute, BeforeConsume and AfterReady.
                p.JunkUsed = ConfigManager.Bind(skill.Section, "Junk Used", index == 7 ? "All" : "8", "Junk consumed per use. Use a whole number or All. Vanilla: " + SurvivorSettings.Number(Number(skill.Definition, "minimumJunkCost")) + ".");
                if (index == 7)
                {
                    Int(p, "Items Made", 0, 4, "Flat number of temporary items created.");
                    // Feeds SalvageItems: flat 0, per 2 and 9 junk consumed give 4 items.
                    Int(p, "Items Per X Junk Consumed", 2, 0, "Create one additional item per this much junk consumed. Use 0 to disable.");
                    Bool(p, "Usable In Bazaar Or Computation Exchange", false, true, "Allow Salvage in the Bazaar Between Time and Computation Exchange.");
                }
                else
                {
                    // -1 becomes int.MaxValue in BeforeTinkerable.
                    Int(p, "Maximum Rerolls", 2, 2, "Maximum rerolls per interactable. Use -1 for unlimited.", -1);
                    Int(p, "Scrap Made", 1, 1, "Scrap created from a loose item. Printer items create this many temporary items instead.");
                    Int(p, "Temporary Items Made", 1, 1, "Temporary items created from a targeted loose item.");
                    // Tiers follow Downgrade: uncommon becomes common, and legendary or boss
                    // becomes uncommon.
                    Bool(p, "Can Downgrade Scrap", true, false, "Turn scrap into two of the next lower tier. Boss scrap becomes two uncommon scrap. Common scrap is unchanged.");
                    p.Projectile = Asset(Read(native, "projectilePrefab"));
                    if (p.Projectile) skill.BindProjectileSpeed(p.Projectile);
                }
            }
            // Cleanup and Discard projectiles that explode on impact get radius and falloff
            // entries seeded from the prefab's blastRadius; BeforeProjectileStart applies them to
            // each spawned projectile.
            if (p.Projectile && (index == 1 || index == 5) && p.Projectile.GetComponent<ProjectileImpactExplosion>() is { } impact)
            {
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", impact.blastRadius, impact.blastRadius, "Impact radius in metres.");
                skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre of the impact. Vanilla: None.");
            }
        }
        /// <summary>
        /// Throws MissingMethodException when the type or method is absent, which aborts Install
        /// and is logged by Load's catch. Patch methods are looked up by name on this class, so
        /// each name string must match a method below.
        /// </summary>
        private static void Patch(Type type, string name, string prefix = null, string postfix = null, string finalizer = null, string transpiler = null, Type[] args = null)
        {
            var method = type == null ? null : ReflectionTools.Method(type, name, args); if (method == null) throw new MissingMethodException(type?.FullName, name);
            harmony.Patch(method, prefix == null ? null : new HarmonyMethod(typeof(Drifter), prefix), postfix == null ? null : new HarmonyMethod(typeof(Drifter), postfix), transpiler == null ? null : new HarmonyMethod(typeof(Drifter), transpiler), finalizer == null ? null : new HarmonyMethod(typeof(Drifter), finalizer));
        }
        /// <summary>
        /// Wraps each non-static, non-abstract, non-generic method from
        /// ReflectionTools.GetDeclaredMethods, except accessors and any name containing
        /// "Serialize", with BeforeState, AfterState and the EndScope finalizer. The hooks set
        /// stops a method being patched twice when several profiles hook the same type, e.g.
        /// AimThrowableBase for Cleanup and Discard.
        /// </summary>
        private static void Hook(Type type)
        {
            if (type == null) return;
            foreach (var method in ReflectionTools.GetDeclaredMethods(type).Where(m => !m.IsStatic && !m.IsAbstract && !m.ContainsGenericParameters && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_") && !m.Name.Contains("Serialize"))) if (hooks.Add(method)) harmony.Patch(method, new HarmonyMethod(typeof(Drifter), "BeforeState"), new HarmonyMethod(typeof(Drifter), "AfterState"), null, new HarmonyMethod(typeof(Drifter), "EndScope"));
        }
        private static void Install()
        {
            // The stat prefix is needed for either stats or the passive, while the scrap
            // transpiler is added only when the passive is enabled.
            if (stats != null || passiveEnabled.Value) Patch(typeof(CharacterBody), "RecalculateStats", "BeforeStats", null, null, passiveEnabled.Value ? "StatsIL" : null);
            foreach (var profile in profiles.Values) Hook(profile.Skill.StateType);
            if (profiles.ContainsKey(0) || profiles.ContainsKey(2) || profiles.ContainsKey(4) || profiles.ContainsKey(6))
            {
                Hook(typeof(BasicMeleeAttack)); Hook(State("BluntForceBase")); Hook(State("BluntForceHit3"));
                if (profiles.ContainsKey(0)) { Hook(State("BluntForceHit1")); Hook(State("BluntForceHit2")); }
            }
            if (profiles.ContainsKey(1)) Hook(typeof(AimThrowableBase));
            // Every EntityState type in the JunkCube namespace is hooked because cube states run
            // on the cube itself; the cube limit postfix enforces the configured maximum.
            if (profiles.ContainsKey(2)) { foreach (var type in typeof(EntityState).Assembly.GetTypes().Where(t => t.Namespace == "EntityStates.JunkCube" && typeof(EntityState).IsAssignableFrom(t))) Hook(type); Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", null, "AfterCubeLimit"); }
            if (profiles.ContainsKey(3))
            {
                Hook(State("Repossess")); Hook(State("RepossessExit"));
                Hook(State("Bag.BaggedObject"));
                // These patches implement allied-player escape timing and bag persistence; the
                // event subscriptions below queue restores and drop stored objects when a run
                // ends.
                Patch(State("Bag.BaggedObject"), "UpdateBreakoutTimer", "BeforeBreakout");
                Patch(State("Bag.BaggedObject"), "HoldsBreakoutBody", null, "AfterCanBreakout");
                Patch(State("Bag.BaggedObject"), "Breakout", "BeforeTransitBreakout");
                Patch(GameType("RoR2.DrifterBagController"), "HandlePlayerBagExitRequest", "BeforePlayerExit");
                Patch(typeof(SceneExitController), "SetState", "BeforeSceneExit");
                Patch(typeof(Run), "AdvanceStage", "BeforeAdvanceStage");
                Patch(GameType("RoR2.DrifterBagController"), "OnSyncBaggedObject", "BeforeBagSync", "AfterBagSync");
                Patch(GameType("RoR2.DrifterBagController"), "AssignPassenger", null, "AfterAssignPassenger");
                CharacterBody.onBodyStartGlobal += OnBodyStart; Stage.onServerStageBegin += OnStageBegin; Run.onRunDestroyGlobal += CleanupStored;
            }
            // One sprint prefix serves Cleanup, Repossess and Discard; BlocksSprint decides per
            // state.
            if (profiles.ContainsKey(1) || profiles.ContainsKey(3) || profiles.ContainsKey(5)) Patch(typeof(CharacterBody), "set_isSprinting", "BeforeBagSkillSprint");
            if (profiles.ContainsKey(4) || profiles.ContainsKey(2))
            {
                // Both calls set bagAction for the duration of the call (kind 4 for a hit, 40 for
                // an execution), and the shared EndBagDamage finalizer restores the previous value
                // even if the call throws.
                Patch(GameType("RoR2.DrifterBagController"), "CmdDamageBaggedObject", "BeforeBagDamage", null, "EndBagDamage");
                Patch(GameType("RoR2.DrifterBagController"), "ExecuteBody", "BeforeExecuteBody", null, "EndBagDamage");
            }
            if (profiles.ContainsKey(5))
            {
                Hook(typeof(AimThrowableBase));
                Patch(GameType("RoR2.Projectile.ThrownObjectProjectileController"), "ImpactBehavior", "BeforeImpact", null, "EndBagDamage");
            }
            if (profiles.ContainsKey(6))
            {
                Hook(State("TornadoSlam")); Hook(State("BluntForceTornado"));
                // Rewrites the tornado's crit check so that a crit's extra junk is rolled against
                // the configured chance.
                Patch(State("TornadoSlam"), "ModifyOverlapInfo", null, null, null, "CritJunkIL");
            }
            if (profiles.ContainsKey(7))
            {
                Patch(State("Salvage"), "ModifyNextState", null, "AfterSalvageNext");
                Patch(State("Salvage"), "OnSerialize", null, "AfterSalvageSerialize");
                Patch(State("Salvage"), "OnDeserialize", null, "AfterSalvageDeserialize");
                // Salvage item counts travel with the state: chosen at execution, carried across
                // next-state changes, serialized to clients and checked before each drop.
                Patch(State("Salvage"), "DropTempItemServer", "BeforeSalvageDrop");
            }
            if (profiles.ContainsKey(8))
            {
                Hook(typeof(GenericProjectileBaseState)); Patch(GameType("RoR2.Projectile.TinkerProjectile"), "TransmuteTargetObject", "BeforeTransmute");
                Patch(GameType("RoR2.DrifterTracker"), "IsWhitelist", null, "AfterWhitelist");
                Patch(GameType("RoR2.TinkerableObjectAttributes"), "get_IsTinkerable", "BeforeTinkerable", null, "AfterTinkerable");
            }
            if (profiles.Count > 0)
            {
                // Shared patches track the executing skill, readiness, junk spending and
                // projectile or blast adjustments for every loaded profile.
                Patch(GameType("RoR2.Skills.DrifterSkillDef"), "OnExecute", "BeforeSkillExecute", null, "AfterSkillExecute");
                Patch(GameType("RoR2.Skills.DrifterTrackingSkillDef"), "OnExecute", "BeforeSkillExecute", null, "AfterSkillExecute");
                foreach (var def in new[] { "RoR2.Skills.DrifterSkillDef", "RoR2.Skills.DrifterTrackingSkillDef" }) foreach (var name in new[] { "IsReady", "CanExecute" }) Patch(GameType(def), name, null, "AfterReady");
                Patch(GameType("RoR2.JunkController"), "ConsumeJunk", "BeforeConsume");
                Patch(GameType("RoR2.JunkController"), "GenerateJunk", "BeforeGenerateJunk");
                Patch(typeof(ProjectileManager), "FireProjectile", "BeforeProjectile", null, null, null, new[] { typeof(FireProjectileInfo) });
                Patch(typeof(ProjectileController), "Start", "BeforeProjectileStart");
                // Looked up without Patch so that a missing DispatchOnInitialized is tolerated
                // instead of aborting Install.
                var dispatch = ReflectionTools.Method(typeof(ProjectileController), "DispatchOnInitialized");
                if (dispatch != null) harmony.Patch(dispatch, postfix: new HarmonyMethod(typeof(Drifter), "AfterProjectileInitialized"));
                Patch(typeof(BlastAttack), "Fire", "BeforeBlast", null, null, null, Type.EmptyTypes);
            }
        }
        /// <summary>
        /// Re-run on every effective settings change, so each value written here must be derived
        /// afresh from config.
        /// </summary>
        private static void Apply()
        {
            foreach (var p in profiles.Values)
            {
                var skill = p.Skill; skill.ApplyDefinition();
                // Cleanup, Repossess and Discard cancel sprinting when activated, are not
                // interrupted by sprinting, and lose the Agile keyword; BeforeBagSkillSprint keeps
                // sprint off while they run.
                if (p.Index == 1 || p.Index == 3 || p.Index == 5) { skill.Definition.cancelSprintingOnActivation = true; skill.Definition.canceledFromSprinting = false; skill.Definition.forceSprintDuringState = false; skill.SetKeyword("KEYWORD_AGILE", false); }
                if (p.Index == 1 || p.Index == 2) Write(skill.Definition, "minimumJunkCost", I(p, "Junk To Bypass Cooldown"));
                // Salvage and Tinker always require junk to activate, with the minimum taken from
                // "Junk Required".
                if (p.Index == 7 || p.Index == 8) { Write(skill.Definition, "minimumJunkCost", I(p, "Junk Required")); Write(skill.Definition, "requireJunkForActivation", true); }
                if (passiveEnabled.Value) ReplaceKeyword(skill, "RECYCLE", "KEYWORD_MELREVEX_DRIFTER_RECYCLE", RecycleDescription);
            }
            if (passiveEnabled.Value) SurvivorSettings.SetText("KEYWORD_RECYCLE", RecycleDescription);
        }
        /// <summary>
        /// A token matches when its id contains the text, or when its localized text has a
        /// keyword-name style span holding the word, optionally bracketed, such as
        /// "&lt;style=cKeywordName&gt;[Recycle]&lt;/style&gt;". With no match the skill is left
        /// unchanged. Otherwise every match is removed and the replacement token added; when the
        /// replacement id itself contains the match, as in Apply, later runs remove it and add it
        /// again.
        /// </summary>
        private static void ReplaceKeyword(SurvivorSettings.Skill skill, string match, string token, Func<string> description)
        {
            var tokens = skill.Definition.keywordTokens ?? Array.Empty<string>();
            if (!tokens.Any(t => t.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0 || Regex.IsMatch(Language.GetString(t), "<style=cKeywordName>\\s*\\[?\\s*" + Regex.Escape(match) + "\\s*\\]?\\s*</style>", RegexOptions.IgnoreCase))) return;
            skill.Definition.keywordTokens = tokens.Where(t => t.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0 && !Regex.IsMatch(Language.GetString(t), "<style=cKeywordName>\\s*\\[?\\s*" + Regex.Escape(match) + "\\s*\\]?\\s*</style>", RegexOptions.IgnoreCase)).ToArray(); skill.SetKeyword(token, true); SurvivorSettings.SetText(token, description);
        }
        /// <summary>
        /// True only for a state of, or derived from, the aim state of a loaded Cleanup, Repossess
        /// or Discard profile.
        /// </summary>
        private static bool BlocksSprint(EntityState state) { if (state == null) return false; var type = state.GetType(); return profiles.ContainsKey(1) && GameType("EntityStates.Drifter.AimMagicBag")?.IsAssignableFrom(type) == true || profiles.ContainsKey(3) && GameType("EntityStates.Drifter.AimRepossess")?.IsAssignableFrom(type) == true || profiles.ContainsKey(5) && GameType("EntityStates.Drifter.EmptyBag")?.IsAssignableFrom(type) == true; }
        /// <summary>
        /// Runs before the sprint setter and turns a request to start sprinting into false while
        /// any of the body's state machines is in a blocking state.
        /// </summary>
        private static void BeforeBagSkillSprint(CharacterBody __instance, ref bool value) { if (value && IsDrifter(__instance) && __instance.GetComponents<EntityStateMachine>().Any(machine => BlocksSprint(machine.state))) value = false; }
        private static void BeforeStats(CharacterBody __instance) { if (IsDrifter(__instance)) stats?.Apply(__instance); }
        /// <summary>
        /// Only static fields have their old value saved for EndScope to restore; instance fields
        /// belong to the running state and are simply overwritten. Missing fields are ignored, and
        /// values are converted to the field's type.
        /// </summary>
        private static void Set(Scope scope, object obj, string name, object value) { var field = obj == null ? null : ReflectionTools.Field(obj.GetType(), name); if (field == null) return; if (field.IsStatic) scope.Saved.Add(Tuple.Create(field, field.GetValue(null))); field.SetValue(field.IsStatic ? null : obj, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Prefix for every hooked state method. The scope keeps the outer active value so nested
        /// hooked calls unwind correctly, and active becomes null for non-Drifter states so
        /// downstream patches ignore work done inside them.
        /// </summary>
        private static void BeforeState(EntityState __instance, MethodBase __originalMethod, out Scope __state)
        {
            __state = new Scope { Previous = active };
            var p = ForState(__instance); active = p == null ? null : __instance; if (p == null) return; if (BlocksSprint(__instance)) Body(__instance).isSprinting = false;
            var index = p.Index; var name = __instance.GetType().Name; var skill = p.Skill;
            // Per-instance flag set on the first hooked OnEnter. Damage, proc, Discard speed and
            // tornado timing are written only then, while the other fields below are rewritten on
            // every hooked call.
            var firstEntry = __originalMethod.Name == "OnEnter" && !entered.GetOrCreateValue(__instance).Value; if (firstEntry) entered.GetOrCreateValue(__instance).Value = true;
            // Configured percentages become coefficients, e.g. 350 becomes 3.5. The third Blunt
            // Force hit and the tornado's finishing slam use their own percentages in place of the
            // skill's damage.
            if (firstEntry && skill.Damage != null) { var v = ConfigManager.Get(skill.Damage); if (index == 0 && name == "BluntForceHit3") v = F(p, "Third Hit Damage (%)"); if (index == 6 && name == "BluntForceTornado") v = F(p, "Slam Damage (%)"); Set(__state, __instance, index == 1 ? "shotgunShotDamageCoefficient" : "damageCoefficient", v / 100f); Set(__state, __instance, "procCoefficient", ConfigManager.Get(skill.Proc)); }
            if (index == 0) Set(__state, __instance, "junkDropChance", F(p, "Junk Drop Chance On Hit (%)"));
            if (index == 1) Set(__state, __instance, "numShotgunProjectiles", I(p, "Number Of Debris"));
            // Only cube states are matched, because the Junk Cube activation state maps to the
            // same profile.
            if (index == 2 && __instance.GetType().Namespace == "EntityStates.JunkCube") { Set(__state, __instance, "explosionDamageCoefficient", F(p, "Explosion Damage (%)") / 100f); Set(__state, __instance, "explosionProcCoefficient", ConfigManager.Get(skill.Proc)); Set(__state, __instance, "explosionRadius", ConfigManager.Get(skill.Radius)); }
            if (index == 3 && name == "BaggedObject") Set(__state, __instance, "baseBreakoutTime", F(p, "Creature Escape Time"));
            if (index == 4) Set(__state, __instance, "ExtraJunk", I(p, "Junk Per Hit") - 1);
            if (index == 5 && firstEntry && skill.ProjectileSpeed != null) Set(__state, __instance, "projectileBaseSpeed", ConfigManager.Get(skill.ProjectileSpeed));
            // Interval is turned back into frequency, e.g. 0.25 s gives 4; AfterState then
            // recomputes fireFrequency with attack speed.
            if (index == 6) { Set(__state, __instance, "junkDropChance", F(p, "Junk Drop Chance On Hit (%)")); if (firstEntry && name == "TornadoSlam") { Set(__state, __instance, "baseFireFrequency", 1f / ConfigManager.Get(skill.Interval)); Set(__state, __instance, "baseDuration", ConfigManager.Get(skill.Duration)); } }
        }
        private static void AfterState(EntityState __instance, MethodBase __originalMethod)
        {
            var p = ForState(__instance); if (p == null) return; var method = __originalMethod.Name; var name = __instance.GetType().Name;
            // Runs only after TornadoSlam's own OnEnter, not an inherited one, overwriting the
            // frequency the game derived so that TornadoFrequency's attack-speed rule applies.
            if (p.Index == 6 && name == "TornadoSlam" && method == "OnEnter" && __originalMethod.DeclaringType == State("TornadoSlam")) Write(__instance, "fireFrequency", TornadoFrequency(ConfigManager.Get(p.Skill.Interval), Number(__instance, "attackSpeedStat", 1f), B(p, "Fix Attack Speed Scaling")));
            // The item count comes from a record already on this state, from a network read or a
            // carried-over run; failing that, from the plan made at execution; failing that, from
            // current junk. The record is then pinned to the state and the plan dropped. Zero
            // items marks the drop as done so that none spawns.
            if (p.Index == 7 && method == "OnEnter") { if (!salvageStates.TryGetValue(__instance, out var run) && !salvagePlans.TryGetValue(Body(__instance), out run)) run = new SalvageRun { Items = SalvageItems(I(p, "Items Made"), I(p, "Items Per X Junk Consumed"), UsedJunk(ConfigManager.Get(p.JunkUsed), Junk(Body(__instance)))) }; if (!salvageStates.TryGetValue(__instance, out _)) { salvageStates.Add(__instance, run); salvagePlans.Remove(Body(__instance)); } Write(__instance, "itemsToDrop", run.Items); if (run.Items == 0) Write(__instance, "droppedItemServer", true); }
        }
        /// <summary>
        /// Restores saved static fields newest-first, so a field set twice ends at its earliest
        /// value, then restores active; the exception passes through unchanged.
        /// </summary>
        private static Exception EndScope(Exception __exception, Scope __state) { if (__state != null) { for (var i = __state.Saved.Count - 1; i >= 0; i--) __state.Saved[i].Item1.SetValue(null, __state.Saved[i].Item2); active = __state.Previous; } return __exception; }
        /// <summary>
        /// "All" spends every available junk; a number is clamped to 0..available; anything
        /// unparsable spends 0. E.g. "8" with 5 available gives 5, and "All" with 12 gives 12.
        /// </summary>
        internal static int UsedJunk(string value, int available) => string.Equals(value?.Trim(), "All", StringComparison.OrdinalIgnoreCase) ? Math.Max(0, available) : int.TryParse(value, out var result) ? Math.Min(Math.Max(result, 0), Math.Max(available, 0)) : 0;
        /// <summary>
        /// Flat items plus one per full "per" junk: flat 1, per 3 and 10 consumed give 1 + 3 = 4;
        /// per ≤ 0 adds nothing.
        /// </summary>
        internal static int SalvageItems(int flat, int per, int consumed) => Math.Max(0, flat) + (per <= 0 ? 0 : Math.Max(0, consumed) / per);
        /// <summary>
        /// With the fix, attack speed raises the hit rate: interval 0.25 and attack speed 2 give 8
        /// hits per second. Without it the same inputs give 1/(0.25×2) = 2.
        /// </summary>
        internal static float TornadoFrequency(float interval, float attackSpeed, bool fix) => fix ? Math.Max(0.001f, attackSpeed) / Math.Max(0.001f, interval) : 1f / (Math.Max(0.001f, interval) * Math.Max(0.001f, attackSpeed));
        private static int Junk(CharacterBody body) => body && body.inventory ? body.inventory.GetItemCountEffective(RoR2.DLC3Content.Items.Junk) : 0;
        /// <summary>
        /// Saves the outer executing profile and cost so nested executions unwind. For junk
        /// spenders it fixes the cost from the junk held at execution; for Salvage it also replaces
        /// the body's plan with the item count for that cost.
        /// </summary>
        private static void BeforeSkillExecute(SkillDef __instance, GenericSkill __0, out Execution __state)
        {
            __state = new Execution { Previous = executing, PreviousCost = junkCost };
            executing = Definition(__instance);
            if (executing?.JunkUsed == null) return;
            junkCost = UsedJunk(ConfigManager.Get(executing.JunkUsed), Junk(__0.characterBody));
            if (executing.Index == 7) { salvagePlans.Remove(__0.characterBody); salvagePlans.Add(__0.characterBody, new SalvageRun { Items = SalvageItems(I(executing, "Items Made"), I(executing, "Items Per X Junk Consumed"), junkCost) }); }
        }
        private static Exception AfterSkillExecute(Execution __state, Exception __exception) { if (__state != null) { executing = __state.Previous; junkCost = __state.PreviousCost; } return __exception; }
        /// <summary>
        /// Replaces the first argument of ConsumeJunk with the cost fixed at execution, but only
        /// while a junk-spending skill is executing.
        /// </summary>
        private static void BeforeConsume(ref int __0) { if (executing?.JunkUsed != null) __0 = junkCost; }
        /// <summary>
        /// Can only turn a ready skill into an unready one. The requirement is the larger of "Junk
        /// Required" and a numeric "Junk Used", e.g. 8 and "10" need 10 junk. Salvage is also
        /// refused in shop scenes unless allowed.
        /// </summary>
        private static void AfterReady(SkillDef __instance, GenericSkill __0, ref bool __result)
        {
            var p = Definition(__instance); if (p?.JunkUsed == null || !__result) return;
            var required = I(p, "Junk Required"); if (!string.Equals(ConfigManager.Get(p.JunkUsed)?.Trim(), "All", StringComparison.OrdinalIgnoreCase) && int.TryParse(ConfigManager.Get(p.JunkUsed), out var configured)) required = Math.Max(required, configured);
            if (Junk(__0.characterBody) < required || p.Index == 7 && !B(p, "Usable In Bazaar Or Computation Exchange") && IsShop()) __result = false;
        }
        /// <summary>
        /// Joins the scene's cached name, name token and English name (via the two-argument
        /// GetString when it exists, else the current language), keeps only letters in lower case,
        /// and looks for the shop names.
        /// </summary>
        private static bool IsShop()
        {
            var scene = SceneInfo.instance ? SceneInfo.instance.sceneDef : null;
            if (!scene) return false; var language = ReflectionTools.Method(typeof(Language), "GetString", new[] { typeof(string), typeof(string) });
            var text = language?.Invoke(null, new object[] { scene.nameToken, "en" }) as string ?? Language.GetString(scene.nameToken);
            var compact = Regex.Replace(scene.cachedName + " " + scene.nameToken + " " + text, "[^A-Za-z]", "").ToLowerInvariant();
            return compact.Contains("bazaar") || compact.Contains("computationexchange") || compact.Contains("computationalexchange");
        }
        /// <summary>
        /// When Salvage moves to another Salvage state, the item count follows it.
        /// </summary>
        private static void AfterSalvageNext(EntityState __instance, EntityState __0) { if (__0 != null && __0.GetType() == State("Salvage") && salvageStates.TryGetValue(__instance, out var run)) { salvageStates.Remove(__0); salvageStates.Add(__0, run); } }
        /// <summary>
        /// Appends the item count after the native data, writing 0 when there is no record;
        /// AfterSalvageDeserialize must read exactly one int in the same position.
        /// </summary>
        private static void AfterSalvageSerialize(EntityState __instance, NetworkWriter __0) { if (salvageStates.TryGetValue(__instance, out var run)) ReflectionTools.Method(typeof(NetworkWriter), "Write", new[] { typeof(int) }).Invoke(__0, new object[] { run.Items }); else ReflectionTools.Method(typeof(NetworkWriter), "Write", new[] { typeof(int) }).Invoke(__0, new object[] { 0 }); }
        /// <summary>
        /// The received count, clamped to at least 0, replaces any local record so AfterState uses
        /// the sender's number.
        /// </summary>
        private static void AfterSalvageDeserialize(EntityState __instance, NetworkReader __0) { var items = (int)ReflectionTools.Method(typeof(NetworkReader), "ReadInt32", Type.EmptyTypes).Invoke(__0, null); salvageStates.Remove(__instance); salvageStates.Add(__instance, new SalvageRun { Items = Math.Max(0, items) }); }
        /// <summary>
        /// Skips the native drop only when a record exists with zero items; with no record the game
        /// behaves as usual.
        /// </summary>
        private static bool BeforeSalvageDrop(EntityState __instance) => !salvageStates.TryGetValue(__instance, out var run) || run.Items > 0;
        /// <summary>
        /// Pushes a kind-4 bag action that links back to the previous one for EndBagDamage to
        /// restore, and writes the configured hit count into the controller before the hit is
        /// processed.
        /// </summary>
        private static void BeforeBagDamage(Component __instance, out object __state) { __state = bagAction; if (!IsDrifter(__instance.GetComponent<CharacterBody>())) return; bagAction = new BagAction { Controller = __instance, Kind = 4, Previous = __state }; if (profiles.TryGetValue(4, out var p)) Write(__instance, "maxSmacks", I(p, "Creature Escape Hits")); }
        private static void BeforeExecuteBody(Component __instance, out object __state) { __state = bagAction; if (IsDrifter(__instance.GetComponent<CharacterBody>())) bagAction = new BagAction { Controller = __instance, Kind = 40, Previous = __state }; }
        /// <summary>
        /// Only impacts of projectiles owned by a Drifter push a kind-5 action.
        /// </summary>
        private static void BeforeImpact(Component __instance, out object __state) { __state = bagAction; var controller = __instance.GetComponent<ProjectileController>(); if (controller && controller.owner && IsDrifter(controller.owner.GetComponent<CharacterBody>())) bagAction = new BagAction { Controller = __instance, Kind = 5, Previous = __state }; }
        private static Exception EndBagDamage(object __state, Exception __exception) { bagAction = __state; return __exception; }
        private static bool CubeInBag(object controller) => Read(controller, "baggedObject") is UnityEngine.GameObject gameObject && gameObject && gameObject.GetComponent(GameType("JunkCubeController")) != null;
        /// <summary>
        /// Prefix on junk generation: returning false cancels it, and the second argument is the
        /// amount. Bag context comes from the active state and the current bag action.
        /// </summary>
        private static bool BeforeGenerateJunk(Component __instance, ref int __1)
        {
            // A hit or execution supplies its own controller; otherwise the body's bag controller
            // is checked.
            if (!IsDrifter(__instance.GetComponent<CharacterBody>())) return true; var p = ForState(active); var action = bagAction as BagAction; var controller = action?.Kind == 4 || action?.Kind == 40 ? action.Controller : Controller(__instance.GetComponent<CharacterBody>(), "RoR2.DrifterBagController");
            var skill = __instance.GetComponent<SkillLocator>()?.primary?.skillDef; var childSlam = skill && skill.activationState.stateType == State("SuffocateSlam");
            // With bagged-cube junk disabled, a cube in the bag produces nothing from bag hits,
            // executions, the Bludgeon state, or an action-free call while the primary is
            // SuffocateSlam.
            if (profiles.TryGetValue(2, out var cube) && !B(cube, "Generate Junk From Bagged Cubes") && (action?.Kind == 4 || action?.Kind == 40 || p?.Index == 4 || action == null && childSlam) && CubeInBag(controller)) return false;
            if (action?.Kind == 5 && profiles.TryGetValue(5, out var discard)) __1 = I(discard, "Junk On Landing");
            // An execution, or a hit that finds durability at or below 1, replaces the amount with
            // the bonus for destroying the bagged creature.
            if (profiles.TryGetValue(4, out var bag) && ((action?.Kind == 40) || action?.Kind == 4 && Read(action.Controller, "baggedAttributes") is object attributes && Number(attributes, "durability") <= 1f)) __1 = I(bag, "Bonus Junk When Destroyed");
            // A configured amount of 0 cancels generation instead of generating nothing.
            return __1 > 0;
        }
        /// <summary>
        /// The slot is identified by its enum name; 0 means unlimited.
        /// </summary>
        private static void AfterCubeLimit(CharacterMaster __instance, DeployableSlot __0, ref int __result) { if (__0.ToString() != "DrifterJunkCube" || !IsDrifter(__instance.GetBody())) return; var limit = I(profiles[2], "Maximum Active Cubes"); __result = limit == 0 ? int.MaxValue : limit; }
        /// <summary>
        /// Reports an allied player in the bag as a breakout body, so the timer path below handles
        /// them.
        /// </summary>
        private static void AfterCanBreakout(EntityState __instance, ref bool __result) { if (__result || ForState(__instance)?.Index != 3 || !(Read(__instance, "targetBody") is CharacterBody target)) return; if (target && target.isPlayerControlled && target.teamComponent.teamIndex == Body(__instance).teamComponent.teamIndex) __result = true; }
        /// <summary>
        /// Replaces the breakout timer update for allied players only. Each call adds one fixed
        /// step, and once the allied escape time is reached on the authority it breaks out and
        /// returns the machine to its main state. Creatures fall through to the native timer.
        /// </summary>
        private static bool BeforeBreakout(EntityState __instance)
        {
            if (ForState(__instance)?.Index != 3) return true;
            if (!(Read(__instance, "targetBody") is CharacterBody target) || !target.isPlayerControlled || target.teamComponent.teamIndex != Body(__instance).teamComponent.teamIndex) return true;
            var timer = Number(__instance, "breakoutTimer") + UnityEngine.Time.fixedDeltaTime; Write(__instance, "breakoutTimer", timer);
            if (timer >= F(profiles[3], "Allied Player Escape Time") && (bool)(Read(__instance, "isAuthority") ?? false)) { ReflectionTools.Method(__instance.GetType(), "Breakout").Invoke(__instance, null); __instance.outer.SetNextStateToMain(); }
            return false;
        }
        /// <summary>
        /// Refuses an allied player's exit request until the Bag machine's state has lasted the
        /// allied escape time, e.g. 5 s into a 12 s limit the nullable result is set false and the
        /// original is skipped.
        /// </summary>
        private static bool BeforePlayerExit(Component __instance, UnityEngine.GameObject __0, ref bool? __1)
        {
            var body = __instance.GetComponent<CharacterBody>(); if (!IsDrifter(body) || !__0) return true; var target = __0.GetComponent<CharacterBody>();
            if (!target || target.teamComponent.teamIndex != body.teamComponent.teamIndex) return true;
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Bag"); if (machine && Number(machine.state, "fixedAge") < F(profiles[3], "Allied Player Escape Time")) { __1 = false; return false; }
            return true;
        }
        /// <summary>
        /// Cleanup scales the speed override by configured/native, e.g. 75 over a native 50
        /// multiplies it by 1.5; Tinker hands the override to the skill's LaunchSpeed.
        /// </summary>
        private static void BeforeProjectile(ref FireProjectileInfo __0) { var p = ForState(active); if (p == null) return; if (p.Index == 1 && p.Skill.ProjectileSpeed != null && p.Skill.NativeProjectileSpeed > 0f) __0.speedOverride *= ConfigManager.Get(p.Skill.ProjectileSpeed) / p.Skill.NativeProjectileSpeed; else if (p.Index == 8 && p.Skill.ProjectileSpeed != null) __0.speedOverride = p.Skill.LaunchSpeed(__0.speedOverride); }
        /// <summary>
        /// Tags the projectile while active is still the firing state, so BeforeProjectileStart can
        /// find its profile later.
        /// </summary>
        private static void AfterProjectileInitialized(ProjectileController __instance) { var p = ForState(active); if (p != null && (p.Index == 1 || p.Index == 5 || p.Index == 8)) shots.GetOrCreateValue(__instance).Profile = p; BeforeProjectileStart(__instance); }
        /// <summary>
        /// A tagged profile is used first. Otherwise the projectile is matched by the prefab name
        /// plus "(Clone)" or by catalog index, with a fallback of -2 so an unreadable index never
        /// matches. Applied ensures settings land once even though both Start and
        /// DispatchOnInitialized lead here.
        /// </summary>
        private static void BeforeProjectileStart(ProjectileController __instance)
        {
            if (!__instance || !__instance.owner || !IsDrifter(__instance.owner.GetComponent<CharacterBody>())) return;
            var shot = shots.GetOrCreateValue(__instance); var p = shot.Profile ?? profiles.Values.FirstOrDefault(x => x.Projectile && (x.Projectile.name + "(Clone)" == __instance.gameObject.name || __instance.catalogIndex >= 0 && __instance.catalogIndex == Number(x.Projectile.GetComponent<ProjectileController>(), "catalogIndex", -2f)));
            if (p == null || shot.Applied) return; shot.Applied = true; shot.Profile = p; if (p.Skill.Proc != null) __instance.procCoefficient = ConfigManager.Get(p.Skill.Proc);
            if (__instance.GetComponent<ProjectileImpactExplosion>() is ProjectileImpactExplosion impact && impact) { if (p.Skill.Radius != null) impact.SetExplosionRadius(ConfigManager.Get(p.Skill.Radius)); if (p.Skill.Area != null) impact.falloffModel = Area(ConfigManager.Get(p.Skill.Area)); }
        }
        /// <summary>
        /// Cube death blasts get damage recomputed from the attacker's damage times the configured
        /// percentage, plus the chosen falloff. Other cube blasts are scaled by configured/native
        /// damage, e.g. 250 over 200 gives ×1.25.
        /// </summary>
        private static void BeforeBlast(BlastAttack __instance)
        {
            var p = ForState(active); if (p?.Index != 2 || active.GetType().Namespace != "EntityStates.JunkCube") return;
            if (active.GetType().Name.StartsWith("DeathState", StringComparison.Ordinal)) { var body = __instance.attacker ? __instance.attacker.GetComponent<CharacterBody>() : null; if (body) __instance.baseDamage = body.damage * F(p, "Explosion Damage (%)") / 100f; if (p.Skill.Area != null) __instance.falloffModel = Area(ConfigManager.Get(p.Skill.Area)); }
            else if (p.NativeDamage > 0f) __instance.baseDamage *= ConfigManager.Get(p.Skill.Damage) / p.NativeDamage;
        }
        /// <summary>
        /// Any unlisted value maps to no falloff.
        /// </summary>
        private static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff v) => v == SurvivorSettings.AreaFalloff.Linear ? BlastAttack.FalloffModel.Linear : v == SurvivorSettings.AreaFalloff.SweetSpot ? BlastAttack.FalloffModel.SweetSpot : v == SurvivorSettings.AreaFalloff.HalfLinear ? BlastAttack.FalloffModel.HalfLinear : v == SurvivorSettings.AreaFalloff.QuarterLinear ? BlastAttack.FalloffModel.QuarterLinear : BlastAttack.FalloffModel.None;
        /// <summary>
        /// Server-side replacement of Tinker's transmute for loose pickups owned by a Drifter's
        /// projectile; returning false skips the game's version. Interactables, with tinkerable
        /// attributes, go through unchanged.
        /// </summary>
        private static bool BeforeTransmute(Component __instance, UnityEngine.GameObject __0)
        {
            if (!NetworkServer.active || !__0) return true; var projectile = __instance.GetComponent<ProjectileController>(); if (!projectile || !projectile.owner || !IsDrifter(projectile.owner.GetComponent<CharacterBody>())) return true;
            var pickup = __0.GetComponent<GenericPickupController>(); if (!pickup || __0.GetComponent(GameType("RoR2.TinkerableObjectAttributes"))) return true;
            // The projectile's tinkeredObjects list stops one projectile from transmuting the same
            // pickup twice.
            var transformed = Read(__instance, "tinkeredObjects") as System.Collections.IList; if (transformed != null && transformed.Contains(__0)) return false; var tracker = Read(__instance, "ownerTracker"); if (tracker == null) return true;
            if (!(bool)ReflectionTools.Method(tracker.GetType(), "IsWhitelist").Invoke(tracker, new object[] { pickup.pickup })) return false;
            var item = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex).itemIndex); if (!item) return false; var p = profiles[8]; if (transformed != null) transformed.Add(__0);
            var position = __0.transform.position;
            var downgrade = Downgrade(item.itemIndex);
            // Downgradable scrap becomes two droplets of the lower tier and skips the scrap and
            // temporary item path.
            if (downgrade != ItemIndex.None && B(p, "Can Downgrade Scrap")) { for (var i = 0; i < 2; i++) Drop(new UniquePickup(PickupCatalog.FindPickupIndex(downgrade)), position, i, __instance.transform.forward); }
            else
            {
                var scrap = I(p, "Scrap Made"); var temp = I(p, "Temporary Items Made");
                // Duplicated pickups make no scrap; their scrap count is added to the temporary
                // items instead.
                if (!pickup.Duplicated) for (var i = 0; i < scrap; i++) Drop(new UniquePickup(PickupCatalog.FindScrapIndexForItemTier(item.tier)), position, i, __instance.transform.forward); else temp += scrap;
                var result = pickup.pickup;
                // Items not on the printer blacklist are rolled into a temporary item; a failed
                // roll gives an invalid pickup, so no temporary items drop. Blacklisted items keep
                // their own pickup.
                if (!item.ContainsTag(ItemTag.PrinterBlacklist)) { var roll = RoR2.Util.RollTemporaryItemFromItemIndex(item.itemIndex); result = roll != ItemIndex.None ? new UniquePickup(PickupCatalog.FindPickupIndex(roll)) : default; }
                result.decayValue = 1f;
                if (result.isValid) for (var i = 0; i < temp; i++) Drop(result, position, i, __instance.transform.forward);
            }
            if (Read(__instance, "effectPrefab") is UnityEngine.GameObject effect && effect) EffectManager.SimpleEffect(effect, position, Quaternion.identity, true);
            // The original pickup is destroyed and the game's transmute is skipped.
            UnityEngine.Object.Destroy(__0); return false;
        }
        /// <summary>
        /// Droplets fan out by 137.5° steps around the vertical: index 0 launches along forward,
        /// index 1 rotated by 137.5°. Each gets 3 units of horizontal and 5 of upward velocity.
        /// </summary>
        private static void Drop(UniquePickup pickup, Vector3 pos, int index, Vector3 forward) => PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = pos }, pos, Quaternion.AngleAxis(index * 137.5f, Vector3.up) * forward * 3f + Vector3.up * 5f);
        /// <summary>
        /// Only uncommon, legendary and boss scrap have a lower tier; common scrap and all other
        /// items give None.
        /// </summary>
        private static ItemIndex Downgrade(ItemIndex item) => item == RoR2Content.Items.ScrapGreen.itemIndex ? RoR2Content.Items.ScrapWhite.itemIndex : item == RoR2Content.Items.ScrapRed.itemIndex || item == RoR2Content.Items.ScrapYellow.itemIndex ? RoR2Content.Items.ScrapGreen.itemIndex : ItemIndex.None;
        /// <summary>
        /// Widens the tracker's whitelist to downgradable scrap that is neither temporary nor
        /// rental.
        /// </summary>
        private static void AfterWhitelist(Component __instance, UniquePickup __0, ref bool __result) { if (!__result && B(profiles[8], "Can Downgrade Scrap") && IsDrifter(__instance.GetComponent<CharacterBody>()) && !__0.isTempItem && !(bool)(SurvivorSettings.Read(__0, "isRental") ?? false)) __result = Downgrade(PickupCatalog.GetPickupDef(__0.pickupIndex)?.itemIndex ?? ItemIndex.None) != ItemIndex.None; }
        /// <summary>
        /// Raises maxTinkers only for the duration of the IsTinkerable getter (-1 meaning
        /// int.MaxValue); AfterTinkerable puts the saved value back even if the getter throws.
        /// </summary>
        private static void BeforeTinkerable(object __instance, out int __state) { __state = (int)Number(__instance, "maxTinkers", 2f); var limit = I(profiles[8], "Maximum Rerolls"); Write(__instance, "maxTinkers", limit < 0 ? int.MaxValue : limit); }
        private static Exception AfterTinkerable(object __instance, int __state, Exception __exception) { Write(__instance, "maxTinkers", __state); return __exception; }
        /// <summary>
        /// Objects with no body are carryable; player-controlled bodies and bodies with a master
        /// are not; other bodies only when masterless or flagged by overrideBody.
        /// </summary>
        private static bool IsCarryableObject(UnityEngine.GameObject obj) { if (!obj) return false; var body = obj.GetComponent<CharacterBody>(); if (!body) return true; if (body.isPlayerControlled || body.master) return false; var attributes = obj.GetComponent(GameType("RoR2.SpecialObjectAttributes")); return Read(attributes, "overrideBody") is true || (body.bodyFlags & CharacterBody.BodyFlags.Masterless) != 0; }
        /// <summary>
        /// Detaching and marking DontDestroyOnLoad keeps the object alive through the scene change.
        /// </summary>
        private static void MarkPersistent(UnityEngine.GameObject obj) { if (!IsCarryableObject(obj)) return; obj.transform.SetParent(null, true); UnityEngine.Object.DontDestroyOnLoad(obj); }
        /// <summary>
        /// Suppresses breakout while the target is frozen in transit.
        /// </summary>
        private static bool BeforeTransitBreakout(EntityState __instance) { var target = Read(__instance, "targetObject") as UnityEngine.GameObject; return !target || !target.TryGetComponent<TransitObject>(out var transit) || !transit.InTransit; }
        private static void BeforeBagSync(Component __instance, out UnityEngine.GameObject __state) => __state = Read(__instance, "baggedObject") as UnityEngine.GameObject;
        /// <summary>
        /// The newly bagged object is made persistent. On the server, a carryable object that has
        /// just left the bag and is not being stored is moved back into the active scene, so it
        /// unloads with that scene again.
        /// </summary>
        private static void AfterBagSync(Component __instance, UnityEngine.GameObject __0, UnityEngine.GameObject __state) { var body = __instance.GetComponent<CharacterBody>(); if (!IsDrifter(body) || !B(profiles[3], "Bagged Items Persist")) return; if (__0) MarkPersistent(__0); if (NetworkServer.active && IsCarryableObject(__state) && __state != __0 && !carried.Values.Any(item => item.Object == __state)) ReturnToScene(__state); }
        private static void AfterAssignPassenger(Component __instance, UnityEngine.GameObject __0) { var body = __instance.GetComponent<CharacterBody>(); if (IsDrifter(body) && B(profiles[3], "Bagged Items Persist") && (Read(__instance, "baggedObject") as UnityEngine.GameObject) == __0) MarkPersistent(__0); }
        private static void ReturnToScene(UnityEngine.GameObject obj) { if (!obj) return; var scene = SceneManager.GetActiveScene(); if (!scene.IsValid() || !scene.isLoaded) return; obj.transform.SetParent(null, true); SceneManager.MoveGameObjectToScene(obj, scene); }
        private static void BeforeSceneExit(SceneExitController.ExitState __0) { if (__0 == SceneExitController.ExitState.TeleportOut) StoreBags(); }
        private static void BeforeAdvanceStage() => StoreBags();
        /// <summary>
        /// Runs on the server when a stage ends, storing at most one object per Drifter master.
        /// </summary>
        private static void StoreBags()
        {
            if (!NetworkServer.active || !B(profiles[3], "Bagged Items Persist")) return;
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray()) if (IsDrifter(body) && body.master && !carried.ContainsKey(body.master))
            {
                var controller = Controller(body, "RoR2.DrifterBagController"); var obj = Read(controller, "baggedObject") as UnityEngine.GameObject; if (!IsCarryableObject(obj)) continue;
                // OriginScene lets Restore wait until a different scene is active before placing
                // the object.
                carried[body.master] = new StoredBag { Object = obj, OriginScene = SceneManager.GetActiveScene().handle }; MarkPersistent(obj);
                // The passenger is ejected, the controller reset and the Bag machine returned to
                // main, so the object leaves the bag before it is frozen.
                if (Read(controller, "vehicleSeat") is Component seat && seat) ReflectionTools.Method(seat.GetType(), "EjectPassenger", Type.EmptyTypes).Invoke(seat, null);
                ReflectionTools.Method(controller.GetType(), "ResetBaggedObject").Invoke(controller, null);
                var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Bag"); if (machine) machine.SetNextStateToMain(); MarkPersistent(obj);
                // Freezing hides the object and disables its colliders and physics until Restore
                // thaws it.
                var transit = obj.GetComponent<TransitObject>() ?? obj.AddComponent<TransitObject>(); transit.Freeze(); Log.Info("Drifter: stored " + obj.name + " for the next stage.");
            }
        }
        /// <summary>
        /// Adds the retry component once per body, and only for masters that have something stored.
        /// </summary>
        private static void QueueRestore(CharacterBody body) { if (body && body.master && carried.ContainsKey(body.master) && !body.GetComponent<RestoreBag>()) body.gameObject.AddComponent<RestoreBag>(); }
        private static void OnBodyStart(CharacterBody body) { if (NetworkServer.active) QueueRestore(body); }
        /// <summary>
        /// Drops entries whose master or object is gone, destroying an orphaned object, and queues
        /// a restore for the rest.
        /// </summary>
        private static void OnStageBegin(Stage stage) { if (!NetworkServer.active) return; foreach (var pair in carried.ToArray()) { if (!pair.Key || !pair.Value.Object) { if (pair.Key && !pair.Value.Object) Log.Warning("Drifter: the stored object was destroyed during stage travel."); if (pair.Value.Object) UnityEngine.Object.Destroy(pair.Value.Object); carried.Remove(pair.Key); continue; } QueueRestore(pair.Key.GetBody()); } }
        /// <summary>
        /// True means finished (the RestoreBag component removes itself); false means try again
        /// next fixed update.
        /// </summary>
        private static bool Restore(CharacterBody body)
        {
            if (!body || !body.master || !carried.TryGetValue(body.master, out var stored)) return true;
            var obj = stored.Object; if (!obj) { carried.Remove(body.master); Log.Warning("Drifter: the stored object was destroyed during stage travel."); return true; }
            // Waits while the old scene is still active or the body is not alive.
            var scene = SceneManager.GetActiveScene(); if (!scene.IsValid() || !scene.isLoaded || scene.handle == stored.OriginScene || !body.healthComponent || !body.healthComponent.alive) return false;
            // Placement happens once: move to the body, re-own a junk cube to the new body, and
            // thaw.
            if (!stored.Placed) { obj.transform.position = body.corePosition; if (obj.TryGetComponent<ProjectileController>(out var projectile) && obj.GetComponent(GameType("JunkCubeController"))) projectile.Networkowner = body.gameObject; obj.GetComponent<TransitObject>()?.Thaw(); stored.Placed = true; }
            // If the body is no longer a Drifter or persistence was turned off, the object is
            // simply released beside the player.
            if (!IsDrifter(body) || !B(profiles[3], "Bagged Items Persist")) { ReleaseStored(body); return true; }
            var controller = Controller(body, "RoR2.DrifterBagController"); if (!controller || !EntityStateMachine.FindByCustomName(body.gameObject, "Bag")) return false;
            // Success is detected when the controller holds the stored object; if something else
            // is already bagged, the stored object is released.
            var current = Read(controller, "baggedObject") as UnityEngine.GameObject; if (current == obj) { carried.Remove(body.master); Log.Info("Drifter: restored " + obj.name + " to the bag."); return true; } if (current) { ReleaseStored(body); return true; }
            // Asks the controller to bag the object at most once per second of unscaled time.
            if (Time.unscaledTime >= stored.NextRequest) { stored.NextRequest = Time.unscaledTime + 1f; ReflectionTools.Method(controller.GetType(), "AssignPassengerAndBaggedStateExternally").Invoke(controller, new object[] { obj }); }
            return false;
        }
        /// <summary>
        /// Places the object at the player, thaws it and returns it to the active scene before
        /// forgetting it.
        /// </summary>
        private static void ReleaseStored(CharacterBody body) { if (!body || !body.master || !carried.TryGetValue(body.master, out var stored)) return; if (stored.Object) { stored.Object.transform.position = body.corePosition; stored.Object.GetComponent<TransitObject>()?.Thaw(); ReturnToScene(stored.Object); Log.Warning("Drifter: could not restore the stored object to the bag; released it beside the player."); } carried.Remove(body.master); }
        /// <summary>
        /// When the run ends, every stored object is destroyed and the table cleared.
        /// </summary>
        private static void CleanupStored(Run run) { foreach (var stored in carried.Values) if (stored.Object) UnityEngine.Object.Destroy(stored.Object); carried.Clear(); }
        /// <summary>
        /// Reads the local slot from short-form, byte, short, int or local-variable operands,
        /// giving -1 for anything else.
        /// </summary>
        private static int Local(CodeInstruction instruction) { if (instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Stloc_0) return 0; if (instruction.opcode == OpCodes.Ldloc_1 || instruction.opcode == OpCodes.Stloc_1) return 1; if (instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Stloc_2) return 2; if (instruction.opcode == OpCodes.Ldloc_3 || instruction.opcode == OpCodes.Stloc_3) return 3; return instruction.operand is LocalBuilder builder ? builder.LocalIndex : instruction.operand is LocalVariableInfo info ? info.LocalIndex : instruction.operand is byte b ? b : instruction.operand is short s ? s : instruction.operand is int i ? i : -1; }
        private static bool Loads(CodeInstruction instruction, int local) => local >= 0 && instruction.opcode.Name.StartsWith("ldloc", StringComparison.Ordinal) && Local(instruction) == local;
        /// <summary>
        /// Finds each scrap item field and takes the first stloc within the next 34 instructions as
        /// that scrap's count local. Then, after each matching float constant, it pushes the slot
        /// and this, and calls ScrapCoefficient with the constant as the vanilla value. Each slot
        /// must match exactly once, or the exception makes the patch fail.
        /// </summary>
        private static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList(); var names = new[] { "ScrapWhite", "ScrapGreen", "ScrapRed", "ScrapYellow" }; var locals = Enumerable.Repeat(-1, 4).ToArray();
            // A scrap whose local is never found keeps -1, which Loads never matches, so its
            // anchor count stays 0 and the check below throws.
            for (var i = 0; i < code.Count; i++) if (code[i].operand is FieldInfo field && Array.IndexOf(names, field.Name) is var index && index >= 0) for (var j = i + 1; j < Math.Min(code.Count, i + 35); j++) if (code[j].opcode.Name.StartsWith("stloc", StringComparison.Ordinal)) { locals[index] = Local(code[j]); break; }
            var matches = new int[4];
            // Slots 0–2 need their constant within five instructions after a load of that scrap's
            // local. Slot 3 needs its constant followed within 18 instructions by the boss scrap
            // local.
            for (var i = 0; i < code.Count; i++) { var instruction = code[i]; yield return instruction; if (instruction.opcode != OpCodes.Ldc_R4 || !(instruction.operand is float value)) continue; var slot = -1; for (var k = 0; k < 3; k++) if (Math.Abs(value - (k == 0 ? .06f : k == 1 ? 3f : .3f)) < .000001f && code.Skip(Math.Max(0, i - 5)).Take(Math.Min(5, i)).Any(c => Loads(c, locals[k]))) slot = k; if (Math.Abs(value - .85f) < .000001f && code.Skip(i + 1).Take(18).Any(c => Loads(c, locals[3]))) slot = 3; if (slot < 0) continue; matches[slot]++; yield return new CodeInstruction(OpCodes.Ldc_I4, slot); yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Drifter), "ScrapCoefficient")); }
            if (matches.Any(n => n != 1)) throw new InvalidOperationException("Drifter scrap stat anchors did not match: " + string.Join(",", matches));
        }
        /// <summary>
        /// Non-Drifter bodies keep the vanilla constant. Percent settings become fractions, e.g.
        /// white 6 gives 0.06, and yellow 15 gives a multiplier of 0.85.
        /// </summary>
        private static float ScrapCoefficient(float vanilla, int kind, CharacterBody body) => !IsDrifter(body) ? vanilla : kind == 0 ? ConfigManager.Get(white) / 100f : kind == 1 ? ConfigManager.Get(green) : kind == 2 ? ConfigManager.Get(red) / 100f : 1f - ConfigManager.Get(yellow) / 100f;
        /// <summary>
        /// After the single isCrit field load that feeds a conditional branch, a call to CritJunk
        /// filters the value; any other count of matches throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> CritJunkIL(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList(); var changed = 0;
            for (var i = 0; i < code.Count; i++) { yield return code[i]; if (code[i].opcode == OpCodes.Ldfld && code[i].operand is FieldInfo field && field.Name == "isCrit" && i + 1 < code.Count && code[i + 1].opcode.FlowControl == FlowControl.Cond_Branch) { yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Drifter), "CritJunk")); changed++; } }
            if (changed != 1) throw new InvalidOperationException("Drifter critical junk anchor did not match.");
        }
        /// <summary>
        /// A non-crit stays false and crits outside Tornado Slam pass unchanged. Inside it a crit
        /// counts only if a roll against the configured percentage, using the body's master,
        /// succeeds.
        /// </summary>
        private static bool CritJunk(bool crit) => crit && (ForState(active)?.Index != 6 || RoR2.Util.CheckRoll(F(profiles[6], "Crit Junk Chance (%)"), Body(active).master));
        /// <summary>
        /// Percentages in the native text equal to native values are swapped for configured ones,
        /// e.g. "250%" becomes "300%" when native damage is 250 and the setting is 300; other
        /// numbers are left alone. Tornado Slam, Salvage and Tinker replace the text entirely, and
        /// Agile is stripped and then re-added as AgileText except for Cleanup, Repossess and
        /// Discard.
        /// </summary>
        private static string Description(Profile p)
        {
            var s = p.Skill; var text = p.NativeText ?? "";
            if (s.Damage != null) text = Regex.Replace(text, "(?<![\\d.])([\\d.]+)%", m => { if (!float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return m.Value; if (p.Index == 2 && Math.Abs(value - p.NativeThird) < .0001f) return SurvivorSettings.Number(F(p, "Explosion Damage (%)")) + "%"; if (p.Index == 0 && Math.Abs(value - p.NativeThird) < .0001f) return SurvivorSettings.Number(F(p, "Third Hit Damage (%)")) + "%"; return Math.Abs(value - p.NativeDamage) < .0001f ? SurvivorSettings.Number(ConfigManager.Get(s.Damage)) + "%" : m.Value; });
            // Replaces the native debris count only where it is followed by debris or projectile
            // wording.
            if (p.Index == 1) text = Regex.Replace(text, "(?<![\\d.])" + p.NativeCount + "(?=(?:</style>)? (?:pieces of |random )?(?:debris|projectiles))", I(p, "Number Of Debris").ToString(), RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "(?:<style=cIsUtility>)?Agile\\.(?:</style>)?\\s*", "", RegexOptions.IgnoreCase);
            if (p.Index == 6) text = "Spin forward, dealing " + SurvivorSettings.DamageText(ConfigManager.Get(s.Damage), ConfigManager.Get(s.Interval), true) + ". Finish with a slam for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(p, "Slam Damage (%)")) + "% damage") + ".";
            if (p.Index == 7) text = "Turn " + SurvivorSettings.Utility(string.Equals(ConfigManager.Get(p.JunkUsed)?.Trim(), "All", StringComparison.OrdinalIgnoreCase) ? "all your junk" : ConfigManager.Get(p.JunkUsed) + " junk") + " into " + SurvivorSettings.Utility("temporary items") + ".";
            if (p.Index == 8) text = "Tinker with interactables to " + SurvivorSettings.Utility("reroll their contents") + ", or break down items into " + SurvivorSettings.Utility("scrap and temporary items") + "." + (B(p, "Can Downgrade Scrap") ? " Downgrade scrap into " + SurvivorSettings.Utility("two lower-tier scrap") + "." : "");
            return (p.Index == 1 || p.Index == 3 || p.Index == 5 ? "" : s.AgileText) + text;
        }
        /// <summary>
        /// Each extra stat line starts with a newline, so the result can be appended directly or be
        /// empty.
        /// </summary>
        private static string Extra(Profile p)
        {
            var text = "";
            if (p.Index == 0) text += "\nThird hit damage: " + SurvivorSettings.Number(F(p, "Third Hit Damage (%)")) + "%\nJunk chance: " + SurvivorSettings.Number(F(p, "Junk Drop Chance On Hit (%)")) + "%";
            if (p.Index == 1) text += "\nDebris: " + I(p, "Number Of Debris");
            if (p.Index == 2) text += "\nExplosion damage: " + SurvivorSettings.Number(F(p, "Explosion Damage (%)")) + "%\nMaximum cubes: " + (I(p, "Maximum Active Cubes") == 0 ? "Unlimited" : I(p, "Maximum Active Cubes").ToString());
            if (p.Index == 1 || p.Index == 2) text += "\nJunk to bypass cooldown: " + I(p, "Junk To Bypass Cooldown");
            if (p.Index == 3) text += "\nCreature escape timer: " + SurvivorSettings.Number(F(p, "Creature Escape Time")) + "s\nAllied player escape timer: " + SurvivorSettings.Number(F(p, "Allied Player Escape Time")) + "s";
            if (p.Index == 4) text += "\nJunk per hit: " + I(p, "Junk Per Hit") + "\nBonus junk on destruction: " + I(p, "Bonus Junk When Destroyed") + "\nHits before escape: " + I(p, "Creature Escape Hits");
            if (p.Index == 5) text += "\nJunk on landing: " + I(p, "Junk On Landing");
            if (p.Index == 7 || p.Index == 8) text += "\nJunk required: " + I(p, "Junk Required") + "\nJunk consumed: " + ConfigManager.Get(p.JunkUsed);
            if (p.Index == 7) text += "\nItems made: " + I(p, "Items Made") + (I(p, "Items Per X Junk Consumed") > 0 ? " + 1 per " + I(p, "Items Per X Junk Consumed") + " junk consumed" : "");
            if (p.Index == 8) text += "\nMaximum rerolls: " + (I(p, "Maximum Rerolls") < 0 ? "Unlimited" : I(p, "Maximum Rerolls").ToString());
            if (p.Skill.Radius != null) text += "\nRadius: " + SurvivorSettings.Number(ConfigManager.Get(p.Skill.Radius)) + "m";
            if (p.Skill.ProjectileSpeed != null) text += "\nProjectile speed: " + SurvivorSettings.Number(ConfigManager.Get(p.Skill.ProjectileSpeed)) + "m/s";
            return text;
        }
        private static string RecycleDescription() => "<style=cKeywordName>Recycle</style><style=cSub><color=#FFFFFF>Common scrap</color> grants " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get(white)) + "% movement speed") + " per stack.\n<color=#77FF66>Uncommon scrap</color> grants " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get(green)) + " health regeneration") + " per stack.\n<color=#FF4C4C>Legendary scrap</color> grants " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(red)) + "% attack speed") + " per stack.\n<color=#FFFF00>Boss scrap</color> reduces skill cooldowns by " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get(yellow)) + "%") + " per stack.</style>";
        private static string PassiveDescription() => "Gain bonuses from " + SurvivorSettings.Utility("scrap") + ". " + SurvivorSettings.Utility("Recycle") + " to make the most of your trash.";
        private const string Root = "Survivors - 18 Drifter", StatsRoot = "Survivor-Stats - 18 Drifter";
        /// <summary>
        /// Names and States are parallel arrays indexed by profile index; ForState's IndexOf and
        /// the nine switches rely on that order.
        /// </summary>
        private static readonly string[] Names = new[] { "Blunt Force", "Cleanup", "Junk Cube", "Repossess", "Bludgeon", "Discard", "Tornado Slam", "Salvage", "Tinker" };
        private static readonly string[] States = new[] { "BluntForceEntry", "AimMagicBag", "CubeSlam", "AimRepossess", "SuffocateSlam", "EmptyBag", "ChargeTornadoSlam", "Salvage", "CastTinker" };
        /// <summary>
        /// Weak tables let finished states and projectiles be collected without explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityState, Entered> entered = new ConditionalWeakTable<EntityState, Entered>();
        private static ConfigEntry<bool> enabled, statsEnabled, passiveEnabled;
        private static readonly ConfigEntry<bool>[] switches = new ConfigEntry<bool>[9];
        private static ConfigEntry<float> white, green, red, yellow;
        /// <summary>
        /// Only skills that loaded are present, keyed by index 0–8.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        private static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
        private static readonly HashSet<MethodBase> hooks = new HashSet<MethodBase>();
        private static CharacterBody prefab;
        private static SurvivorSettings.Stats stats;
        private static Harmony harmony;
        private static readonly ConditionalWeakTable<EntityState, SalvageRun> salvageStates = new ConditionalWeakTable<EntityState, SalvageRun>();
        private static readonly ConditionalWeakTable<CharacterBody, SalvageRun> salvagePlans = new ConditionalWeakTable<CharacterBody, SalvageRun>();
        private static readonly ConditionalWeakTable<ProjectileController, Shot> shots = new ConditionalWeakTable<ProjectileController, Shot>();
        /// <summary>
        /// Strong references keyed by master hold stored objects until restored, released, or
        /// cleared when the run ends.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, StoredBag> carried = new Dictionary<CharacterMaster, StoredBag>();
        /// <summary>
        /// Thread-static context read by patches fired inside a hooked call; each is saved and
        /// restored by a finalizer so nested calls unwind.
        /// </summary>
        [ThreadStatic] private static EntityState active;
        [ThreadStatic] private static Profile executing;
        [ThreadStatic] private static int junkCost;
        [ThreadStatic] private static object bagAction;
        private sealed class Profile
        {
            /// <summary>
            /// NativeThird holds the third-hit percentage for Blunt Force and the explosion
            /// percentage for Junk Cube.
            /// </summary>
            public int Index; public SurvivorSettings.Skill Skill; public string NativeText; public float NativeDamage, NativeThird;
            public int NativeCount; public GameObject Projectile; public ConfigEntry<string> JunkUsed;
            public readonly Dictionary<string, ConfigEntry<float>> Values = new Dictionary<string, ConfigEntry<float>>();
            public readonly Dictionary<string, ConfigEntry<int>> Ints = new Dictionary<string, ConfigEntry<int>>();
            public readonly Dictionary<string, ConfigEntry<bool>> Bools = new Dictionary<string, ConfigEntry<bool>>();
        }
        /// <summary>
        /// Previous active state plus static field values to put back when a hooked call ends.
        /// </summary>
        private sealed class Scope { public EntityState Previous; public readonly List<Tuple<FieldInfo, object>> Saved = new List<Tuple<FieldInfo, object>>(); }
        private sealed class Execution { public Profile Previous; public int PreviousCost; }
        private sealed class SalvageRun { public int Items; }
        private sealed class Entered { public bool Value; }
        private sealed class Shot { public Profile Profile; public bool Applied; }
        /// <summary>
        /// Placed and NextRequest make placement happen once and pace bag requests in Restore.
        /// </summary>
        private sealed class StoredBag { public GameObject Object; public int OriginScene; public bool Placed; public float NextRequest; }
        /// <summary>
        /// Freeze records each child collider's and renderer's enabled flag and each rigidbody's
        /// kinematic flag before disabling them; Thaw restores only entries whose component still
        /// exists, then clears the lists.
        /// </summary>
        private sealed class TransitObject : UnityEngine.MonoBehaviour
        {
            public bool InTransit;
            private readonly List<KeyValuePair<UnityEngine.Collider, bool>> colliders = new List<KeyValuePair<UnityEngine.Collider, bool>>();
            private readonly List<KeyValuePair<UnityEngine.Renderer, bool>> renderers = new List<KeyValuePair<UnityEngine.Renderer, bool>>();
            private readonly List<KeyValuePair<UnityEngine.Rigidbody, bool>> rigidbodies = new List<KeyValuePair<UnityEngine.Rigidbody, bool>>();
            public void Freeze() { InTransit = true; foreach (var c in GetComponentsInChildren<UnityEngine.Collider>(true)) { colliders.Add(new KeyValuePair<UnityEngine.Collider, bool>(c, c.enabled)); c.enabled = false; } foreach (var r in GetComponentsInChildren<UnityEngine.Renderer>(true)) { renderers.Add(new KeyValuePair<UnityEngine.Renderer, bool>(r, r.enabled)); r.enabled = false; } foreach (var r in GetComponentsInChildren<UnityEngine.Rigidbody>(true)) { rigidbodies.Add(new KeyValuePair<UnityEngine.Rigidbody, bool>(r, r.isKinematic)); r.isKinematic = true; } }
            public void Thaw() { foreach (var item in colliders) if (item.Key) item.Key.enabled = item.Value; foreach (var item in renderers) if (item.Key) item.Key.enabled = item.Value; foreach (var item in rigidbodies) if (item.Key) item.Key.isKinematic = item.Value; colliders.Clear(); renderers.Clear(); rigidbodies.Clear(); InTransit = false; }
        }
        /// <summary>
        /// Waits three fixed updates before the first restore attempt, then retries each update;
        /// after 500 updates it releases the object beside the player and gives up.
        /// </summary>
        private sealed class RestoreBag : UnityEngine.MonoBehaviour
        {
            private int ticks;
            private void FixedUpdate()
            {
                if (++ticks < 3) return; var body = base.GetComponent<CharacterBody>();
                if (Drifter.Restore(body)) UnityEngine.Object.Destroy(this);
                else if (ticks >= 500) { Drifter.ReleaseStored(body); UnityEngine.Object.Destroy(this); }
            }
        }
        /// <summary>
        /// Kind 4 marks a bag hit, 40 an execution and 5 a thrown object's impact; Previous chains
        /// to the outer action for restoring.
        /// </summary>
        private sealed class BagAction { public object Controller; public int Kind; public object Previous; }
    }
}
