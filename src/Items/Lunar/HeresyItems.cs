/*
 * Reworks the four lunar Heresy replacement skills through per-item config, Harmony patches on
 * game methods, and replacement description text. Init creates one Profile per item with a startup
 * Enabled flag and waits for the game to load. Load resolves each item's ItemDef and SkillDef,
 * binds shared and item-specific settings, and marks the profile loaded; a profile that throws is
 * skipped. If any profile is active, hooks are installed and Apply copies config into skill
 * definitions and static state fields, running again on every settings change. Hooks find their
 * Profile from a skill slot, projectile or fixed index, and scale values by item copies beyond the
 * first.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.GlobalSkills.LunarDetonator;
using EntityStates.GlobalSkills.LunarNeedle;
using EntityStates.Mage.Weapon;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Config;
using Tweaks.Survivors;
using Tweaks.ModCompatibility;
using RoR2;
using RoR2.Projectile;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Lunar
{
    /// <summary>
    /// Holds all Heresy item state in static fields, so every hook and description reads the same
    /// profiles and settings.
    /// </summary>
    internal static class HeresyItems
    {
        /// <summary>
        /// Per-item bundle of config section names, the resolved item and skill definitions, named
        /// settings and, for the first two items, the projectile prefab. Index is 0 to 3 and
        /// selects the entry in each of the parallel name and type arrays below.
        /// </summary>
        private sealed class Profile
        {
            internal int Index;
            internal string Section, SkillSection;
            internal ItemDef Item;
            internal SkillDef Definition;
            internal SurvivorSettings.Skill Skill;
            internal ConfigEntry<bool> Enabled;
            /// <summary>
            /// Settings keyed by config key. F and B index these dictionaries directly, so reading
            /// a key that was never bound for this profile throws KeyNotFoundException; every key a
            /// hook or description reads must be bound by that index's Bind method.
            /// </summary>
            internal readonly Dictionary<string, ConfigEntry<float>> Numbers = new Dictionary<string, ConfigEntry<float>>();
            internal readonly Dictionary<string, ConfigEntry<bool>> Flags = new Dictionary<string, ConfigEntry<bool>>();
            internal GameObject Projectile;
            internal bool Loaded;
            /// <summary>
            /// Loaded is set only after every bind in Load succeeds, and Enabled is read through
            /// ConfigManager each time, so a profile that failed to load stays inactive whatever
            /// its config says.
            /// </summary>
            internal bool Active => Loaded && ConfigManager.Get(Enabled);
            internal float F(string key) => ConfigManager.Get(Numbers[key]);
            internal bool B(string key) => ConfigManager.Get(Flags[key]);
            /// <summary>
            /// With skill true the entry is filed under the skill section, otherwise under the item
            /// section; per-stack settings pass false so they sit with the item.
            /// </summary>
            internal void Number(string key, float value, float vanilla, string description, bool skill = true, float min = 0f)
            {
                Numbers[key] = SurvivorSettings.Float(skill ? SkillSection : Section, key, value, vanilla, description, min);
            }
            internal void Flag(string key, bool value, bool vanilla, string description, bool skill = true)
            {
                Flags[key] = SurvivorSettings.Bool(skill ? SkillSection : Section, key, value, vanilla, description);
            }
        }
        /// <summary>
        /// Carries a SkillDef's own stockToConsume across OnExecute, so the finalizer can write it
        /// back after the prefix changes it.
        /// </summary>
        private sealed class ExecuteScope { internal SkillDef Definition; internal int Consumed; }
        /// <summary>
        /// Records whether the utility key has been released since this Shadowfade state began, so
        /// the press that started the skill cannot also cancel it.
        /// </summary>
        private sealed class CancelData { internal bool Released; }

        private static Harmony harmony;
        private static readonly List<Profile> profiles = new List<Profile>();
        private static readonly Dictionary<string, Func<string>> descriptions = new Dictionary<string, Func<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by state instance without keeping finished states alive; entries vanish with their
        /// states.
        /// </summary>
        private static readonly ConditionalWeakTable<GhostUtilitySkillState, CancelData> cancel = new ConditionalWeakTable<GhostUtilitySkillState, CancelData>();
        /// <summary>
        /// The next four arrays run in the same order, primary, secondary, utility, special, and
        /// are indexed by Profile.Index.
        /// </summary>
        private static readonly string[] itemNames = { "Visions of Heresy", "Hooks of Heresy", "Strides of Heresy", "Essence of Heresy" };
        private static readonly string[] skillNames = { "Hungering Gaze", "Slicing Maelstrom", "Shadowfade", "Ruin" };
        private static readonly string[] catalogNames = { "LunarPrimaryReplacement", "LunarSecondaryReplacement", "LunarUtilityReplacement", "LunarDetonatorSpecialReplacement" };
        private static readonly Type[] stateTypes = { typeof(FireLunarNeedle), typeof(ChargeLunarSecondary), typeof(GhostUtilitySkillState), typeof(Detonate) };
        /// <summary>
        /// Set only while GlobalEventManager.ProcessHitEnemy runs, so the AddTimedBuff prefix can
        /// learn whose item count scales the root. ThreadStatic keeps hits processed on separate
        /// threads apart.
        /// </summary>
        [ThreadStatic] private static CharacterBody rootAttacker;
        /// <summary>
        /// Filled only by BindProjectileBasics, so it holds entries for indices 0 and 1 only.
        /// </summary>
        private static readonly Dictionary<int, ConfigEntry<BlastAttack.FalloffModel>> falloffs = new Dictionary<int, ConfigEntry<BlastAttack.FalloffModel>>();

        /// <summary>
        /// Item-level per-stack settings pass false and land in the item section. Skill-level
        /// vanilla values come from Detonate's static coefficients multiplied by 100, since the
        /// settings are percentages.
        /// </summary>
        private static void BindEssenceOfHeresy(Profile p)
        {
            p.Number("Cooldown Per Stack", 8f, 8f, "Additional cooldown seconds for each item after the first. First-copy cooldown is configured under the skill.", false);
            p.Number("Ruin Duration Per Stack", 20f, 0f, "Additional Ruin debuff seconds per extra item.", false);
            p.Number("Ruin Damage Per Stack (%)", 0f, 0f, "Additional base explosion damage percentage points per extra item.", false);
            p.Number("Ruin Damage Per Debuff Stack Per Stack (%)", 0f, 0f, "Additional damage percentage points per Ruin debuff stack per extra item.", false);
            p.Number("Damage (%)", 300f, Detonate.baseDamageCoefficient * 100f, "Base detonation damage percentage, before Ruin debuff stacks.");
            p.Number("Ruin Debuff Per Stack Extra Damage (%)", 120f, Detonate.damageCoefficientPerStack * 100f, "Additional damage percentage per Ruin debuff stack.");
            p.Number("Ruin Debuff Duration", 20f, 10f, "First-copy Ruin debuff duration in seconds.");
            p.Number("Proc Coefficient", 1f, 1f, "Proc coefficient of the detonation.");
            p.Number("Orb Speed", 120f, 120f, "Detonation orb travel speed in metres per second.");
            p.Flag("Can Apply Ruin On Cooldown", false, false, "Apply Ruin when the skill has no stocks ready.");
            p.Flag("Reapplying Resets Duration", true, false, "A new Ruin stack refreshes the timers of existing Ruin stacks.");
        }

        /// <summary>
        /// Enabled is a startup bool, so Load reads its value once and toggling it needs a restart.
        /// Catalog lookups are deferred to RoR2Application.onLoad so they run after the game has
        /// loaded its content.
        /// </summary>
        internal static void Init()
        {
            for (int i = 0; i < 4; i++) profiles.Add(new Profile
            {
                Index = i,
                Section = "Items - Lunar - " + itemNames[i],
                SkillSection = "Items - Lunar - " + itemNames[i] + " - " + skillNames[i],
                Enabled = ConfigManager.BindStartupBool("Items - Lunar - " + itemNames[i], "Enabled", true, "Enable item stacking and replacement skill changes. Restart to apply. Vanilla: False.")
            });
            RoR2Application.onLoad += Load;
        }

        /// <summary>
        /// The count check makes this return false for any index before Init has filled the list,
        /// rather than throwing.
        /// </summary>
        internal static bool OwnsSkill(int index) => profiles.Count > index && profiles[index].Active;
        private static Profile P(int index) => profiles[index];
        /// <summary>
        /// Never below 1, even with no body, no inventory or zero items, so ExtraCopies is never
        /// negative. For example, 3 copies give 2 extra, and Scale with a per-stack value of 8
        /// gives 16.
        /// </summary>
        private static int Copies(CharacterBody body, Profile p) => !body || !body.inventory ? 1 : Math.Max(1, body.inventory.GetItemCountEffective(p.Item));
        private static int ExtraCopies(CharacterBody body, Profile p) => Copies(body, p) - 1;
        /// <summary>
        /// A false or missing body counts as not ignoring penalties.
        /// </summary>
        private static bool HereticIgnoresPenalties(CharacterBody body) => body && Tweaks.Survivors.Heretic.IgnoreHeresyStackPenalties(body);
        private static float Scale(Profile p, CharacterBody body, string extra) => ExtraCopies(body, p) * p.F(extra);
        /// <summary>
        /// Matches the slot's current skillDef by reference against active profiles. A null result
        /// makes every hook leave vanilla behaviour alone, so a slot swapped to another skill is
        /// left unchanged.
        /// </summary>
        private static Profile For(GenericSkill slot) => !slot ? null : profiles.FirstOrDefault(p => p.Active && p.Definition == slot.skillDef);

        /// <summary>
        /// Runs once on game load. It builds the Harmony instance first because InstallHooks and
        /// Patch use it later.
        /// </summary>
        private static void Load()
        {
            harmony = new Harmony("quameTia.sybeVia.Items.Heresy");
            ItemDef[] replacements = { RoR2Content.Items.LunarPrimaryReplacement, RoR2Content.Items.LunarSecondaryReplacement, RoR2Content.Items.LunarUtilityReplacement, RoR2Content.Items.LunarSpecialReplacement };
            foreach (Profile p in profiles)
            {
                // Reads the raw startup value rather than ConfigManager.Get, matching the
                // restart-only nature of this flag.
                if (!p.Enabled.Value) continue;
                // Each profile loads inside its own try, so a missing skill, projectile or
                // component disables only that item and logs a warning; Loaded stays false, so
                // Active stays false.
                try
                {
                    p.Item = replacements[p.Index];
                    p.Definition = SkillCatalog.GetSkillDef(SkillCatalog.FindSkillIndexByName(catalogNames[p.Index]));
                    if (!p.Definition) throw new InvalidOperationException("Missing skill " + catalogNames[p.Index]);
                    p.Skill = new SurvivorSettings.Skill(p.SkillSection, p.Definition, stateTypes[p.Index], p.Enabled);
                    // Only Visions gets this string setting; it is bound before Skill.Bind so that
                    // SurvivorSettings can read it later as the "recharge" field.
                    if (p.Index == 0) ConfigManager.Bind(p.SkillSection, "Stocks Recharged Per Cooldown", "All", "Stocks restored per cooldown. Use a whole number or All. Vanilla: All.");
                    p.Skill.Bind(null, null, p.Index == 3 ? true : (bool?)null, false, false, false, null, false, 1f, null, null);
                    // Visions is excluded because its attack-speed restock comes from its own
                    // "Rapid" flag, which Apply reads instead.
                    if (p.Index != 0) p.Flag("Cooldown Scales With Attack Speed", p.Definition.attackSpeedBuffsRestockSpeed, p.Definition.attackSpeedBuffsRestockSpeed, "Use the skill's native attack-speed recharge rate scaling.");
                    // Ruin gets an activation time whose default is read from the sampled state's
                    // baseDuration, falling back to 0.2; the minimum of 0.001 keeps it above zero.
                    if (p.Index == 3) p.Number("Activation Duration", SurvivorSettings.Value(p.Skill.Sample, "baseDuration", .2f), SurvivorSettings.Value(p.Skill.Sample, "baseDuration", .2f), "Activation animation time before attack speed is applied.", min: .001f);
                    BindSpecific(p);
                    // Set only after every bind succeeded, so Active never turns true for a
                    // half-bound profile.
                    p.Skill.Loaded = p.Loaded = true;
                    RegisterDescriptions(p);
                    // Shadowfade passes no proc getter because BindStridesOfHeresy binds no "Proc
                    // Coefficient" key and F would throw.
                    LookingGlassSkillStats.Register(p.Definition, () => ExtraStats(p), p.Index == 2 ? null : (Func<float>)(() => p.F("Proc Coefficient")));
                }
                catch (Exception error) { RaldaLio.Log.Warning(itemNames[p.Index] + " changes could not load: " + error); }
            }
            // Without an active profile no patches, settings handler or language hook are
            // installed at all.
            if (!profiles.Any(p => p.Active)) return;
            InstallHooks();
            // Subscribing before the first Apply means every later settings change reapplies the
            // same way as this first call.
            ConfigManager.EffectiveSettingsChanged += Apply;
            Apply();
            On.RoR2.Language.GetLocalizedStringByToken += LanguageText;
        }

        /// <summary>
        /// Dispatches by Index to the item's own binder; each binder adds the keys its hooks and
        /// descriptions read.
        /// </summary>
        private static void BindSpecific(Profile p)
        {
            switch (p.Index)
            {
                case 0: BindVisionsOfHeresy(p); break;
                case 1: BindHooksOfHeresy(p); break;
                case 2: BindStridesOfHeresy(p); break;
                case 3: BindEssenceOfHeresy(p); break;
            }
        }
        /// <summary>
        /// Throws inside Load's per-profile try, so a missing prefab disables only that item.
        /// </summary>
        private static void RequireProjectile(Profile p)
        {
            if (!p.Projectile) throw new InvalidOperationException("Missing projectile for " + skillNames[p.Index]);
        }
        /// <summary>
        /// Default proc for periodic hits is the controller's proc times the overlap attack's proc,
        /// or the damage zone's when there is no overlap attack; a missing component counts as 1.
        /// For example, controller 1 and overlap 0.2 give 0.2.
        /// </summary>
        private static float NativeProc(Profile p)
        {
            ProjectileController controller = p.Projectile.GetComponent<ProjectileController>();
            ProjectileOverlapAttack overlap = p.Projectile.GetComponent<ProjectileOverlapAttack>();
            ProjectileDotZone zone = p.Projectile.GetComponent<ProjectileDotZone>();
            return (controller ? controller.procCoefficient : 1f) * (overlap ? overlap.overlapProcCoefficient : zone ? zone.overlapProcCoefficient : 1f);
        }
        /// <summary>
        /// Same product as NativeProc, but using the explosion's blast proc in place of the overlap
        /// proc.
        /// </summary>
        private static float NativeExplosionProc(Profile p)
        {
            ProjectileController controller = p.Projectile.GetComponent<ProjectileController>();
            ProjectileExplosion explosion = p.Projectile.GetComponent<ProjectileExplosion>();
            return (controller ? controller.procCoefficient : 1f) * (explosion ? explosion.blastProcCoefficient : 1f);
        }
        /// <summary>
        /// Requires a ProjectileExplosion and throws otherwise. Lifetime comes from the first of
        /// impact explosion, fuse or damage zone found, and is bound only when positive, which is
        /// why ProjectileInitialized checks for the key before using it.
        /// </summary>
        private static void BindProjectileBasics(Profile p)
        {
            ProjectileExplosion explosion = p.Projectile.GetComponent<ProjectileExplosion>();
            if (!explosion) throw new InvalidOperationException("Missing projectile explosion for " + skillNames[p.Index]);
            p.Number("Explosion Radius", explosion.blastRadius, explosion.blastRadius, "Explosion radius in metres.");
            ProjectileImpactExplosion impact = p.Projectile.GetComponent<ProjectileImpactExplosion>();
            ProjectileFuse fuse = p.Projectile.GetComponent<ProjectileFuse>();
            ProjectileDotZone zone = p.Projectile.GetComponent<ProjectileDotZone>();
            float lifetime = impact ? impact.lifetime : fuse ? fuse.fuse : zone ? zone.lifetime : 0f;
            if (lifetime > 0f) p.Number("Projectile Lifetime", lifetime, lifetime, "Projectile lifetime before explosion in seconds.", min: .001f);
            // Falloff is an enum entry stored outside Numbers, keyed by index, and read back per
            // projectile in ProjectileInitialized.
            falloffs[p.Index] = ConfigManager.Bind(p.SkillSection, "AOE Damage Falloff", explosion.falloffModel, "Explosion damage falloff. Vanilla: " + explosion.falloffModel + ".");
            if (p.Index == 0)
            {
                ProjectileSimple simple = p.Projectile.GetComponent<ProjectileSimple>();
                if (simple) p.Number("Projectile Speed", simple.desiredForwardSpeed, simple.desiredForwardSpeed, "Projectile speed in metres per second.");
            }
        }

        /// <summary>
        /// Resolves the target by name, and by argument types when several overloads exist. Throws
        /// MissingMethodException when not found, which stops the remaining installs. Each hook
        /// name refers to a static method of this class.
        /// </summary>
        private static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            MethodInfo original = AccessTools.Method(type, method, args);
            if (original == null) throw new MissingMethodException(type.FullName, method);
            harmony.Patch(original, prefix == null ? null : new HarmonyMethod(typeof(HeresyItems), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(HeresyItems), postfix), null,
                finalizer == null ? null : new HarmonyMethod(typeof(HeresyItems), finalizer));
        }

        /// <summary>
        /// The two GenericSkill property getters are patched directly because Patch looks up
        /// methods, not properties. Prefix and finalizer pairs keep temporary changes to shared
        /// objects from outliving the original call.
        /// </summary>
        private static void InstallHooks()
        {
            harmony.Patch(AccessTools.PropertyGetter(typeof(GenericSkill), "baseRechargeInterval"), null, new HarmonyMethod(typeof(HeresyItems), "RechargeInterval"));
            harmony.Patch(AccessTools.PropertyGetter(typeof(GenericSkill), "rechargeStock"), null, new HarmonyMethod(typeof(HeresyItems), "RechargeStocks"));
            Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, "RequiredStocks");
            Patch(typeof(SkillDef), "OnExecute", "ExecuteStocks", null, "RestoreExecuteStocks");
            Patch(typeof(GenericSkill), "RecalculateMaxStock", null, "MaxStocks");
            Patch(typeof(ProjectileSingleTargetImpact), "OnProjectileImpact", "NeedleImpact", null, "NeedleImpactRestore");
            // Both DispatchOnInitialized and Start run the same prefix, so projectile settings may
            // be written twice; the hook writes absolute values, so a second run gives the same
            // result.
            Patch(typeof(ProjectileController), "DispatchOnInitialized", "ProjectileInitialized");
            Patch(typeof(ProjectileController), "Start", "ProjectileInitialized");
            Patch(typeof(ThrowLunarSecondary), "ModifyProjectile", "ThrowVelocity");
            Patch(typeof(GhostUtilitySkillState), "OnEnter", null, "ShadowEnter");
            Patch(typeof(GhostUtilitySkillState), "FixedUpdate", "ShadowBefore", "ShadowAfter", "ShadowRestore");
            Patch(typeof(GlobalEventManager), "ProcessHitEnemy", "RootBefore", null, "RootRestore");
            // Only the BuffDef and float overload is patched, so only that overload sees root
            // durations changed.
            Patch(typeof(CharacterBody), "AddTimedBuff", "RootBuff", null, null, new[] { typeof(BuffDef), typeof(float) });
            // The Ruin listener is a nested type found by reflection, searched among both public
            // and non-public members.
            Type ruin = typeof(LunarDetonatorPassiveAttachment).GetNestedType("DamageListener", BindingFlags.NonPublic | BindingFlags.Public);
            if (ruin == null) throw new MissingMemberException("Ruin damage listener was not found.");
            Patch(ruin, "OnDamageDealtServer", "RuinDamage");
            Patch(typeof(LunarDetonatorOrb), "Begin", "RuinOrb");
            Patch(typeof(BaseChargeBombState), "OnEnter", "ChargeEnter");
            Patch(typeof(BaseThrowBombState), "OnEnter", "ThrowEnter");
        }

        /// <summary>
        /// Pushes settings into the shared SkillDef objects and into static fields of
        /// FireLunarNeedle and Detonate, which affect every user of those skills. It then
        /// recalculates every live body's matching skill slots so recharge and stock changes take
        /// effect immediately instead of on the next respawn.
        /// </summary>
        private static void Apply()
        {
            foreach (Profile p in profiles.Where(x => x.Active))
            {
                p.Skill.ApplyDefinition();
                // Visions uses its "Rapid" flag; the other three use their cooldown scaling flag.
                // The Rapid keyword is then shown or hidden to match.
                p.Definition.attackSpeedBuffsRestockSpeed = p.Index == 0 ? p.B("Rapid") : p.B("Cooldown Scales With Attack Speed");
                p.Skill.SetKeyword("KEYWORD_RAPID", p.Definition.attackSpeedBuffsRestockSpeed);
                if (p.Index == 0)
                {
                    SurvivorSettings.SetText("KEYWORD_RAPID", () => "<style=cKeywordName>Rapid</style><style=cSub>Cooldown is reduced by attack speed.</style>");
                    FireLunarNeedle.baseDuration = p.F("Damage Interval");
                }
                if (p.Index == 3)
                {
                    // Settings are percentages and Detonate stores coefficients, so 300 becomes 3.
                    Detonate.baseDamageCoefficient = p.F("Damage (%)") / 100f;
                    Detonate.damageCoefficientPerStack = p.F("Ruin Debuff Per Stack Extra Damage (%)") / 100f;
                    Detonate.baseDuration = p.F("Activation Duration");
                }
            }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (body.skillLocator) foreach (GenericSkill slot in body.skillLocator.allSkills ?? Array.Empty<GenericSkill>()) if (For(slot) != null) slot.RecalculateValues();
        }

        /// <summary>
        /// Postfix on the baseRechargeInterval getter. A slot with an overridden interval keeps it.
        /// Example: base 8, three copies and 8 per stack give 8 + 16 = 24 seconds; the clamp keeps
        /// a negative sum at zero. A Heretic body that ignores penalties gets the base alone.
        /// </summary>
        private static void RechargeInterval(GenericSkill __instance, ref float __result)
        {
            Profile p = For(__instance);
            if (p == null || __instance.overriddenRechargeInterval.HasValue) return;
            float extra = HereticIgnoresPenalties(__instance.characterBody) ? 0f : Scale(p, __instance.characterBody, "Cooldown Per Stack");
            __result = Math.Max(0f, p.Definition.baseRechargeInterval + extra);
        }
        /// <summary>
        /// Only Visions scales stock. This postfix runs after the game's own recalculation and
        /// overrides it. Example: base 12, two copies and 12 per stack give 24, plus body bonus
        /// stock unless the definition forbids going past max. The int cast drops any fraction of
        /// the per-stack product.
        /// </summary>
        private static void MaxStocks(GenericSkill __instance)
        {
            Profile p = For(__instance);
            if (p == null || p.Index != 0) return;
            int max = p.Definition.baseMaxStock + (int)Scale(p, __instance.characterBody, "Charges Per Stack");
            if (!p.Definition.dontAllowPastMaxStocks) max += __instance.bonusStockFromBody;
            __instance.OverrideMaxStock(Math.Max(0, max));
        }

        /// <summary>
        /// Applies only when the skill settings hold a string "recharge" entry; Stock converts its
        /// value against the slot's current max stock, with the definition's own recharge count as
        /// the fallback.
        /// </summary>
        private static void RechargeStocks(GenericSkill __instance, ref int __result)
        {
            Profile p = For(__instance);
            if (p == null || !(SurvivorSettings.Read(p.Skill, "recharge") is ConfigEntry<string> entry)) return;
            __result = SurvivorSettings.Stock(ConfigManager.Get(entry), __instance.maxStock, p.Definition.rechargeStock);
        }

        /// <summary>
        /// Returns fallback when the named string setting is absent, so skills without that setting
        /// keep their definition values.
        /// </summary>
        private static int StockSetting(Profile p, string field, int maximum, int fallback)
        {
            return SurvivorSettings.Read(p.Skill, field) is ConfigEntry<string> entry ? SurvivorSettings.Stock(ConfigManager.Get(entry), maximum, fallback) : fallback;
        }
        /// <summary>
        /// Replaces the vanilla result entirely; the slot needs at least as many stocks as the
        /// larger of the consumed and required counts. Harmony binds skillSlot by the original
        /// parameter's name.
        /// </summary>
        private static void RequiredStocks(GenericSkill skillSlot, ref bool __result)
        {
            Profile p = For(skillSlot);
            if (p == null) return;
            int consumed = StockSetting(p, "consumed", skillSlot.maxStock, p.Definition.stockToConsume);
            int required = StockSetting(p, "required", skillSlot.maxStock, p.Definition.requiredStock);
            __result = skillSlot.stock >= Math.Max(consumed, required);
        }
        /// <summary>
        /// SkillDef objects are shared by every slot that uses them, so the configured consumption
        /// is written only for the length of OnExecute, and the old value is saved in __state.
        /// </summary>
        private static void ExecuteStocks(SkillDef __instance, GenericSkill skillSlot, out ExecuteScope __state)
        {
            __state = null;
            Profile p = For(skillSlot);
            if (p == null) return;
            __state = new ExecuteScope { Definition = __instance, Consumed = __instance.stockToConsume };
            __instance.stockToConsume = StockSetting(p, "consumed", skillSlot.maxStock, __instance.stockToConsume);
        }
        /// <summary>
        /// As a finalizer it also runs when OnExecute throws, so the shared definition is always
        /// restored; returning the exception lets it propagate unchanged.
        /// </summary>
        private static Exception RestoreExecuteStocks(ExecuteScope __state, Exception __exception) { if (__state != null && __state.Definition) __state.Definition.stockToConsume = __state.Consumed; return __exception; }

        /// <summary>
        /// The prefix sits on the shared base charge state, so the type test limits it to Slicing
        /// Maelstrom. The minimum charge is capped at the full charge time so it can never exceed
        /// it.
        /// </summary>
        private static void ChargeEnter(BaseChargeBombState __instance)
        {
            if (!P(1).Active || __instance as ChargeLunarSecondary == null) return;
            __instance.baseDuration = P(1).F("Charge Duration");
            __instance.minChargeDuration = Math.Min(P(1).F("Minimum Charge Duration"), __instance.baseDuration);
        }
        /// <summary>
        /// Same base-class filter for the throw state; only the throw duration changes here.
        /// </summary>
        private static void ThrowEnter(BaseThrowBombState __instance) { if (P(1).Active && __instance as ThrowLunarSecondary != null) __instance.baseDuration = P(1).F("Throw Duration"); }
        /// <summary>
        /// Runs before ModifyProjectile reads the speed range, so the launch speed uses the
        /// configured minimum and maximum.
        /// </summary>
        private static void ThrowVelocity(ThrowLunarSecondary __instance) { if (!P(1).Active) return; __instance.minSpeed = P(1).F("Minimum Velocity"); __instance.maxSpeed = P(1).F("Maximum Velocity"); }

        /// <summary>
        /// Matches by catalog index when the spawned controller has one, else by Unity's "(Clone)"
        /// name suffix on the instantiated prefab.
        /// </summary>
        private static Profile ProjectileProfile(ProjectileController controller) => profiles.FirstOrDefault(p => p.Active && p.Projectile && ((controller.catalogIndex >= 0 && controller.catalogIndex == p.Projectile.GetComponent<ProjectileController>().catalogIndex) || controller.gameObject.name == p.Projectile.name + "(Clone)"));
        /// <summary>
        /// Sets absolute values, so running from both Start and DispatchOnInitialized is harmless.
        /// Needs an owner with a CharacterBody and a ProjectileDamage component, or nothing
        /// changes.
        /// </summary>
        private static void ProjectileInitialized(ProjectileController __instance)
        {
            Profile p = ProjectileProfile(__instance);
            if (p == null || !__instance.owner) return;
            CharacterBody body = __instance.owner.GetComponent<CharacterBody>();
            if (!body) return;
            ProjectileDamage damageComponent = __instance.GetComponent<ProjectileDamage>();
            if (!damageComponent) return;
            // Base damage becomes the owner's damage and the controller proc becomes 1, so each
            // configured coefficient works directly as a percentage of base damage and as the
            // final proc value. Example: 175% sets damageCoefficient 1.75.
            damageComponent.damage = body.damage;
            __instance.procCoefficient = 1f;
            float damage = p.Index == 0 ? p.F("Initial Hit Damage (%)") + Scale(p, body, "Initial Hit Damage Per Stack (%)") : p.F("Damage (%)") + Scale(p, body, "Damage Per Stack (%)");
            float proc = p.Index == 0 ? p.F("Initial Hit Proc Coefficient") : p.F("Proc Coefficient");
            ProjectileOverlapAttack overlap = __instance.GetComponent<ProjectileOverlapAttack>();
            if (overlap)
            {
                overlap.damageCoefficient = damage / 100f;
                overlap.overlapProcCoefficient = proc;
                if (p.Index == 1) overlap.resetInterval = p.F("Damage Interval");
                // The internal attack values are refreshed by reflection only when the overlap
                // component has a cached "attack" field; otherwise the new fields are read on the
                // next attack.
                if (SurvivorSettings.Read(overlap, "attack") != null) AccessTools.Method(typeof(ProjectileOverlapAttack), "UpdateAttackValues")?.Invoke(overlap, null);
            }
            ProjectileDotZone zone = __instance.GetComponent<ProjectileDotZone>();
            if (zone)
            {
                zone.damageCoefficient = damage / 100f;
                zone.overlapProcCoefficient = proc;
                // Example: an interval of 0.2 gives resetFrequency 5, and fireFrequency is raised
                // to at least 5 so firing does not limit how often targets can be hit again.
                if (p.Index == 1) { zone.resetFrequency = 1f / p.F("Damage Interval"); zone.fireFrequency = Math.Max(zone.fireFrequency, zone.resetFrequency); }
                if (SurvivorSettings.Read(zone, "attack") != null) AccessTools.Method(typeof(ProjectileDotZone), "ResetOverlap")?.Invoke(zone, null);
            }
            ProjectileExplosion explosion = __instance.GetComponent<ProjectileExplosion>();
            if (explosion)
            {
                // Visions uses its detonation keys and Maelstrom its explosion keys; both add
                // per-extra-copy bonuses and divide by 100.
                explosion.blastDamageCoefficient = (p.Index == 0 ? p.F("Detonation Damage (%)") + Scale(p, body, "Detonation Damage Per Stack (%)") : p.F("Explosion Damage (%)") + Scale(p, body, "Explosion Damage Per Stack (%)")) / 100f;
                explosion.blastProcCoefficient = p.Index == 0 ? p.F("Proc Coefficient") : p.F("Explosion Proc Coefficient");
                explosion.blastRadius = p.F("Explosion Radius");
                explosion.falloffModel = ConfigManager.Get(falloffs[p.Index]);
                // The key exists only when the prefab had a positive lifetime at bind time; the
                // zone lifetime is overwritten only when it is already positive.
                if (p.Numbers.ContainsKey("Projectile Lifetime"))
                {
                    ProjectileImpactExplosion impact = __instance.GetComponent<ProjectileImpactExplosion>();
                    ProjectileFuse fuse = __instance.GetComponent<ProjectileFuse>();
                    if (impact) impact.lifetime = p.F("Projectile Lifetime");
                    if (fuse) fuse.fuse = p.F("Projectile Lifetime");
                    if (zone && zone.lifetime > 0f) zone.lifetime = p.F("Projectile Lifetime");
                }
            }
            if (p.Index == 0)
            {
                ProjectileSteerTowardTarget steer = __instance.GetComponent<ProjectileSteerTowardTarget>();
                // The private _rotationSpeed field is written as well, so the turn rate changes
                // whichever field the component reads.
                if (steer) { steer.rotationSpeed = p.F("Tracking Aggression"); SurvivorSettings.Write(steer, "_rotationSpeed", steer.rotationSpeed); }
                ProjectileSimple simple = __instance.GetComponent<ProjectileSimple>();
                if (simple && p.Numbers.ContainsKey("Projectile Speed")) simple.desiredForwardSpeed = p.F("Projectile Speed");
            }
        }
        /// <summary>
        /// Saves the carrier damage and proc values so the impact-only figures can be undone after
        /// the hit.
        /// </summary>
        private sealed class ImpactScope { internal ProjectileController Controller; internal ProjectileDamage Damage; internal float CarrierDamage, Proc; }
        /// <summary>
        /// Visions only. The impact is briefly given its own damage and proc. Example: body damage
        /// 12 and 5% give 0.6 damage for the hit. The carrier values are restored after the hit so
        /// the later detonation uses the full carrier damage.
        /// </summary>
        private static void NeedleImpact(ProjectileSingleTargetImpact __instance, out ImpactScope __state)
        {
            __state = null;
            ProjectileController controller = __instance.GetComponent<ProjectileController>();
            Profile p = controller ? ProjectileProfile(controller) : null;
            if (p == null || p.Index != 0 || !controller.owner) return;
            CharacterBody body = controller.owner.GetComponent<CharacterBody>();
            ProjectileDamage damage = __instance.GetComponent<ProjectileDamage>();
            if (!body || !damage) return;
            __state = new ImpactScope { Controller = controller, Damage = damage, CarrierDamage = damage.damage, Proc = controller.procCoefficient };
            damage.damage = body.damage * (p.F("Initial Hit Damage (%)") + Scale(p, body, "Initial Hit Damage Per Stack (%)")) / 100f;
            controller.procCoefficient = p.F("Initial Hit Proc Coefficient");
        }
        /// <summary>
        /// As a finalizer it restores the values even if the impact throws, then passes any
        /// exception on.
        /// </summary>
        private static Exception NeedleImpactRestore(ImpactScope __state, Exception __exception) { if (__state != null) { if (__state.Damage) __state.Damage.damage = __state.CarrierDamage; if (__state.Controller) __state.Controller.procCoefficient = __state.Proc; } return __exception; }

        /// <summary>
        /// Postfix on OnEnter. Writes the private duration field. Example: a 30% boost with no
        /// per-stack bonus gives a walk speed coefficient of 1.3. Released is reset so a key still
        /// held from activation cannot cancel. Cleansing runs only on the server.
        /// </summary>
        private static void ShadowEnter(GhostUtilitySkillState __instance)
        {
            Profile p = P(2);
            if (!p.Active) return;
            CharacterBody body = __instance.characterBody;
            SurvivorSettings.Write(__instance, "duration", p.F("Duration") + Scale(p, body, "Duration Per Stack"));
            if (__instance.characterMotor) __instance.characterMotor.walkSpeedPenaltyCoefficient = 1f + (p.F("Movement Speed Boost (%)") + Scale(p, body, "Movement Speed Per Stack (%)")) / 100f;
            cancel.GetOrCreateValue(__instance).Released = false;
            if (NetworkServer.active && p.B("Cleanses Debuffs") && body) CleanseSystem.CleanseBodyServer(body, true, false, false, true, true, false);
        }
        private sealed class HealScope { internal float Fraction, Frequency; }
        /// <summary>
        /// The heal fraction and frequency are static fields shared by every Shadowfade state, so
        /// each FixedUpdate swaps in this body's scaled values and the finalizer puts the old ones
        /// back. Example: an interval of 0.2 gives frequency 5.
        /// </summary>
        private static void ShadowBefore(GhostUtilitySkillState __instance, out HealScope __state)
        {
            __state = null;
            Profile p = P(2);
            if (!p.Active) return;
            __state = new HealScope { Fraction = GhostUtilitySkillState.healFractionPerTick, Frequency = GhostUtilitySkillState.healFrequency };
            GhostUtilitySkillState.healFractionPerTick = (p.F("Heal Per Interval (%)") + Scale(p, __instance.characterBody, "Heal Per Stack (%)")) / 100f;
            GhostUtilitySkillState.healFrequency = 1f / p.F("Interval");
        }
        /// <summary>
        /// Checked only on the authority with an input bank. Release must be seen before a fresh
        /// press, and that press ends the state early through SetNextStateToMain.
        /// </summary>
        private static void ShadowAfter(GhostUtilitySkillState __instance)
        {
            if (!P(2).Active || !P(2).B("Can Cancel") || !__instance.isAuthority || !__instance.inputBank) return;
            CancelData data = cancel.GetOrCreateValue(__instance);
            if (!__instance.inputBank.skill3.down) data.Released = true;
            else if (data.Released && __instance.inputBank.skill3.justPressed) __instance.outer.SetNextStateToMain();
        }
        private static Exception ShadowRestore(HealScope __state, Exception __exception) { if (__state != null) { GhostUtilitySkillState.healFractionPerTick = __state.Fraction; GhostUtilitySkillState.healFrequency = __state.Frequency; } return __exception; }

        /// <summary>
        /// The previous attacker is kept in __state so nested ProcessHitEnemy calls unwind to the
        /// right body.
        /// </summary>
        private static void RootBefore(DamageInfo damageInfo, out CharacterBody __state)
        {
            __state = rootAttacker; rootAttacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }
        /// <summary>
        /// As a finalizer it restores the outer attacker even when the hit processing throws.
        /// </summary>
        private static Exception RootRestore(CharacterBody __state, Exception __exception) { rootAttacker = __state; return __exception; }
        /// <summary>
        /// Affects only the Maelstrom root buff added during ProcessHitEnemy. Its duration is
        /// rebuilt from the first-copy value plus per-stack seconds for the attacker.
        /// </summary>
        private static void RootBuff(BuffDef buffDef, ref float duration)
        {
            Profile p = P(1);
            if (p.Active && rootAttacker && buffDef == RoR2Content.Buffs.LunarSecondaryRoot) duration = p.F("Root Duration") + Scale(p, rootAttacker, "Root Duration Per Stack");
        }

        /// <summary>
        /// Returning false skips the vanilla listener; an inactive profile returns true so vanilla
        /// runs. Stacks are added only on the server, to a living victim, and only when the
        /// monitored slot has stock unless application on cooldown is enabled. The roll uses proc
        /// times 100 as a percent chance, so proc 0.5 is a 50% chance.
        /// </summary>
        private static bool RuinDamage(object __instance, DamageReport damageReport)
        {
            Profile p = P(3);
            if (!p.Active) return true;
            if (!NetworkServer.active || damageReport == null || !damageReport.victim || !damageReport.victim.alive || !damageReport.victimBody) return false;
            LunarDetonatorPassiveAttachment passive = SurvivorSettings.Read(__instance, "passiveController") as LunarDetonatorPassiveAttachment;
            GenericSkill skill = passive ? passive.monitoredSkill : null;
            if (!skill || !p.B("Can Apply Ruin On Cooldown") && skill.stock <= 0) return false;
            if (!Util.CheckRoll(damageReport.damageInfo.procCoefficient * 100f, damageReport.attackerMaster)) return false;
            CharacterBody body = damageReport.victimBody;
            float duration = p.F("Ruin Debuff Duration") + Scale(p, skill.characterBody, "Ruin Duration Per Stack");
            // Existing Ruin timers on the victim are found by reflection and reset to the new
            // duration before the new stack is added, so all stacks expire together.
            if (p.B("Reapplying Resets Duration") && SurvivorSettings.Read(body, "timedBuffs") is IEnumerable timers)
                foreach (object item in timers)
                    if (SurvivorSettings.Read(item, "buffIndex") is BuffIndex index && index == RoR2Content.Buffs.LunarDetonationCharge.buffIndex)
                    { SurvivorSettings.Write(item, "timer", duration); SurvivorSettings.Write(item, "totalDuration", duration); }
            body.AddTimedBuff(RoR2Content.Buffs.LunarDetonationCharge, duration);
            return false;
        }
        /// <summary>
        /// Prefix on Begin, so the orb deals damage with the adjusted values. Example: attacker
        /// damage 20, two extra copies and 10% per stack add 20 × 20 / 100 = 4 to base damage. Proc
        /// and speed are always overwritten.
        /// </summary>
        private static void RuinOrb(LunarDetonatorOrb __instance)
        {
            Profile p = P(3);
            if (!p.Active) return;
            CharacterBody attacker = __instance.attacker ? __instance.attacker.GetComponent<CharacterBody>() : null;
            if (attacker) { __instance.baseDamage += attacker.damage * Scale(p, attacker, "Ruin Damage Per Stack (%)") / 100f; __instance.damagePerStack += attacker.damage * Scale(p, attacker, "Ruin Damage Per Debuff Stack Per Stack (%)") / 100f; }
            __instance.procCoefficient = p.F("Proc Coefficient");
            __instance.travelSpeed = p.F("Orb Speed");
        }

        /// <summary>
        /// Maps several tokens to generated text: a new token that the skill definition switches
        /// to, the original token, and further tokens for the secondary and special. Storing
        /// lambdas means the text follows the current config each time it is read.
        /// </summary>
        private static void RegisterDescriptions(Profile p)
        {
            string original = p.Definition.skillDescriptionToken;
            string token = "MELREVEX_HERESY_SKILL_" + p.Index;
            descriptions[token] = () => SkillDescription(p);
            descriptions[original] = () => SkillDescription(p);
            if (p.Index == 1) descriptions["MOFFEINHERETIC_SKILL_LUNAR_SECONDARY_REPLACEMENT_DESCRIPTION"] = () => SkillDescription(p);
            if (p.Index == 3) { descriptions["MOFFEINHERETIC_SKILL_LUNAR_SPECIAL_REPLACEMENT_DESCRIPTION"] = () => SkillDescription(p); descriptions["MELREVEX_MOFFEIN_RUIN_DESCRIPTION"] = () => SkillDescription(p); }
            p.Definition.skillDescriptionToken = token;
            SurvivorSettings.SetDescription(p.Skill, token, () => SkillDescription(p), original);
            descriptions[p.Item.descriptionToken] = () => ItemDescription(p);
            SurvivorSettings.SetText(p.Item.descriptionToken, () => ItemDescription(p));
        }
        /// <summary>
        /// Tokens held in descriptions win over the game's language table; a null token goes
        /// straight to the original.
        /// </summary>
        private static string LanguageText(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            return token != null && descriptions.TryGetValue(token, out Func<string> text) ? text() : orig(self, token);
        }
        private static string N(float value) => SurvivorSettings.Number(value);
        private static string D(float value) => SurvivorSettings.Damage(N(value) + "% damage");
        private static string Stack(float value, string unit) => " <style=cStack>(+" + N(value) + unit + " per stack)</style>";
        /// <summary>
        /// May be null, for example on a menu with no body; Copies then returns 1, so totals show
        /// the base values alone.
        /// </summary>
        private static CharacterBody DescriptionBody => LocalUserManager.GetFirstLocalUser()?.cachedBody;
        /// <summary>
        /// With totals true, adds the local body's extra-copy bonus; otherwise it returns the base
        /// setting.
        /// </summary>
        private static float V(Profile p, string key, string extra, bool totals) => p.F(key) + (totals ? Scale(p, DescriptionBody, extra) : 0f);
        /// <summary>
        /// Per-second Maelstrom damage divides per-hit damage by the interval: 175% every 0.2
        /// seconds shows as 875% per second. Each index returns its own sentence built from the
        /// same V totals.
        /// </summary>
        private static string SkillDescription(Profile p, bool totals = true)
        {
            string agile = p.Skill.AgileText;
            if (p.Index == 0) return (p.B("Rapid") ? SurvivorSettings.Utility("Rapid. ") : "") + agile + "Fire tracking shards that hit for " + D(V(p, "Initial Hit Damage (%)", "Initial Hit Damage Per Stack (%)", totals)) + " and detonate for " + D(V(p, "Detonation Damage (%)", "Detonation Damage Per Stack (%)", totals)) + ".";
            if (p.Index == 1)
            {
                string hit = p.B("Show Damage Per Tick") ? D(V(p, "Damage (%)", "Damage Per Stack (%)", totals)) + " every " + SurvivorSettings.Utility(N(p.F("Damage Interval")) + " seconds") : SurvivorSettings.Damage(N(V(p, "Damage (%)", "Damage Per Stack (%)", totals) / p.F("Damage Interval")) + "% damage per second");
                return agile + "Charge up a ball of blades that repeatedly deals " + hit + ". After a delay, explode for " + D(V(p, "Explosion Damage (%)", "Explosion Damage Per Stack (%)", totals)) + " and " + SurvivorSettings.Damage("root") + " enemies for " + SurvivorSettings.Utility(N(V(p, "Root Duration", "Root Duration Per Stack", totals)) + " seconds") + ".";
            }
            if (p.Index == 2) return agile + "Fade away, becoming " + SurvivorSettings.Utility("intangible") + " and gaining " + SurvivorSettings.Utility(N(V(p, "Movement Speed Boost (%)", "Movement Speed Per Stack (%)", totals)) + "% movement speed") + ". <style=cIsHealing>Heal for " + N(V(p, "Heal Per Interval (%)", "Heal Per Stack (%)", totals)) + "% of your maximum health</style> every " + SurvivorSettings.Utility(N(p.F("Interval")) + " seconds") + " for " + SurvivorSettings.Utility(N(V(p, "Duration", "Duration Per Stack", totals)) + " seconds") + "." + (p.B("Cleanses Debuffs") ? " <style=cIsUtility>Cleanse debuffs</style> on activation." : "") + (p.B("Can Cancel") ? " Reactivate to cancel." : "");
            return agile + "Dealing damage adds a stack of " + SurvivorSettings.Damage("Ruin") + " for " + SurvivorSettings.Utility(N(V(p, "Ruin Debuff Duration", "Ruin Duration Per Stack", totals)) + " seconds") + ". Activating the skill " + SurvivorSettings.Damage("detonates all Ruin stacks") + " at unlimited range, dealing " + D(V(p, "Damage (%)", p.Index == 3 ? "Ruin Damage Per Stack (%)" : "Damage Per Stack (%)", totals)) + " plus " + D(V(p, "Ruin Debuff Per Stack Extra Damage (%)", "Ruin Damage Per Debuff Stack Per Stack (%)", totals)) + " per stack of " + SurvivorSettings.Damage("Ruin") + ".";
        }
        /// <summary>
        /// An empty string when the per-stack value is zero, so items without stack scaling show no
        /// stack note.
        /// </summary>
        private static string Bonus(Profile p, string key, string suffix) => p.F(key) == 0f ? "" : Stack(p.F(key), suffix);
        /// <summary>
        /// Unlike the skill text it shows base values with per-stack notes, not totals for the
        /// local body.
        /// </summary>
        private static string ItemDescription(Profile p)
        {
            string text = "Replace your " + new[]{"primary","secondary","utility","special"}[p.Index] + " skill with " + SurvivorSettings.Utility(skillNames[p.Index]) + ".\n";
            if (p.Index == 0) text += "Fire tracking shards for " + D(p.F("Initial Hit Damage (%)")) + Bonus(p, "Initial Hit Damage Per Stack (%)", "% damage") + " that detonate for " + D(p.F("Detonation Damage (%)")) + Bonus(p, "Detonation Damage Per Stack (%)", "% damage") + ". Hold up to " + SurvivorSettings.Utility(p.Definition.baseMaxStock + " charges") + Bonus(p, "Charges Per Stack", "") + ".";
            if (p.Index == 1)
            {
                string hit = p.B("Show Damage Per Tick") ? D(p.F("Damage (%)")) + " every " + SurvivorSettings.Utility(N(p.F("Damage Interval")) + " seconds") : SurvivorSettings.Damage(N(p.F("Damage (%)") / p.F("Damage Interval")) + "% damage per second");
                text += "Charge a ball of blades that deals " + hit + Bonus(p, "Damage Per Stack (%)", "% damage per hit") + ". Explode for " + D(p.F("Explosion Damage (%)")) + Bonus(p, "Explosion Damage Per Stack (%)", "% damage") + " and " + SurvivorSettings.Damage("root") + " enemies for " + SurvivorSettings.Utility(N(p.F("Root Duration")) + " seconds") + Bonus(p, "Root Duration Per Stack", "s") + ".";
            }
            if (p.Index == 2) text += "Become " + SurvivorSettings.Utility("intangible") + " and gain " + SurvivorSettings.Utility(N(p.F("Movement Speed Boost (%)")) + "% movement speed") + Bonus(p, "Movement Speed Per Stack (%)", "%") + ". <style=cIsHealing>Heal for " + N(p.F("Heal Per Interval (%)")) + "% of maximum health</style>" + Bonus(p, "Heal Per Stack (%)", "% max HP") + " every " + SurvivorSettings.Utility(N(p.F("Interval")) + " seconds") + " for " + SurvivorSettings.Utility(N(p.F("Duration")) + " seconds") + Bonus(p, "Duration Per Stack", "s") + "." + (p.B("Cleanses Debuffs") ? " <style=cIsUtility>Cleanse debuffs</style> on activation." : "");
            if (p.Index == 3) text += "Dealing damage adds " + SurvivorSettings.Damage("Ruin") + " for " + SurvivorSettings.Utility(N(p.F("Ruin Debuff Duration")) + " seconds") + Bonus(p, "Ruin Duration Per Stack", "s") + ". Detonate all " + SurvivorSettings.Damage("Ruin stacks") + " for " + D(p.F("Damage (%)")) + Bonus(p, "Ruin Damage Per Stack (%)", "% damage") + " plus " + D(p.F("Ruin Debuff Per Stack Extra Damage (%)")) + Bonus(p, "Ruin Damage Per Debuff Stack Per Stack (%)", "% damage") + " per debuff stack.";
            return text + " Recharge after " + SurvivorSettings.Utility(N(p.Definition.baseRechargeInterval) + " seconds") + Bonus(p, "Cooldown Per Stack", "s") + ".";
        }
        /// <summary>
        /// Radius is read only for indices 0 and 1, the only profiles whose binders add "Explosion
        /// Radius".
        /// </summary>
        private static string ExtraStats(Profile p)
        {
            string text = "\nCooldown Per Extra Item: " + SurvivorSettings.Utility(N(p.F("Cooldown Per Stack")) + "s");
            if (p.Index < 2) text += "\nExplosion Radius: " + SurvivorSettings.Utility(N(p.F("Explosion Radius")) + "m");
            if (p.Index == 0) text += "\nImpact Proc: " + SurvivorSettings.Utility(N(p.F("Initial Hit Proc Coefficient"))) + "\nTracking Turn Rate: " + SurvivorSettings.Utility(N(p.F("Tracking Aggression")) + " degrees/s");
            if (p.Index == 1) text += "\nExplosion Proc: " + SurvivorSettings.Utility(N(p.F("Explosion Proc Coefficient"))) + "\nDamage Interval: " + SurvivorSettings.Utility(N(p.F("Damage Interval")) + "s");
            if (p.Index == 2) text += "\nHealing Interval: " + SurvivorSettings.Utility(N(p.F("Interval")) + "s");
            if (p.Index == 3) text += "\nApply Ruin On Cooldown: " + SurvivorSettings.Utility(p.B("Can Apply Ruin On Cooldown") ? "Yes" : "No") + "\nRefresh Ruin Duration: " + SurvivorSettings.Utility(p.B("Reapplying Resets Duration") ? "Yes" : "No");
            return text;
        }
        /// <summary>
        /// The projectile and speed defaults come from a new ThrowLunarSecondary instance read by
        /// reflection. RequireProjectile must run before NativeProc and BindProjectileBasics, which
        /// read components of the prefab.
        /// </summary>
        private static void BindHooksOfHeresy(Profile p)
        {
            p.Number("Cooldown Per Stack", 5f, 5f, "Additional cooldown seconds for each item after the first. First-copy cooldown is configured under the skill.", false);
            p.Number("Damage Per Stack (%)", 0f, 0f, "Additional base-damage percentage points per periodic hit per extra item.", false);
            p.Number("Explosion Damage Per Stack (%)", 0f, 0f, "Additional base-damage percentage points on explosion per extra item.", false);
            p.Number("Root Duration Per Stack", 3f, 3f, "Additional root seconds per extra item.", false);
            object state = EntityStateCatalog.InstantiateState(typeof(ThrowLunarSecondary));
            p.Projectile = SurvivorSettings.Read(state, "projectilePrefab") as GameObject;
            RequireProjectile(p);
            p.Number("Damage (%)", 175f, 175f, "Damage per periodic hit as a percentage of base damage.");
            p.Number("Damage Interval", .2f, .2f, "Time between repeated hits in seconds.", min: .001f);
            p.Number("Explosion Damage (%)", 700f, 700f, "Explosion damage as a percentage of base damage.");
            p.Number("Proc Coefficient", NativeProc(p), NativeProc(p), "Proc coefficient per periodic hit.");
            p.Number("Explosion Proc Coefficient", NativeExplosionProc(p), NativeExplosionProc(p), "Proc coefficient of the final explosion.");
            p.Number("Root Duration", 3f, 3f, "First-copy root duration in seconds.");
            p.Number("Minimum Velocity", SurvivorSettings.Value(state, "minSpeed", 0f), SurvivorSettings.Value(state, "minSpeed", 0f), "Projectile launch speed at minimum charge in metres per second.");
            p.Number("Maximum Velocity", SurvivorSettings.Value(state, "maxSpeed", 0f), SurvivorSettings.Value(state, "maxSpeed", 0f), "Projectile launch speed at full charge in metres per second.");
            // p.Skill.Sample is set in Load before BindSpecific runs, so the charge timing
            // defaults come from the sampled state.
            p.Number("Charge Duration", SurvivorSettings.Value(p.Skill.Sample, "baseDuration", 1f), SurvivorSettings.Value(p.Skill.Sample, "baseDuration", 1f), "Time required to fully charge before attack speed.", min: .001f);
            p.Number("Minimum Charge Duration", SurvivorSettings.Value(p.Skill.Sample, "minChargeDuration", .5f), SurvivorSettings.Value(p.Skill.Sample, "minChargeDuration", .5f), "Minimum time before releasing a charged shot.");
            p.Number("Throw Duration", SurvivorSettings.Value(state, "baseDuration", .2f), SurvivorSettings.Value(state, "baseDuration", .2f), "Throw animation time before attack speed.", min: .001f);
            p.Flag("Show Damage Per Tick", true, false, "Show damage per hit rather than damage per second.");
            BindProjectileBasics(p);
        }
        /// <summary>
        /// Vanilla values are taken from GhostUtilitySkillState statics; the interval's vanilla
        /// value guards against a zero frequency with a 0.001 floor.
        /// </summary>
        private static void BindStridesOfHeresy(Profile p)
        {
            p.Number("Cooldown Per Stack", 0f, 0f, "Additional cooldown seconds for each item after the first. First-copy cooldown is configured under the skill.", false);
            p.Number("Movement Speed Per Stack (%)", 0f, 0f, "Additional movement-speed percentage points per extra item.", false);
            p.Number("Heal Per Stack (%)", 1.5f, 0f, "Additional percentage of maximum health restored per interval per extra item.", false);
            p.Number("Duration Per Stack", 3f, 3f, "Additional duration seconds per extra item.", false);
            p.Number("Movement Speed Boost (%)", 30f, (GhostUtilitySkillState.moveSpeedCoefficient - 1f) * 100f, "Movement-speed boost while intangible.");
            p.Number("Heal Per Interval (%)", 1.5f, GhostUtilitySkillState.healFractionPerTick * 100f, "Percentage of maximum health healed each tick.");
            p.Number("Interval", .2f, 1f / Math.Max(.001f, GhostUtilitySkillState.healFrequency), "Seconds between healing ticks.", min: .001f);
            p.Number("Duration", 3f, GhostUtilitySkillState.baseDuration, "First-copy duration in seconds.", min: .001f);
            p.Flag("Can Cancel", false, false, "Press utility again after releasing it to cancel early. Heretic's passive can independently enable this.");
            p.Flag("Cleanses Debuffs", true, false, "Cleanse debuffs, damage over time and stun on activation. Keeps positive buffs and cooldown debuffs, including bands.");
        }
        /// <summary>
        /// Rapid is an item-level flag read by Apply and the descriptions. The steering component
        /// is required, and the default turn rate is twice the prefab's value.
        /// </summary>
        private static void BindVisionsOfHeresy(Profile p)
        {
            p.Number("Cooldown Per Stack", 2f, 2f, "Additional cooldown seconds for each item after the first. First-copy cooldown is configured under the skill.", false);
            p.Flag("Rapid", false, false, "Cooldown is reduced by attack speed. Overrides Moffein Heretic's Visions attack-speed setting.", false);
            p.Number("Initial Hit Damage Per Stack (%)", 0f, 0f, "Additional base-damage percentage points on impact per extra item.", false);
            p.Number("Detonation Damage Per Stack (%)", 0f, 0f, "Additional base-damage percentage points on detonation per extra item.", false);
            p.Number("Charges Per Stack", 12f, 12f, "Additional charges per extra item, rounded down.", false);
            p.Projectile = FireLunarNeedle.projectilePrefab;
            RequireProjectile(p);
            p.Number("Initial Hit Damage (%)", 5f, 5f, "Impact damage as a percentage of base damage.");
            p.Number("Initial Hit Proc Coefficient", .1f, .1f, "Proc coefficient of the initial impact.");
            p.Number("Detonation Damage (%)", 120f, 120f, "Detonation damage as a percentage of base damage.");
            p.Number("Proc Coefficient", NativeExplosionProc(p), NativeExplosionProc(p), "Detonation proc coefficient.");
            p.Number("Damage Interval", FireLunarNeedle.baseDuration, FireLunarNeedle.baseDuration, "Minimum time between shots before attack speed.", min: .001f);
            ProjectileSteerTowardTarget steer = p.Projectile.GetComponent<ProjectileSteerTowardTarget>();
            if (!steer) throw new InvalidOperationException("Hungering Gaze steering component was not found.");
            p.Number("Tracking Aggression", steer.rotationSpeed * 2f, steer.rotationSpeed, "Homing turn rate in degrees per second; default is twice vanilla.");
            BindProjectileBasics(p);
        }
    }
}
