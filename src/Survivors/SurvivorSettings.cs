/*
 * Holds shared configuration helpers for survivor tweaks: it binds BepInEx config entries for a
 * skill's stocks, cooldown, sprint flags, damage, timing and projectile speed, and later writes
 * the chosen values back into the game's SkillDef and CharacterBody objects. A Skill is created
 * from a SkillDef and its entity-state type, then Bind and the other Bind methods create its
 * entries, and ApplyDefinition copies them onto the definition once Loaded is true. Skill
 * descriptions are served live through Harmony patches on localization and tooltips, so text built
 * from current config values is produced when it is requested. The class also includes reflection
 * read/write helpers, stock-string parsing, damage text formatting and a sprite recolouring
 * routine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using RaldaLio;
using ConfigManager = Config.ConfigManager;
using UnityEngine;

namespace Tweaks.Survivors;

internal static class SurvivorSettings
{
    /// <summary>
    /// Pairs one SkillDef with its config entries and keeps the definition's values from
    /// construction time, so settings can always be reapplied relative to the vanilla numbers.
    /// </summary>
    internal sealed class Skill
    {
        internal readonly string Section;
        internal readonly SkillDef Definition;
        /// <summary>
        /// Captured in the constructor because SetDescription keys the live description on this
        /// token, even if the definition's token changes later.
        /// </summary>
        internal readonly string NativeDescriptionToken;
        internal bool Periodic;
        internal readonly Type StateType;
        internal Type SprintPolicyState;
        /// <summary>
        /// A fresh instance of the skill's entity state, used only as a source of default field
        /// values read through Value.
        /// </summary>
        internal readonly object Sample;
        internal readonly ConfigEntry<bool> Enabled;
        /// <summary>
        /// Native keyword list with the agile keyword removed, so ApplyDefinition can rebuild the
        /// list and add or drop that keyword from the current setting.
        /// </summary>
        readonly string[] nativeKeywords;
        readonly bool nativeCancelSprintOnUse, nativeCancelSkillOnSprint;
        internal ConfigEntry<float> Damage, Interval, Proc, Duration, Radius, ProjectileSpeed;
        internal float NativeProjectileSpeed;
        bool variableProjectileSpeed;
        internal ConfigEntry<BulletFalloff> Falloff;
        internal ConfigEntry<AreaFalloff> Area;
        ConfigEntry<int> stocks;
        ConfigEntry<string> recharge, consumed, required;
        ConfigEntry<float> cooldown;
        ConfigEntry<bool> agile, cancelSprint, combat, cooldownAfter;
        int nativeRecharge, nativeConsume, nativeRequired;
        internal bool Loaded;
        /// <summary>
        /// "All" is matched after trimming and ignoring case; a null or numeric entry yields false.
        /// </summary>
        internal bool RechargeAll => string.Equals(ConfigManager.Get(recharge)?.Trim(), "All", StringComparison.OrdinalIgnoreCase);
        internal bool ConsumeAll => string.Equals(ConfigManager.Get(consumed)?.Trim(), "All", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Consuming all stocks implies requiring all of them, matching ApplyDefinition, which
        /// never lets required stocks fall below consumed stocks.
        /// </summary>
        internal bool RequireAll => ConsumeAll || string.Equals(ConfigManager.Get(required)?.Trim(), "All", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Multiplies the sample's damage coefficient when Bind builds the default damage
        /// percentage, so it must be set before Bind is called with damage true.
        /// </summary>
        internal float DamageFactor = 1f;
        /// <summary>
        /// Only changed for SlideState, where Bind sets it to jumpDuration divided by duration.
        /// </summary>
        internal float AirDurationRatio = 1f;

        /// <summary>
        /// Reads the native sprint flags and keywords before any config is applied, because
        /// ApplyDefinition overwrites these same SkillDef fields.
        /// </summary>
        internal Skill(string section, SkillDef definition, Type type, ConfigEntry<bool> enabled)
        {
            Section = section;
            Definition = definition;
            NativeDescriptionToken = definition.skillDescriptionToken;
            StateType = type;
            Enabled = enabled;
            nativeCancelSprintOnUse = definition.cancelSprintingOnActivation;
            nativeCancelSkillOnSprint = definition.canceledFromSprinting;
            nativeKeywords = (definition.keywordTokens ?? []).Where(token => token != "KEYWORD_AGILE").ToArray();
            Sample = EntityStateCatalog.InstantiateState(type);
        }

        /// <summary>
        /// Creates the config entries for this skill. The changed* arguments replace only the
        /// default value; the "Vanilla" text in each description still shows the definition's own
        /// value. When explosive is true, the three stock strings default to "1".
        /// </summary>
        internal void Bind(float? changedCooldown = null, int? changedStocks = null, bool? changedAgile = null,
            bool explosive = false, bool damage = false, bool interval = false, string durationField = null,
            bool area = false, float nativeProc = 1f, int? nativeConsumeOverride = null,
            bool? changedCombat = null)
        {
            // Stock entries are strings so that "All" can be accepted; Stock turns them into
            // numbers later.
            stocks = Int(Section, "Base Stocks", changedStocks ?? Definition.baseMaxStock, Definition.baseMaxStock, "Maximum number of stocks.");
            nativeRecharge = Definition.rechargeStock;
            nativeConsume = nativeConsumeOverride ?? Definition.stockToConsume;
            nativeRequired = Definition.requiredStock;
            recharge = ConfigManager.Bind(Section, "Stocks Recharged Per Cooldown",
                explosive ? "1" : "" + Definition.rechargeStock,
                "Stocks restored per cooldown. Use a whole number or All. Vanilla: " + Definition.rechargeStock + ".");
            consumed = ConfigManager.Bind(Section, "Stocks Consumed On Use",
                explosive ? "1" : "" + nativeConsume,
                "Stocks consumed per use. Use a whole number or All. Vanilla: " + nativeConsume + ".");
            required = ConfigManager.Bind(Section, "Stocks Required To Use",
                explosive ? "1" : "" + Definition.requiredStock,
                "Stocks needed to use the skill. Use a whole number or All. Cannot be lower than the stocks consumed. Vanilla: " + Definition.requiredStock + ".");
            cooldown = Float(Section, "Cooldown", changedCooldown ?? Definition.baseRechargeInterval, Definition.baseRechargeInterval, "Cooldown in seconds.");
            // A skill counts as natively agile only when it neither stops sprinting on use nor is
            // cancelled by sprinting.
            bool nativeAgile = !Definition.cancelSprintingOnActivation && !Definition.canceledFromSprinting;
            agile = Bool(Section, "Agile", changedAgile ?? nativeAgile, nativeAgile, "Allow the skill to be used while sprinting.");
            cancelSprint = Bool(Section, "Cancelled From Sprinting", Definition.canceledFromSprinting,
                Definition.canceledFromSprinting,
                "Cancel the skill when sprinting. Always false while Agile is enabled.");
            combat = Bool(Section, "Combat Skill", changedCombat ?? Definition.isCombatSkill, Definition.isCombatSkill, "Count the skill as combat.");
            cooldownAfter = Bool(Section, "Cooldown Starts After Duration", Definition.beginSkillCooldownOnSkillEnd,
                Definition.beginSkillCooldownOnSkillEnd,
                "Wait until the skill ends before starting its cooldown.");
            if (damage) {
                // Coefficient 2.5 with DamageFactor 1 gives a default of 250%. When the sample has
                // no damageCoefficient field, it falls back to 100%.
                float percent = Value(Sample, "damageCoefficient", 1f) * DamageFactor * 100f;
                BindDamage(percent, nativeProc: Value(Sample, "procCoefficient", nativeProc));
            }
            if (interval) {
                // The field that holds the time between attacks depends on the state type name;
                // other states use baseDuration, with a default of 0.1 s when the field cannot be
                // read.
                string field = StateType.Name == "FireBarrage" ? "baseDurationBetweenShots"
                    : StateType.Name == "FireShotgunBlast" ? "delayBetweenShotgunBlasts" : "baseDuration";
                float value = Value(Sample, field, .1f);
                Interval = Float(Section, "Damage Interval", value, value, "Seconds between attacks before attack speed is applied.", .001f);
            }
            if (durationField != null) {
                float value = Value(Sample, durationField, 1f);
                Duration = Float(Section, "Duration", value, value, "Duration in seconds.", .001f);
                // The .001 floor on the divisor avoids division by zero. For example, jumpDuration
                // 0.6 with duration 1.2 gives a ratio of 0.5.
                if (StateType.Name == "SlideState") AirDurationRatio = Value(Sample, "jumpDuration", value) / Math.Max(.001f, value);
            }
            if (area) {
                // Reads as 0 when the state has no blastRadius, and the radius entry then defaults
                // to 0.
                float radius = Value(Sample, "blastRadius");
                Area = ConfigManager.Bind(Section, "AOE Damage Falloff", AreaFalloff.None, "Damage falloff from the centre of the explosion. Vanilla: None.");
                Radius = Float(Section, "AOE Radius", radius, radius, "Explosion radius in metres.");
            }
        }

        internal bool CooldownAfterDuration => ConfigManager.Get(cooldownAfter);

        /// <summary>
        /// Can also be called directly, without Bind, to set a damage percentage that the state
        /// sample does not supply; periodic only changes the description and sets Periodic.
        /// </summary>
        internal void BindDamage(float nativePercent, float? defaultPercent = null, float nativeProc = 1f, bool periodic = false, float? defaultProc = null)
        {
            Periodic = periodic;
            Damage = Float(Section, "Damage (%)", defaultPercent ?? nativePercent, nativePercent,
                periodic ? "Damage per tick as a percentage of base damage." : "Damage per hit as a percentage of base damage.");
            Proc = Float(Section, "Proc Coefficient",
                defaultProc ?? (StateType.Name == "ThrowCycloneKickable" ? .5f : nativeProc),
                nativeProc, "Proc coefficient per hit.");
            // The native falloff is selected by state type name: buckshot for FireShotgunBlast,
            // default falloff for the three listed states, and none for all others.
            BulletFalloff nativeFalloff = StateType.Name == "FireShotgunBlast" ? BulletFalloff.Buckshot
                : StateType.Name == "FirePistol2" || StateType.Name == "FireBarrage" || StateType.Name == "FireShotgun2"
                    ? BulletFalloff.Default : BulletFalloff.None;
            Falloff = ConfigManager.Bind(Section, "Damage Falloff", nativeFalloff,
                "Damage falloff over distance. Vanilla: " + nativeFalloff + ".");
        }

        /// <summary>
        /// Finds the native speed in one of two ways. If the state sample has both
        /// projectileMinSpeed and projectileMaxSpeed, it uses their average and marks the speed as
        /// variable. Otherwise it uses the first component on the prefab that exposes a float
        /// desiredForwardSpeed. If neither is found, it throws.
        /// </summary>
        internal void BindProjectileSpeed(GameObject prefab, float defaultMultiplier = 1f, float? defaultSpeed = null)
        {
            float min = Value(Sample, "projectileMinSpeed", -1f), max = Value(Sample, "projectileMaxSpeed", -1f);
            variableProjectileSpeed = min >= 0f && max >= 0f;
            float value = variableProjectileSpeed ? (min + max) * .5f : -1f;
            // Components are searched in GetComponents order, and the first readable float wins.
            if (value < 0f) foreach (Component component in prefab.GetComponents<Component>())
                    if (Read(component, "desiredForwardSpeed") is float speed) { value = speed; break; }
            if (value < 0f || float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidOperationException("Could not read the projectile speed for " + Section + ".");
            NativeProjectileSpeed = value;
            // When min equals max, there is no variation to preserve, so the plain wording is
            // used.
            string description = variableProjectileSpeed && min != max
                ? "Average launch speed in metres per second. Keeps the usual variation in launch speed."
                : "Initial projectile speed in metres per second.";
            ProjectileSpeed = Float(Section, "Projectile Speed (m/s)", defaultSpeed ?? value * defaultMultiplier, value, description);
        }

        /// <summary>
        /// With variable speed, the game's rolled speed is scaled by the configured ratio. For
        /// example, if min is 40 and max is 60 (native 50), the config is 100 and the roll is 45,
        /// the result is 45 × 100 / 50 = 90. In every other case the configured speed is returned
        /// as is.
        /// </summary>
        internal float LaunchSpeed(float original)
        {
            float speed = ConfigManager.Get(ProjectileSpeed);
            return variableProjectileSpeed && NativeProjectileSpeed > 0f && original >= 0f ? original * speed / NativeProjectileSpeed : speed;
        }

        /// <summary>
        /// Does nothing until Loaded is true, so the entries must already be bound by then.
        /// </summary>
        internal void ApplyDefinition()
        {
            if (!Loaded) return;
            int stockCount = ConfigManager.Get(stocks);
            Definition.baseMaxStock = stockCount;
            Definition.rechargeStock = Stock(ConfigManager.Get(recharge), stockCount, nativeRecharge);
            Definition.stockToConsume = Stock(ConfigManager.Get(consumed), stockCount, nativeConsume);
            // Example: with 3 stocks, consumed "All" and required "1", consumed becomes 3 and
            // required becomes max(3, 1) = 3.
            Definition.requiredStock = Math.Max(Definition.stockToConsume, Stock(ConfigManager.Get(required), stockCount, nativeRequired));
            Definition.baseRechargeInterval = ConfigManager.Get(cooldown);
            bool autoSprintManaged = AutoSprintManaged, allowAgile = ConfigManager.Get(agile);
            // When the auto-sprint plugin handles any of this skill's states, both sprint flags
            // keep their native values and the Agile and cancel settings are ignored. Otherwise
            // Agile turns off both flags.
            Definition.cancelSprintingOnActivation = autoSprintManaged ? nativeCancelSprintOnUse : !allowAgile;
            Definition.canceledFromSprinting = autoSprintManaged ? nativeCancelSkillOnSprint
                : !allowAgile && ConfigManager.Get(cancelSprint);
            Definition.isCombatSkill = ConfigManager.Get(combat);
            Definition.beginSkillCooldownOnSkillEnd = ConfigManager.Get(cooldownAfter);
            // The keyword list is reset to the native list on every call, so repeated calls never
            // stack the agile keyword.
            Definition.keywordTokens = nativeKeywords;
            SetKeyword("KEYWORD_AGILE", autoSprintManaged ? !nativeCancelSprintOnUse && !nativeCancelSkillOnSprint : allowAgile);
        }

        internal void SetKeyword(string token, bool enabled = true)
        {
            if (!Loaded || string.IsNullOrEmpty(token)) return;
            IEnumerable<string> current = Definition.keywordTokens ?? [];
            // Distinct removes duplicates, both when adding a token that is already present and
            // from the native list.
            Definition.keywordTokens = (enabled ? current.Concat([token]) : current.Where(value => value != token)).Distinct().ToArray();
        }

        /// <summary>
        /// SprintPolicyState may be null; AutoSprintHandles returns false for null.
        /// </summary>
        internal bool AutoSprintManaged => AutoSprintHandles(Definition.activationState.stateType)
            || AutoSprintHandles(StateType) || AutoSprintHandles(SprintPolicyState);
        /// <summary>
        /// The same rule that ApplyDefinition uses for the agile keyword, used here for description
        /// text.
        /// </summary>
        bool IsAgile => AutoSprintManaged ? !nativeCancelSprintOnUse && !nativeCancelSkillOnSprint : ConfigManager.Get(agile);
        internal string AgileText => IsAgile ? "<style=cIsUtility>Agile.</style> " : "";
    }

    const string AutoSprintGuid = "com.modauthor.RTAutoSprintEx";
    static BaseUnityPlugin autoSprintPlugin;
    static ISet<string> autoSprintBlockedStates, autoSprintDelayedStates;
    static MethodInfo registerAutoSprintBlock;
    /// <summary>
    /// Looks up the auto-sprint plugin by GUID and reads its state sets and registration method
    /// through reflection. Once the plugin instance is stored, the lookup is not repeated while
    /// that object is alive. If the plugin's RT_enabled flag is not true, the sets stay null, and
    /// every query then reports the state as not handled.
    /// </summary>
    static void FindAutoSprint()
    {
        if (!autoSprintPlugin && Chainloader.PluginInfos.TryGetValue(AutoSprintGuid, out var info) && info.Instance) {
            autoSprintPlugin = info.Instance;
            Type type = autoSprintPlugin.GetType();
            // RT_enabled is read as a static field, while the two sets are read from the plugin
            // instance.
            if (type.Field("RT_enabled")?.GetValue(null) is not bool enabled || !enabled) return;
            autoSprintBlockedStates = type.Field("stateSprintDisableList")?.GetValue(autoSprintPlugin) as ISet<string>;
            autoSprintDelayedStates = type.Field("stateAnimationDelayList")?.GetValue(autoSprintPlugin) as ISet<string>;
            registerAutoSprintBlock = type.Method("RT_SprintDisableMessage", [typeof(string)]);
        }
    }

    /// <summary>
    /// True when the state's full type name is in either the plugin's blocked set or its delayed
    /// set.
    /// </summary>
    internal static bool AutoSprintHandles(Type stateType)
    {
        if (stateType?.FullName == null) return false;
        FindAutoSprint();
        return autoSprintBlockedStates?.Contains(stateType.FullName) == true || autoSprintDelayedStates?.Contains(stateType.FullName) == true;
    }

    internal static void RegisterAutoSprintBlock(Type stateType)
    {
        if (stateType?.FullName == null) return;
        FindAutoSprint();
        // Only asks the plugin to block a state that is not yet in its blocked set; if the method
        // was not found, nothing happens.
        if (autoSprintBlockedStates?.Contains(stateType.FullName) != true) registerAutoSprintBlock?.Invoke(autoSprintPlugin, [stateType.FullName]);
    }
    internal enum AreaFalloff { None, Linear, HalfLinear, QuarterLinear, SweetSpot }
    internal enum BulletFalloff { None, Default, Buckshot }

    /// <summary>
    /// Binds one float entry per base and per-level CharacterBody stat, plus the base jump count,
    /// and writes them all back in Apply.
    /// </summary>
    internal sealed class Stats
    {
        readonly Dictionary<string, ConfigEntry<float>> values = new();
        internal Stats(string section, CharacterBody body, Dictionary<string, float> defaults = null)
        {
            // Each row pairs a config label with the CharacterBody field suffix; "base" or "level"
            // is added in front, for example baseMaxHealth and levelMaxHealth.
            string[,] fields = {
                { "Health", "MaxHealth" }, { "Shield", "MaxShield" }, { "Health Regen", "Regen" },
                { "Damage", "Damage" }, { "Armour", "Armor" }, { "Move Speed", "MoveSpeed" },
                { "Attack Speed", "AttackSpeed" }, { "Critical Chance", "Crit" }, { "Jump Power", "JumpPower" },
                { "Acceleration", "Acceleration" }, { "Sprint Speed Multiplier", "SprintingSpeedMultiplier" }
            };
            foreach (string scope in new[] { "base", "level" }) for (int i = 0; i < fields.GetLength(0); i++) {
                string field = scope + fields[i, 1];
                // Stats that CharacterBody does not declare as fields are skipped, so no entry is
                // created for them.
                if (typeof(CharacterBody).Field(field) == null) continue;
                float value = Value(body, field);
                // A saved default keyed by the full field name, such as "baseDamage", replaces the
                // body's own value as the default; the vanilla text still shows the body's value.
                float defaultValue = defaults != null && defaults.TryGetValue(field, out float saved) ? saved : value;
                // Armour may go down to −10000; every other stat has a minimum of 0.
                values[field] = Float(section, fields[i, 0] + (scope == "base" ? "" : " Per Level"), defaultValue, value,
                    scope == "base" ? "Base " + fields[i, 0].ToLowerInvariant() + "."
                    : fields[i, 0] + " gained per level.", field.Contains("Armor") ? -10000f : 0f);
            }
            // Only a base jump count is bound, because it is outside the loop.
            if (typeof(CharacterBody).Field("baseJumpCount") != null) {
                float jumps = Value(body, "baseJumpCount");
                values["baseJumpCount"] = Float(section, "Jump Count", jumps, jumps, "Number of jumps before landing.", 0f);
            }
        }
        internal void Apply(CharacterBody body)
        {
            // Write converts each float to the field's type, so the jump count is converted to an
            // int.
            foreach (var value in values) Write(body, value.Key, ConfigManager.Get(value.Value));
        }
    }

    /// <summary>
    /// Maps a localization token to a function that builds its text from current config values;
    /// BeforeDescription reads this map.
    /// </summary>
    static readonly Dictionary<string, Func<string>> descriptions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by skill name token, so RefreshTooltip can find a description from a tooltip title.
    /// </summary>
    static readonly Dictionary<string, Func<string>> skillDescriptions = new(StringComparer.Ordinal);
    internal static ConfigEntry<bool> TickDescriptions;
    static bool descriptionHookInstalled;

    /// <summary>
    /// Registers the same description under the skill's native description token, any alternate
    /// tokens, its name token (for tooltips) and token. Empty tokens are skipped.
    /// </summary>
    internal static void SetDescription(Skill skill, string token, Func<string> description, params string[] alternateTokens)
    {
        if (!string.IsNullOrEmpty(skill.NativeDescriptionToken)) descriptions[skill.NativeDescriptionToken] = description;
        foreach (string alternate in alternateTokens) if (!string.IsNullOrEmpty(alternate)) descriptions[alternate] = description;
        if (!string.IsNullOrEmpty(skill.Definition.skillNameToken)) skillDescriptions[skill.Definition.skillNameToken] = description;
        SetText(token, description);
    }

    /// <summary>
    /// Besides storing the function, this adds a one-time snapshot through LanguageAPI for lookups
    /// that bypass the patched method. The three Harmony patches are installed only on the first
    /// call with a valid token.
    /// </summary>
    internal static void SetText(string token, Func<string> description)
    {
        if (string.IsNullOrEmpty(token) || description == null) return;
        descriptions[token] = description;
        LanguageAPI.Add(token, description());
        if (descriptionHookInstalled) return;
        Harmony harmony = new("quameTia.sybeVia.SurvivorDescriptions");
        harmony.Patch(typeof(Language).Method("GetLocalizedStringByToken", [typeof(string)]),
            prefix: new HarmonyMethod(typeof(SurvivorSettings), nameof(BeforeDescription)));
        harmony.Patch(typeof(TooltipProvider).Property(nameof(TooltipProvider.bodyText)).GetGetMethod(),
            postfix: new HarmonyMethod(typeof(SurvivorSettings), nameof(AfterTooltipBody)));
        harmony.Patch(typeof(TooltipProvider).Method(nameof(TooltipProvider.SetContent)),
            postfix: new HarmonyMethod(typeof(SurvivorSettings), nameof(AfterTooltipContent)));
        descriptionHookInstalled = true;
    }

    internal static void SetSkillText(SkillDef skill, Func<string> description)
    {
        if (!skill || description == null) return;
        if (!string.IsNullOrEmpty(skill.skillNameToken)) skillDescriptions[skill.skillNameToken] = description;
        SetText(skill.skillDescriptionToken, description);
    }

    static bool BeforeDescription(string __0, ref string __result)
    {
        // A null token is looked up as an empty string. Unknown tokens return true, so the
        // original lookup runs.
        if (!descriptions.TryGetValue(__0 ?? "", out Func<string> description)) return true;
        // Returning false skips the original method, so the text is always rebuilt from current
        // config.
        __result = description();
        return false;
    }

    /// <summary>
    /// Finds a description by title token, then by body token, then by comparing the override title
    /// with each registered skill's localized name. The new text replaces everything before the
    /// first blank line, and the rest of the body is kept after it.
    /// </summary>
    static string RefreshTooltip(TooltipProvider tooltip, string body)
    {
        if (!skillDescriptions.TryGetValue(tooltip.titleToken ?? "", out Func<string> description)
            && !descriptions.TryGetValue(tooltip.bodyToken ?? "", out description)) {
            if (string.IsNullOrEmpty(tooltip.overrideTitleText)) return body;
            foreach (var pair in skillDescriptions) if (string.Equals(tooltip.overrideTitleText, Language.GetString(pair.Key), StringComparison.Ordinal)) {
                    description = pair.Value;
                    break;
                }
            if (description == null) return body;
        }
        // For example, "Fires a shot.\n\nCooldown: 4s" keeps "\n\nCooldown: 4s" and puts the
        // description in front. CRLF blank lines are tried second.
        int attributes = (body ?? "").IndexOf("\n\n", StringComparison.Ordinal);
        if (attributes < 0) attributes = (body ?? "").IndexOf("\r\n\r\n", StringComparison.Ordinal);
        // Without a blank line the whole body is replaced; the slice is reached only when a blank
        // line was found, so body is not null there.
        return description() + (attributes < 0 ? "" : body[attributes..]);
    }

    static void AfterTooltipBody(TooltipProvider __instance, ref string __result)
    {
        __result = RefreshTooltip(__instance, __result);
    }

    /// <summary>
    /// Rebuilds the body from the override text, or else from the localized body token, and sets
    /// the override only when the refreshed text differs.
    /// </summary>
    static void AfterTooltipContent(TooltipProvider __instance)
    {
        string body = string.IsNullOrEmpty(__instance.overrideBodyText) ? (__instance.bodyToken == null ? null : Language.GetString(__instance.bodyToken))
            : __instance.overrideBodyText;
        string description = RefreshTooltip(__instance, body);
        if (description != body) __instance.overrideBodyText = description;
    }

    internal static void BindGeneral()
    {
        // The null-coalescing assignment binds the entry only on the first call.
        TickDescriptions ??= ConfigManager.BindBool("Survivors - 00 General",
                "Show Damage Per Tick", true,
                "Show damage per tick and the time between ticks instead of damage per second. Vanilla: False.");
    }

    /// <summary>
    /// Builds a new sprite of the original's rect size with recoloured pixels. The source texture
    /// is copied through a temporary render texture so that its pixels can be read, then each
    /// sprite triangle is rasterised and sampled through its UVs. Pixels outside every triangle
    /// stay transparent.
    /// </summary>
    internal static Sprite RecolourIcon(Sprite original, string name, float targetHue, bool recolourAll = false, bool rotate = false)
    {
        int width = Mathf.RoundToInt(original.rect.width), height = Mathf.RoundToInt(original.rect.height);
        int textureWidth = original.texture.width, textureHeight = original.texture.height;
        RenderTexture previous = RenderTexture.active, readable = null;
        Texture2D pixels = null, generated = null;
        Sprite sprite = null;
        try {
            readable = RenderTexture.GetTemporary(textureWidth, textureHeight, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // The Blit copy makes the source readable on the CPU even if the texture asset was not
            // imported as readable.
            Graphics.Blit(original.texture, readable);
            RenderTexture.active = readable;
            pixels = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false, false);
            pixels.ReadPixels(new Rect(0f, 0f, textureWidth, textureHeight), 0, 0, false);
            pixels.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            Color32[] original32 = pixels.GetPixels32();
            Color[] recoloured = new Color[width * height];

            Vector2[] vertices = original.vertices;
            Vector2[] uvs = original.uv;
            ushort[] triangles = original.triangles;
            for (int index = 0; index + 2 < triangles.Length; index += 3) {
                int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2];
                // Sprite vertices are in local units relative to the pivot; multiplying by
                // pixelsPerUnit and adding the pivot gives pixel coordinates within the sprite
                // rect.
                Vector2 a0 = vertices[a] * original.pixelsPerUnit + original.pivot;
                Vector2 b0 = vertices[b] * original.pixelsPerUnit + original.pivot;
                Vector2 c0 = vertices[c] * original.pixelsPerUnit + original.pivot;
                float denominator = (b0.y - c0.y) * (a0.x - c0.x) + (c0.x - b0.x) * (a0.y - c0.y);
                // Triangles with almost no area are skipped to avoid dividing by nearly zero.
                if (Mathf.Abs(denominator) < .0001f) continue;
                // The bounding box is clamped to the output size, so parts of a triangle outside
                // the rect are dropped.
                int left = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a0.x, Mathf.Min(b0.x, c0.x))));
                int right = Mathf.Min(width - 1, Mathf.CeilToInt(Mathf.Max(a0.x, Mathf.Max(b0.x, c0.x))));
                int bottom = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a0.y, Mathf.Min(b0.y, c0.y))));
                int top = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(a0.y, Mathf.Max(b0.y, c0.y))));
                for (int y = bottom; y <= top; y++) for (int x = left; x <= right; x++) {
                    float px = x + .5f, py = y + .5f;
                    // Barycentric weights at the pixel centre; a small negative tolerance keeps
                    // pixels on shared edges.
                    float wa = ((b0.y - c0.y) * (px - c0.x) + (c0.x - b0.x) * (py - c0.y)) / denominator;
                    float wb = ((c0.y - a0.y) * (px - c0.x) + (a0.x - c0.x) * (py - c0.y)) / denominator;
                    float wc = 1f - wa - wb;
                    if (wa < -.0001f || wb < -.0001f || wc < -.0001f) continue;
                    Vector2 uv = uvs[a] * wa + uvs[b] * wb + uvs[c] * wc;
                    // Nearest-neighbour sampling, with clamping so that UVs of exactly 1 stay
                    // inside the texture.
                    int sampleX = Mathf.Clamp(Mathf.FloorToInt(uv.x * textureWidth), 0, textureWidth - 1);
                    int sampleY = Mathf.Clamp(Mathf.FloorToInt(uv.y * textureHeight), 0, textureHeight - 1);
                    Color color = original32[sampleY * textureWidth + sampleX];
                    Color.RGBToHSV(color, out float hue, out float saturation, out float value);
                    // By default only pixels with hue between 0.12 and 0.4 and enough saturation
                    // and brightness are changed; recolourAll lowers both thresholds and ignores
                    // hue. Fully transparent pixels are never changed.
                    bool shouldRecolour = color.a > 0f && saturation > (recolourAll ? .04f : .2f)
                        && value > (recolourAll ? .03f : .12f)
                        && (recolourAll || (hue >= .12f && hue <= .4f));
                    if (shouldRecolour) {
                        hue = targetHue;
                        if (recolourAll) saturation = Mathf.Max(.5f, saturation);
                        // Brightness is raised by 12%, or 25% with recolourAll, and capped at 1;
                        // alpha is kept from the source.
                        value = Mathf.Min(1f, value * (recolourAll ? 1.25f : 1.12f));
                        Color replacement = Color.HSVToRGB(hue, saturation, value);
                        replacement.a = color.a;
                        color = replacement;
                    }
                    // Rotate mirrors both axes, which turns the image 180 degrees.
                    int targetX = rotate ? width - 1 - x : x, targetY = rotate ? height - 1 - y : y;
                    recoloured[targetY * width + targetX] = color;
                }
            }

            generated = new Texture2D(width, height, TextureFormat.RGBA32, false, false) {
                name = name, filterMode = original.texture.filterMode, wrapMode = TextureWrapMode.Clamp
            };
            generated.SetPixels(recoloured);
            generated.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // Sprite.Create expects the pivot as a fraction of the rect, while the original pivot
            // is in pixels.
            Vector2 pivot = new Vector2(original.pivot.x / width, original.pivot.y / height);
            sprite = Sprite.Create(generated, new Rect(0f, 0f, width, height), pivot, original.pixelsPerUnit);
            sprite.name = name;
            return sprite;
        } catch {
            if (sprite) UnityEngine.Object.Destroy(sprite);
            if (generated) UnityEngine.Object.Destroy(generated);
            throw;
        } finally {
            RenderTexture.active = previous;
            if (readable) RenderTexture.ReleaseTemporary(readable);
            if (pixels) UnityEngine.Object.Destroy(pixels);
        }
    }

    /// <summary>
    /// Up to three decimals, with trailing zeros dropped and a dot separator: 12.3456 becomes
    /// "12.346", and 5 becomes "5".
    /// </summary>
    internal static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The accepted range is minimum to 1,000,000, and the vanilla value is added to the
    /// description.
    /// </summary>
    internal static ConfigEntry<float> Float(string section, string key, float value, float vanilla, string description, float minimum = 0f) =>
        ConfigManager.Bind(section, key, value, new ConfigDescription(description + " Vanilla: " + Number(vanilla) + ".",
            new AcceptableValueRange<float>(minimum, 1000000f)));

    internal static ConfigEntry<int> Int(string section, string key, int value, int vanilla, string description, int minimum = 0) =>
        ConfigManager.Bind(section, key, value, new ConfigDescription(description + " Vanilla: " + vanilla + ".",
            new AcceptableValueRange<int>(minimum, 1000000)));

    internal static ConfigEntry<bool> Bool(string section, string key, bool value, bool vanilla = false, string description = "") =>
        ConfigManager.BindBool(section, key, value, description + " Vanilla: " + (vanilla ? "True" : "False") + ".");

    /// <summary>
    /// Tries a field first and then a property with the same name; a null object or a missing
    /// member gives null.
    /// </summary>
    internal static object Read(object obj, string field) => obj?.GetType().Field(field)?.GetValue(obj)
        ?? obj?.GetType().Property(field)?.GetValue(obj);

    /// <summary>
    /// Any IConvertible value, such as an int or a bool, is converted to float; anything else
    /// returns the fallback.
    /// </summary>
    internal static float Value(object obj, string field, float fallback = 0f)
    {
        return Read(obj, field) is IConvertible value ? value.ToSingle(CultureInfo.InvariantCulture) : fallback;
    }

    internal static void Write(object obj, string field, object value)
    {
        var info = obj?.GetType().Field(field);
        // Only fields are written; if the name is missing, nothing is done.
        if (info != null) info.SetValue(obj, Convert.ChangeType(value, info.FieldType, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The first 0.5 s of holding does not count. Example: held 2 and timer 3 gives 3 − 1.5 = 1.5;
    /// the result never goes below 0.
    /// </summary>
    internal static float CookRemaining(float held, float timer) => Math.Max(0f, timer - Math.Max(0f, held - .5f));
    /// <summary>
    /// Compounds the bonus for each earlier enemy: a 20% bonus after 2 enemies gives 1.2² = 1.44.
    /// </summary>
    internal static float PierceMultiplier(float bonus, int previousEnemies) => (float)Math.Pow(1f + bonus / 100f, previousEnemies);

    /// <summary>
    /// "All" returns maximum, a number is clamped to 0..maximum, and anything else returns the
    /// fallback, capped at maximum. For example, "5" with a maximum of 3 gives 3.
    /// </summary>
    internal static int Stock(string value, int maximum, int fallback)
    {
        if (string.Equals(value?.Trim(), "All", StringComparison.OrdinalIgnoreCase)) return maximum;
        return int.TryParse(value, out int stocks) ? Math.Max(0, Math.Min(maximum, stocks)) : Math.Min(maximum, fallback);
    }

    internal static int Reload(string value, int maximum, int fallback = 0)
    {
        // Null is treated as "Vanilla" and returns the fallback.
        value = value?.Trim() ?? "Vanilla";
        if (string.Equals(value, "Vanilla", StringComparison.OrdinalIgnoreCase)) return fallback;
        // Percentages are clamped to 0–100 and rounded down: "50%" of 5 gives 2, and "150%" of 4
        // gives 4.
        if (value.EndsWith("%") && float.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float percent) && !float.IsNaN(percent) && !float.IsInfinity(percent))
            return (int)Math.Floor(maximum * Math.Max(0f, Math.Min(100f, percent)) / 100f);
        return int.TryParse(value, out int stocks) ? Math.Max(0, Math.Min(maximum, stocks)) : fallback;
    }

    internal static string Damage(string text) => "<style=cIsDamage>" + text + "</style>";
    internal static string Utility(string text) => "<style=cIsUtility>" + text + "</style>";

    /// <summary>
    /// Non-periodic damage, or damage with no positive interval, is shown as a flat percentage.
    /// Otherwise the general setting chooses between per-tick text and a per-second rate, for
    /// example 50% every 0.25 s or 200% per second.
    /// </summary>
    internal static string DamageText(float percent, float interval = 0f, bool periodic = true)
    {
        if (!periodic || interval <= 0f) return Damage(Number(percent) + "% damage");
        return ConfigManager.Get(TickDescriptions) ? Damage(Number(percent) + "% damage") + " every " + Utility(Number(interval) + " seconds")
            : Damage(Number(percent / interval) + "% damage per second");
    }
}
