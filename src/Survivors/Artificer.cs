/*
 * Reworks the Artificer survivor's eight skills and base stats from config through Harmony
 * patches. Init binds the startup switches. When changes are enabled, it registers a content-pack
 * provider, which can add a Voltaic Surge skill, and defers the rest to Load at application load.
 * Load finds each enabled skill's SkillDefs on the Mage body prefab and builds a Profile for each
 * one, whose config entries Bind creates. It then installs patches that either rewrite
 * entity-state fields around a patched call (BeforeState and EndScope) or adjust projectiles,
 * bullets, blasts and stock use as they happen. Apply pushes config into definitions and text at
 * load and on every settings change.
 */
using R2API;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Mage;
using EntityStates.Mage.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using Config;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Tweaks.Survivors;

/// <summary>
/// Every member is static. Load fills the profile tables and patch bookkeeping, and the Harmony
/// hook methods below read them. Patch finds those hooks by name on this class, so renaming one
/// breaks its patch.
/// </summary>
internal static class Artificer
{
    /// <summary>
    /// Display names indexed 0 to 7. The same index selects the StateNames entry, the per-skill
    /// config section and the Profile index used everywhere: 0 and 1 are bolts, 2 and 3 are
    /// charged, 4 is the wall, 5 is shards, 6 is Flamethrower and 7 is Ion Surge.
    /// </summary>
    private static readonly string[] Names =
    [
        "Flame Bolt", "Plasma Bolt", "Charged Nano-Bomb", "Cast Nano-Spear",
        "Snapfreeze", "Tectonic Blast", "Flamethrower", "Ion Surge"
    ];

    /// <summary>
    /// Type suffixes under EntityStates.Mage. For indices 2 and 3 these are the throw states, while
    /// the SkillDefs activate the matching Charge states, so several places treat those two indices
    /// specially.
    /// </summary>
    private static readonly string[] StateNames =
    [
        "Weapon.FireFireBolt", "Weapon.FireLightningBolt", "Weapon.ThrowNovabomb",
        "Weapon.ThrowIcebomb", "Weapon.PrepWall", "Weapon.FireEarthShards",
        "Weapon.Flamethrower", "FlyUpState"
    ];

    /// <summary>
    /// Prefix for the config sections. Each skill's section is this root, a dash and the skill's
    /// display name.
    /// </summary>
    private const string Root = "Survivors - 06 Artificer";
    private const string StatsRoot = "Survivor-Stats - 06 Artificer";

    /// <summary>
    /// Resolves a type in the game assembly from a suffix, so "Weapon.PrepWall" becomes
    /// EntityStates.Mage.Weapon.PrepWall. It returns null when no such type exists, and Load then
    /// logs the skill as unavailable.
    /// </summary>
    private static Type State(string suffix)
    {
        return typeof(EntityState).Assembly.GetType($"EntityStates.Mage.{suffix}");
    }

    /// <summary>
    /// Creates a throwaway state through the catalog so that Bind can read its serialized field
    /// values as the vanilla defaults.
    /// </summary>
    private static object Sample(string suffix)
    {
        return EntityStateCatalog.InstantiateState(State(suffix));
    }

    /// <summary>
    /// Yields null for a null state or a missing outer machine. Unity object truthiness also treats
    /// a destroyed machine as missing.
    /// </summary>
    private static CharacterBody Body(EntityState state)
    {
        return state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
    }

    private static bool IsArtificer(CharacterBody body)
    {
        // Compares body indices with the prefab loaded in Load. Until Load has run, prefabBody is
        // null and every body is rejected.
        return body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
    }

    /// <summary>
    /// Maps a running state to its Profile. Returns null when the state is not a handled Mage state
    /// or its skill has no profile.
    /// </summary>
    private static Profile ForState(EntityState state)
    {
        // The added surge state has a profile only while the expanded path is active; otherwise it
        // keeps its own behaviour.
        if (state is VoltaicSurgeState)
        {
            return profiles.TryGetValue(7, out Profile surge) && expanded ? surge : null;
        }

        Type type = state?.GetType();
        // Only states declared in the two Mage namespaces are considered, so null or foreign
        // states end here.
        if (type == null ||
            type.Namespace is not ("EntityStates.Mage" or "EntityStates.Mage.Weapon"))
        {
            return null;
        }

        // Charge states map to the index of their throw skill. Other states match the last dot
        // segment of a StateNames entry, so "Weapon.Flamethrower" gives "Flamethrower" at index 6.
        // No match gives -1, which never has a profile.
        int index = type.Name == "ChargeNovabomb"
            ? 2
            : type.Name == "ChargeIcebomb"
                ? 3
                : Array.FindIndex(StateNames,
                    s => s[(s.LastIndexOf('.') + 1)..] == type.Name);
        // On the expanded path, profile 7 belongs to the added surge state, so the native
        // FlyUpState gets no profile and keeps vanilla values.
        return profiles.TryGetValue(index, out Profile p) && (index != 7 || !expanded)
            ? p
            : null;
    }

    internal static void Init()
    {
        // Every switch is bound before the master switch is checked, so the entries exist in the
        // config file even when changes are disabled.
        SurvivorSettings.BindGeneral();
        enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true,
            "Enable Artificer changes. Restart to apply. Vanilla: False.");
        statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true,
            "Enable Artificer stat changes. Restart to apply. Vanilla: False.");
        // One switch per skill, keyed by display name. CollectContent and Load look them up with
        // the same strings.
        foreach (string name in Names)
        {
            switches[name] = ConfigManager.BindStartupBool($"{Root} - {name}", "Changes Enabled", true,
                $"Enable {name} changes. Restart to apply. Vanilla: False.");
        }

        voltaicEnabled = ConfigManager.BindStartupBool($"{Root} - Voltaic Surge", "Changes Enabled", true,
            "Add Voltaic Surge when Artificer Extended is installed. " +
            "Uses the Ion Surge settings and leaves Extended's Ion Surge unchanged. " +
            "Restart to apply. Vanilla: False.");

        // With the master switch off, nothing is registered: no content, patches or per-skill
        // settings are created.
        if (!enabled.Value)
        {
            return;
        }

        // Load reads the expanded flag and the voltaic skill, which CollectContent and
        // SurgeContent set.
        ContentManager.collectContentPackProviders += CollectContent;
        RoR2Application.onLoad += Load;
    }

    private static void CollectContent(ContentManager.AddContentPackProviderDelegate add)
    {
        // The surge skill is added only when its own switch and the Ion Surge switch are on and
        // the plugin with that GUID is loaded. Otherwise expanded stays false and Ion Surge
        // follows the native FlyUpState path.
        if (!voltaicEnabled.Value || !switches["Ion Surge"].Value ||
            !Chainloader.PluginInfos.TryGetValue("com.Borbo.ArtificerExtended", out var artificer))
        {
            return;
        }

        expanded = true;
        // The passive type and its method are found by name through reflection. Either can end up
        // null, and NotifyPassive then does nothing.
        passiveType = artificer.Instance.GetType().Assembly
            .GetType("ArtificerExtended.Passive.AltArtiPassive");
        passiveCast = passiveType == null
            ? null
            : AccessTools.Method(passiveType, "SkillCast");
        add(new SurgeContent());
    }

    /// <summary>
    /// Builds a recoloured copy of the native icon by painting a cyan bent stripe into its
    /// bottom-right third. It returns the original for a null sprite, in batch mode, or when any
    /// step throws.
    /// </summary>
    private static Sprite SurgeIcon(Sprite original)
    {
        if (!original || Application.isBatchMode)
        {
            return original;
        }

        // The active render target is saved so the finally block can restore it, even when reading
        // the pixels fails.
        RenderTexture prior = RenderTexture.active;
        RenderTexture temp = null;
        try
        {
            int width = (int)original.rect.width;
            int height = (int)original.rect.height;
            // The whole atlas texture is blitted to a temporary target, so its pixels are read
            // back from the GPU rather than from the source texture's memory.
            temp = RenderTexture.GetTemporary(original.texture.width, original.texture.height, 0);
            Graphics.Blit(original.texture, temp);
            RenderTexture.active = temp;
            Texture2D icon = new(width, height, TextureFormat.RGBA32, false);
            // Copies only the sprite's rect from the atlas to the origin of the new texture.
            icon.ReadPixels(original.rect, 0, 0);
            // The loops cover the bottom-right third, with px and py running from 0 to 1 across
            // it. A pixel is painted when px lies within 0.09 of a line whose offset drops from
            // 0.45 to 0.25 above py 0.5. At py 0.25 the centre is 0.45 + 0.1 = 0.55, and just
            // above 0.5 it jumps back from 0.65 to 0.45, which gives the bend.
            for (int y = 0; y < height / 3; y++)
            {
                for (int x = 0; x < width / 3; x++)
                {
                    float px = x / (width / 3f);
                    float py = y / (height / 3f);
                    if (Math.Abs(px - ((py > 0.5f ? 0.25f : 0.45f) + (py * 0.4f))) < 0.09f)
                    {
                        icon.SetPixel(width - (width / 3) + x, y, new Color(0.35f, 0.95f, 1f, 1f));
                    }
                }
            }

            icon.Apply();
            icon.name = "MELREVEXVoltaicSurgeIcon";
            // The new sprite covers the whole new texture, has a centred pivot and uses the
            // original pixels-per-unit, so it shows at the same size.
            return Sprite.Create(icon, new Rect(0, 0, width, height), new Vector2(.5f, .5f),
                original.pixelsPerUnit);
        }
        catch (Exception error)
        {
            RaldaLio.Log.Warning($"Could not create Voltaic Surge icon: {error.Message}");
            return original;
        }
        finally
        {
            RenderTexture.active = prior;
            // The temporary target is released only if GetTemporary succeeded before an exception.
            if (temp) RenderTexture.ReleaseTemporary(temp);
        }
    }

    /// <summary>
    /// Content-pack provider that clones the native Ion Surge SkillDef into Voltaic Surge and
    /// registers the clone together with its entity state type.
    /// </summary>
    private sealed class SurgeContent : IContentPackProvider
    {
        public string identifier => "quameTia.sybeVia.VoltaicSurge";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Loads synchronously inside the coroutine. The clone keeps every native field that is
            // not overwritten below.
            SkillDef native = Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Mage/MageBodyFlyUp.asset").WaitForCompletion();
            voltaic = Object.Instantiate(native);
            voltaic.name = voltaic.skillName = "MELREVEXVoltaicSurge";
            voltaic.skillNameToken = "MELREVEX_SURGE_LIGHTNING_NAME";
            voltaic.skillDescriptionToken = "MELREVEX_SURGE_LIGHTNING_DESCRIPTION";
            voltaic.activationState = new SerializableEntityStateType(typeof(VoltaicSurgeState));
            // Sprinting neither cancels the skill nor is cancelled by it.
            voltaic.cancelSprintingOnActivation = voltaic.canceledFromSprinting = false;
            voltaic.baseRechargeInterval = 8f;
            // One charge, one charge used per cast and one restocked per recharge, with an 8
            // second base cooldown.
            voltaic.stockToConsume = voltaic.requiredStock = voltaic.rechargeStock = voltaic.baseMaxStock = 1;
            voltaic.icon = SurgeIcon(native.icon);
            LanguageAPI.Add(voltaic.skillNameToken, "Voltaic Surge");
            // The same pack holds the skill and the state type, and GenerateContentPackAsync
            // copies it to the game so the catalogs include both.
            content.skillDefs.Add(new[] { voltaic });
            content.entityStateTypes.Add(new[] { typeof(VoltaicSurgeState) });
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(content, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        private readonly ContentPack content = new();
    }

    /// <summary>
    /// Applies a Harmony patch whose hook methods are private statics on this class, named by
    /// string. A missing target throws MissingMethodException, which ends Load through its catch.
    /// </summary>
    private static void Patch(Type type, string method,
        string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
    {
        MethodInfo target = type == null ? null : AccessTools.Method(type, method, args);
        if (target == null)
        {
            throw new MissingMethodException(type?.FullName, method);
        }

        // The key joins the target's method handle with the hook names. Asking for the same hooks
        // on the same method twice, for example an inherited method reached through two state
        // types, patches it only once.
        if (!patches.Add($"{target.MethodHandle.Value}:{prefix}:{postfix}:{finalizer}"))
        {
            return;
        }

        harmony.Patch(target,
            prefix == null ? null : new HarmonyMethod(typeof(Artificer), prefix),
            postfix == null ? null : new HarmonyMethod(typeof(Artificer), postfix),
            null,
            finalizer == null ? null : new HarmonyMethod(typeof(Artificer), finalizer));
    }

    /// <summary>
    /// Runs at application load. Any exception is logged, stops the remaining setup and leaves the
    /// patches already applied in place.
    /// </summary>
    private static void Load()
    {
        try
        {
            prefabBody = Addressables
                .LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageBody.prefab")
                .WaitForCompletion().GetComponent<CharacterBody>();
            // Read before stats.Apply touches the prefab, so launch defaults and surge speed
            // scaling use the prefab's original move speed.
            nativeMoveSpeed = prefabBody.baseMoveSpeed;
            harmony = new Harmony("quameTia.sybeVia.Survivors.Artificer");
            if (statsEnabled.Value)
            {
                // Passes the prefab to the shared stats helper together with default values for
                // five body fields.
                stats = new SurvivorSettings.Stats(StatsRoot, prefabBody, new Dictionary<string, float>
                {
                    ["baseMaxHealth"] = 55f,
                    ["levelMaxHealth"] = 16.5f,
                    ["baseMaxShield"] = 55f,
                    ["levelMaxShield"] = 16.5f,
                    ["baseAcceleration"] = 60f
                });

                stats.Apply(prefabBody);
                // The Awake postfix applies the same stats to each new Artificer body instance.
                Patch(typeof(CharacterBody), "Awake", postfix: nameof(AfterBodyAwake));
            }

            // Adds Voltaic Surge as a new special-slot variant that copies the unlock requirement
            // of the variant with the native Ion Surge name token.
            if (expanded && voltaic)
            {
                GenericSkill surge = prefabBody.GetComponent<SkillLocator>()?.special;
                if (!surge || !surge.skillFamily)
                    throw new MissingMemberException("Artificer special skill family unavailable.");
                // Variant is a struct, so when nothing matches, FirstOrDefault returns a default
                // value and the new variant gets a null unlockable.
                SkillFamily.Variant lightning = surge.skillFamily.variants.FirstOrDefault(
                    v => v.skillDef && v.skillDef.skillNameToken == "MAGE_SPECIAL_LIGHTNING_NAME");
                SkillFamily.Variant variant = new()
                {
                    skillDef = voltaic,
                    unlockableDef = lightning.unlockableDef,
                    viewableNode = new ViewablesCatalog.Node(voltaic.skillNameToken, false, null)
                };
                // variants is a plain array, so it is replaced by a longer copy.
                surge.skillFamily.variants = surge.skillFamily.variants.Concat(new[] { variant }).ToArray();
            }

            // Every distinct SkillDef across all skill families on the body, including the variant
            // added above.
            SkillDef[] candidates = prefabBody.GetComponents<GenericSkill>()
                .Where(g => g.skillFamily)
                .SelectMany(g => g.skillFamily.variants.Select(v => v.skillDef)).Where(d => d)
                .Distinct().ToArray();
            for (int i = 0; i < Names.Length; i++)
            {
                if (!switches[Names[i]].Value)
                {
                    continue;
                }

                Type type = State(StateNames[i]);
                if (type == null)
                {
                    RaldaLio.Log.Warning($"Artificer skill unavailable: {Names[i]}");
                    continue;
                }

                // On the expanded path, Ion Surge applies only to the added skill. Otherwise
                // SkillDefs are matched by activation state, with 2 and 3 matched on their Charge
                // states. Several matches each get their own profile.
                SkillDef[] matches = i == 7 && expanded
                    ? voltaic ? new[] { voltaic } : []
                    : candidates.Where(
                        d => d.activationState.stateType == State(i == 2
                            ? "Weapon.ChargeNovabomb"
                            : i == 3
                                ? "Weapon.ChargeIcebomb"
                                : StateNames[i])).ToArray();
                if (matches.Length == 0)
                {
                    RaldaLio.Log.Warning($"Artificer skill unavailable: {Names[i]}");
                    continue;
                }

                foreach (SkillDef definition in matches)
                {
                    Profile profile = new()
                    {
                        Index = i,
                        Skill = new SurvivorSettings.Skill($"{Root} - {Names[i]}", definition, type, switches[Names[i]])
                    };
                    Bind(profile);
                    // Marked as loaded only after Bind has created every entry; a throw inside
                    // Bind skips this and ends Load.
                    profile.Skill.Loaded = true;
                    // profiles keeps the first definition per index and is used for state-based
                    // lookups. allProfiles and definitions hold every matching SkillDef, for Apply
                    // and the stock patches.
                    if (!profiles.ContainsKey(i)) profiles[i] = profile;
                    allProfiles.Add(profile);
                    definitions[definition] = profile;
                    // Registers text for the stat display. Extra and the proc getter read config
                    // each time they are called, so the text follows later changes.
                    LookingGlassSkillStats.Register(
                        definition, () => Extra(profile), () => ConfigManager.Get(profile.Skill.Proc));
                }

                // The added surge skill's state is not hooked here; its profile is reached through
                // ForState's special case.
                if (i == 7 && expanded) continue;
                // Every other handled state runs OnEnter and FixedUpdate inside a value scope.
                HookState(type);
                // The wall state fires its projectile on exit, so that call gets the same scope.
                if (i == 4) Patch(type, "OnExit", "BeforeState", finalizer: nameof(EndScope));
                // Charged skills also hook their Charge states, where BeforeState sets
                // baseDuration instead of damage fields.
                if (i is 2 or 3) HookState(State(i == 2 ? "Weapon.ChargeNovabomb" : "Weapon.ChargeIcebomb"));
            }

            // The shared hooks are installed only when at least one skill has a profile. Each hook
            // filters on a known definition or on Artificer ownership.
            if (profiles.Count > 0)
            {
                // These three hooks carry out the RequireAll, RechargeAll and ConsumeAll stock
                // options of each definition.
                Patch(typeof(SkillDef), "HasRequiredStockAndDelay", postfix: nameof(AfterRequired));
                Patch(typeof(SkillDef), "GetRechargeStock", postfix: nameof(AfterRecharge));
                Patch(typeof(SkillDef), "OnExecute", "BeforePayment", finalizer: nameof(AfterPayment));
                // Only the FireProjectileInfo overload of FireProjectile is patched.
                Patch(typeof(ProjectileManager), "FireProjectile", "BeforeProjectile",
                    args: [typeof(FireProjectileInfo)]);
                // Projectile settings are applied at Start and right after InitializeProjectile.
                // Whichever runs first adds the marker, and the marker check makes the other call
                // return early.
                Patch(typeof(ProjectileController), "Start", "BeforeProjectileStart");
                Patch(typeof(ProjectileManager), "InitializeProjectile",
                    postfix: nameof(AfterProjectileInitialized));
                // The TakeDamage prefix applies distance falloff to hits from marked projectiles.
                Patch(typeof(HealthComponent), "TakeDamage", "BeforeProjectileDamage");
                Patch(typeof(BlastAttack), "Fire", "BeforeBlast");
            }

            if (profiles.ContainsKey(6))
            {
                // The native FireGauntlet is skipped unless AfterTick calls it, and
                // BulletAttack.Fire gets the configured proc and falloff while a Flamethrower
                // state is active.
                Patch(State(StateNames[6]), "FireGauntlet", "BeforeFlameShot");
                Patch(typeof(BulletAttack), "Fire", "BeforeBullet", args: []);
                // CanExecute turns false while a Flamethrower state is running on any state
                // machine of the slot's object.
                Patch(typeof(SkillDef), "CanExecute", postfix: nameof(AfterCanExecute));
            }

            if (profiles.ContainsKey(2) || profiles.ContainsKey(3))
            {
                // Needed only when a charged skill can float while charging.
                Patch(typeof(CharacterMotor), "UpdateVelocity", postfix: nameof(AfterChargeVelocity));
            }

            if (profiles.ContainsKey(4))
            {
                // While wall controllers spawn walkers or projectiles, parentWall points to the
                // spawning wall's group, so the spawned objects join the same cast.
                Patch(typeof(ProjectileMageFirewallController), "CreateWalkers",
                    "BeforeWallChildren", finalizer: nameof(AfterWallChildren));
                Patch(typeof(ProjectileMageFirewallWalkerController), "HandleProjectileGeneration",
                    "BeforeWallChildren", finalizer: nameof(AfterWallChildren));
            }

            if (profiles.ContainsKey(7))
            {
                // Landing hooks give Ion Surge users one landing without fall damage within the
                // configured time.
                Patch(typeof(GlobalEventManager), "OnCharacterHitGroundServer",
                    "BeforeLanding", finalizer: nameof(AfterLanding));
                Patch(typeof(GlobalEventManager), "IsImmuneToFallDamage",
                    postfix: nameof(AfterFallImmunity));
            }

            // Only the native FlyUpState is scoped here and has its move-speed reads replaced by
            // the configured launch speed.
            if (profiles.ContainsKey(7) && !expanded)
            {
                Patch(State("FlyUpState"), "HandleMovements", "BeforeState", finalizer: nameof(EndScope));
                // This call bypasses Patch, so the transpiler is neither checked for duplicates
                // nor recorded in the patches set.
                harmony.Patch(
                    AccessTools.Method(State("FlyUpState"), "HandleMovements"),
                    transpiler: new HarmonyMethod(typeof(Artificer), nameof(SurgeMovementIL)));
            }

            // Settings changes reapply definitions and text. States read their field values from
            // config on each patched call, so those need no reapply.
            ConfigManager.EffectiveSettingsChanged += Apply;
            Apply();
        }
        catch (Exception error)
        {
            RaldaLio.Log.Warning($"Artificer changes could not be loaded: {error}");
        }
    }

    /// <summary>
    /// AfterEnter and AfterTick add per-skill behaviour once the original method has run with the
    /// scoped values.
    /// </summary>
    private static void HookState(Type type)
    {
        Patch(type, "OnEnter", "BeforeState", "AfterEnter", "EndScope");
        Patch(type, "FixedUpdate", "BeforeState", "AfterTick", "EndScope");
    }

    /// <summary>
    /// Binds a percentage limited to 0 to 100 and appends the vanilla value to the description.
    /// </summary>
    private static ConfigEntry<float> Chance(string section, string name, float value, float native, string description)
    {
        return ConfigManager.Bind(section, name, value, new ConfigDescription(
            $"{description} Vanilla: {SurvivorSettings.Number(native)}%.", new AcceptableValueRange<float>(0f, 100f)));
    }

    /// <summary>
    /// Creates all config entries for one profile, taking vanilla defaults from a sample state and
    /// the projectile prefab. A missing prefab part throws, which ends Load.
    /// </summary>
    private static void Bind(Profile p)
    {
        SurvivorSettings.Skill skill = p.Skill;
        object sample = skill.Sample;
        // Flamethrower and Ion Surge are bound as explosive.
        skill.Bind(explosive: p.Index is 6 or 7);
        // Indices 0 to 5 are projectile skills, and their prefab is read from the sample state.
        if (p.Index <= 5)
        {
            p.Projectile = SurvivorSettings.Read(sample, "projectilePrefab") as GameObject;
            if (!p.Projectile) throw new MissingMemberException($"Projectile unavailable for {Names[p.Index]}");
        }

        // Damage is kept as a percentage, so a coefficient of 2.8 becomes 280. Ion Surge reads its
        // blast coefficient instead.
        float damage = SurvivorSettings.Value(sample, p.Index == 7 ? "blastAttackDamageCoefficient" : "damageCoefficient", 1f) * 100f;
        // Proc comes from the state for Flamethrower and Ion Surge and from the projectile
        // controller for the others.
        float proc = p.Index == 7
            ? SurvivorSettings.Value(sample, "blastAttackProcCoefficient", 1f)
            : p.Index == 6
                ? SurvivorSettings.Value(sample, "procCoefficientPerTick", 1f)
                : p.Projectile.GetComponent<ProjectileController>().procCoefficient;
        if (p.Index is 2 or 3)
        {
            p.Minimum = SurvivorSettings.Float(skill.Section, "Min Damage (%)", 400f,
                SurvivorSettings.Value(sample, "minDamageCoefficient", 0f) * 100f,
                "Damage at minimum charge as a percentage of base damage.", 0f);
            skill.Damage = SurvivorSettings.Float(skill.Section, "Max Damage (%)", p.Index == 2 ? 2000f : 1500f,
                SurvivorSettings.Value(sample, "maxDamageCoefficient", 0f) * 100f,
                "Damage at full charge as a percentage of base damage.", 0f);
            skill.Proc = SurvivorSettings.Float(skill.Section, "Proc Coefficient", proc, proc,
                "Proc coefficient per hit.", 0f);
            skill.Falloff = ConfigManager.Bind(skill.Section, "Damage Falloff",
                SurvivorSettings.BulletFalloff.None, "Damage falloff over distance. Vanilla: None.");
            // Charge time is read from the Charge state, not from the throw state sampled above.
            object charge = Sample(p.Index == 2 ? "Weapon.ChargeNovabomb" : "Weapon.ChargeIcebomb");
            p.ChargeTime = SurvivorSettings.Float(skill.Section, "Charge Time", 2f,
                SurvivorSettings.Value(charge, "baseDuration", 0f),
                "Time to fully charge in seconds, before attack speed is applied.", 0.001f);
            p.FloatWhileCharging = SurvivorSettings.Bool(skill.Section, "Float While Charging", true, false,
                "Hold your height while charging.");
        }
        else if (p.Index == 6)
        {
            // Vanilla per-tick damage is the total coefficient divided by ceil(duration ×
            // frequency), never fewer than one tick. A duration of 2 at 5 per second gives 10
            // ticks, so a total of 20 shows as 200% per tick.
            float native = SurvivorSettings.Value(sample, "baseFlamethrowerDuration", 0f);
            float frequency = SurvivorSettings.Value(sample, "tickFrequency", 0f);
            int nativeTicks = Math.Max(1, (int)Math.Ceiling(native * frequency));
            skill.BindDamage(SurvivorSettings.Value(sample, "totalDamageCoefficient", 0f) / nativeTicks * 100f,
                defaultPercent: 100f, nativeProc: proc, periodic: true);
            skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", 3f, native,
                "Flamethrower duration in seconds.", 0.001f);
            // Ticks include both ends of the duration, so the vanilla equivalent is nativeTicks +
            // 1 and the spacing is duration / (ticks − 1); see FlameInterval.
            flameTicks = SurvivorSettings.Int(skill.Section, "Ticks Over Duration", 22, nativeTicks + 1,
                "Number of damage ticks over the duration at base attack speed.", 1);
            flameRange = SurvivorSettings.Float(skill.Section, "Range", 30f,
                SurvivorSettings.Value(sample, "maxDistance", 0f),
                "Maximum distance the flames reach, in metres.", 0f);
            skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius",
                SurvivorSettings.Value(sample, "radius", 0f), SurvivorSettings.Value(sample, "radius", 0f),
                "Radius of the flames in metres.", 0f);
            flameBurn = Chance(skill.Section, "Burn Chance (%)", 100f,
                SurvivorSettings.Value(sample, "ignitePercentChance", 0f),
                "Chance for each hit to ignite the target.");
            cancelFlames = SurvivorSettings.Bool(skill.Section, "Can Cancel", true, false,
                "Press the skill again to end Flamethrower early.");
        }
        else if (p.Index == 7)
        {
            skill.Damage = SurvivorSettings.Float(skill.Section, "Damage (%)", damage, damage,
                "Damage per hit as a percentage of base damage.", 0f);
            skill.Proc = SurvivorSettings.Float(skill.Section, "Proc Coefficient", proc, proc,
                "Proc coefficient per hit.", 0f);
        }
        else
        {
            // Only indices 0, 1, 4 and 5 reach here. The bolts get a 300% default, and the wall
            // and shards pass null to BindDamage.
            skill.BindDamage(damage, p.Index >= 2 ? null : 300f, proc, false);
        }

        if (p.Index <= 5)
        {
            // Projectiles moved by a character controller instead of ProjectileSimple take their
            // speed from the controller's velocity; BeforeProjectileStart writes it back.
            if (!p.Projectile.GetComponent<ProjectileSimple>() && p.Projectile.GetComponent<ProjectileCharacterController>())
            {
                ProjectileCharacterController controller = p.Projectile.GetComponent<ProjectileCharacterController>();
                skill.ProjectileSpeed = SurvivorSettings.Float(skill.Section, "Projectile Speed (m/s)",
                    controller.velocity, controller.velocity, "Projectile speed in metres per second.", 0f);
            }
            else skill.BindProjectileSpeed(p.Projectile);
            BindArea(p);
        }

        if (p.Index < 2)
        {
            // The vanilla value comes from the definition's attackSpeedBuffsRestockSpeed flag; a
            // missing or non-bool field counts as false.
            p.Rapid = SurvivorSettings.Bool(skill.Section, "Rapid", true,
                SurvivorSettings.Read(skill.Definition, "attackSpeedBuffsRestockSpeed") is bool b && b,
                "Reduce the cooldown with attack speed.");
            if (p.Index == 0)
                boltBurn = Chance(skill.Section, "Burn Chance (%)", 100f, 100f,
                    "Chance for each bolt to ignite its targets.");
        }

        if (p.Index == 2)
        {
            ProjectileProximityBeamController source = p.Projectile.GetComponent<ProjectileProximityBeamController>();
            if (!source) throw new MissingMemberException("Nano-Bomb lightning bolts unavailable.");
            // Bolt damage is a percentage of the bomb's own damage, taken from the bomb's
            // proximity beam controller.
            boltDamage = SurvivorSettings.Float(skill.Section, "Bolt Damage (%)", 10f,
                source.damageCoefficient * 100f,
                "Damage per lightning bolt as a percentage of the Nano-Bomb's damage.", 0f);
            boltProc = SurvivorSettings.Float(skill.Section, "Bolt Proc Coefficient", .3f,
                source.procCoefficient, "Proc coefficient of the lightning bolts.", 0f);
            Rigidbody body = p.Projectile.GetComponent<Rigidbody>();
            // The vanilla value is the projectile Rigidbody's useGravity; a projectile without a
            // Rigidbody counts as false.
            gravity = SurvivorSettings.Bool(skill.Section, "Affected By Gravity", true,
                body && body.useGravity, "Allow gravity to curve the Nano-Bomb's flight.");
        }

        // Breadth-first walk over the walkerPrefab and firePillarPrefab fields of every component,
        // collecting each prefab the wall spawns. The Contains check stops cycles and duplicates.
        if (p.Index == 4)
        {
            Queue<GameObject> queue = new();
            queue.Enqueue(p.Projectile);
            while (queue.Count > 0)
            {
                GameObject current = queue.Dequeue();
                foreach (Component component in current.GetComponents<Component>())
                {
                    foreach (string name in new[] { "walkerPrefab", "firePillarPrefab" })
                    {
                        if (SurvivorSettings.Read(component, name) is GameObject child &&
                            child != p.Projectile && !p.Children.Contains(child))
                        {
                            p.Children.Add(child);
                            queue.Enqueue(child);
                        }
                    }
                }
            }

            // Duration and limit settings exist only when some child has a DestroyOnTimer, and the
            // first one found supplies the vanilla value. Without one, wallDuration and maxWalls
            // stay null and wall tracking is off.
            DestroyOnTimer destroy = p.Children
                .SelectMany(child => child.GetComponentsInChildren<DestroyOnTimer>(true)).FirstOrDefault();
            if (destroy)
            {
                wallDuration = SurvivorSettings.Float(skill.Section, "AOE Duration", destroy.duration,
                    destroy.duration, "How long the ice pillars last, in seconds. -1 lasts until destroyed.", -1f);
                maxWalls = SurvivorSettings.Int(skill.Section, "Max Instances Of AOE", -1, -1,
                    "Maximum active barriers per player. Recasting at this limit removes the oldest barrier. -1 is unlimited.", -1);
            }
        }

        if (p.Index == 5)
        {
            shards = SurvivorSettings.Int(skill.Section, "Shards", 10,
                (int)SurvivorSettings.Value(sample, "maxProjectiles", 0f), "Number of shards fired.", 1);
            // The vanilla value shown for the lifetime is the prefab's own lifetime.
            float age = Lifetime(p.Projectile);
            // The default lifetime aims at about 50 m of travel, using the currently configured
            // speed. When a velocity curve is enabled, the speed is scaled by its average over 128
            // samples, with negatives counted as 0. Speed 100 with an average of 0.5 gives 50 / 50
            // = 1 s.
            float aim = ConfigManager.Get(skill.ProjectileSpeed);
            if (p.Projectile.GetComponent<ProjectileSimple>() is { enableVelocityOverLifetime: true } simple &&
                simple.velocityOverLifetime != null)
            {
                aim *= Enumerable.Range(0, 128)
                    .Average(n => Math.Max(0f, simple.velocityOverLifetime.Evaluate((n + .5f) / 128f)));
            }
            shardLifetime = SurvivorSettings.Float(skill.Section, "Projectile Lifetime",
                50f / Math.Max(.001f, aim), age, "How long shards travel before disappearing, in seconds.", .001f);
        }

        if (p.Index == 7)
        {
            // Kept for SurgeAsset and for the blast force read in SurgeBlast.
            surgeSample = sample;
            surgeCurve = SurvivorSettings.Read(sample, "speedCoefficientCurve") as AnimationCurve;
            if (surgeCurve == null) throw new MissingMemberException("Ion Surge launch curve unavailable.");
            // Peak of the launch curve over 129 points from 0 to 1. Launch velocity is shown as
            // move speed times this peak, so speed 7 and a peak of 2 give 14 m/s.
            surgePeak = Enumerable.Range(0, 129)
                .Select(n => surgeCurve.Evaluate(n / 128f)).Max();
            launchVelocity = SurvivorSettings.Float(skill.Section, "Launch Velocity (m/s)",
                nativeMoveSpeed * surgePeak, nativeMoveSpeed * surgePeak,
                "Peak upward launch speed at base movement speed, in metres per second.", 0f);
            // The default is 0 and the vanilla value is 100, meaning that by default move speed no
            // longer changes the launch.
            launchScale = SurvivorSettings.Int(skill.Section, "Launch Velocity Scale (%)", 0, 100,
                "How much movement speed changes the launch velocity. 0 disables scaling.", 0);
            fallImmunityTime = SurvivorSettings.Float(skill.Section, "Fall Damage Immunity Time", 3f, 0f,
                "Ignore fall damage on your first landing within this many seconds of using the skill. 0 disables protection.", 0f);
            skill.Duration = SurvivorSettings.Float(skill.Section, "Duration",
                SurvivorSettings.Value(sample, "duration", 0f), SurvivorSettings.Value(sample, "duration", 0f),
                "Launch duration in seconds.", .001f);
            skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius",
                SurvivorSettings.Value(sample, "blastAttackRadius", 0f),
                SurvivorSettings.Value(sample, "blastAttackRadius", 0f),
                "Explosion radius in metres.", 0f);
            skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None,
                "Damage falloff from the centre of the explosion. Vanilla: None.");
        }
    }

    /// <summary>
    /// Checks the three projectile components in order and returns the first lifetime found.
    /// Without any of them it throws, which ends Load.
    /// </summary>
    private static float Lifetime(GameObject projectile)
    {
        if (projectile.GetComponent<ProjectileSimple>() is { } simple) return simple.lifetime;
        if (projectile.GetComponent<ProjectileCharacterController>() is { } moving) return moving.lifetime;
        if (projectile.GetComponent<ProjectileImpactExplosion>() is { } impact) return impact.lifetime;
        throw new MissingMemberException($"Projectile lifetime unavailable for {projectile.name}");
    }

    /// <summary>
    /// A projectile without ProjectileExplosion gets no radius or falloff settings. The vanilla
    /// falloff is matched by enum name, and an unknown name falls back to None.
    /// </summary>
    private static void BindArea(Profile p)
    {
        ProjectileExplosion explosion = p.Projectile.GetComponent<ProjectileExplosion>();
        if (!explosion) return;
        p.Skill.Radius = SurvivorSettings.Float(p.Skill.Section, "AOE Radius", explosion.blastRadius, explosion.blastRadius,
            "Explosion radius in metres.", 0f);
        SurvivorSettings.AreaFalloff native = Enum.TryParse(
            explosion.falloffModel.ToString(), out SurvivorSettings.AreaFalloff a) ? a : SurvivorSettings.AreaFalloff.None;
        p.Skill.Area = ConfigManager.Bind(p.Skill.Section, "AOE Damage Falloff", native,
            $"Damage falloff from the centre of the explosion. Vanilla: {native}.");
    }

    /// <summary>
    /// Pushes config into the prefab stats and into every profile's SkillDef, keywords and
    /// description.
    /// </summary>
    private static void Apply()
    {
        if (stats != null && prefabBody) stats.Apply(prefabBody);
        foreach (Profile p in allProfiles)
        {
            SurvivorSettings.Skill skill = p.Skill;
            skill.ApplyDefinition();
            // Only the bolts have a Rapid entry; it drives both the restock flag and the keyword.
            if (p.Rapid != null)
            {
                SurvivorSettings.Write(skill.Definition, "attackSpeedBuffsRestockSpeed", ConfigManager.Get(p.Rapid));
                skill.SetKeyword("KEYWORD_RAPID", ConfigManager.Get(p.Rapid));
            }

            // The Ignite keyword appears only while the matching burn chance is above zero.
            if (p.Index is 0 or 6)
                skill.SetKeyword("KEYWORD_IGNITE", ConfigManager.Get(p.Index == 0 ? boltBurn : flameBurn) > 0f);
            if (p.Index is 2 or 7) skill.SetKeyword("KEYWORD_STUNNING", true);
            if (p.Index is 3 or 4) skill.SetKeyword("KEYWORD_FREEZING", true);
            // The added surge skill keeps its own description token; every other profile gets a
            // token per index, filled by Description.
            SurvivorSettings.SetDescription(skill,
                p.Index == 7 && expanded
                    ? "MELREVEX_SURGE_LIGHTNING_DESCRIPTION"
                    : $"MELREVEX_ARTIFICER_{p.Index}_DESCRIPTION",
                () => Description(p));
        }

        // The Rapid keyword text is set once any first-per-index profile has a Rapid entry.
        if (profiles.Values.Any(p => p.Rapid != null))
        {
            SurvivorSettings.SetText("KEYWORD_RAPID", () => "<style=cKeywordName>Rapid</style>" +
                "<style=cSub>Cooldown is reduced by attack speed.</style>");
        }
    }

    /// <summary>
    /// Builds the description from current config, behind the skill's agile text.
    /// </summary>
    private static string Description(Profile p)
    {
        SurvivorSettings.Skill skill = p.Skill;
        string damage = SurvivorSettings.DamageText(ConfigManager.Get(skill.Damage));
        // For charged skills the range joins the two percentages, so Min 400 and Max 2000 give
        // 400%-2000% damage.
        string body = p.Index switch
        {
            0 or 1 =>
                (ConfigManager.Get(p.Rapid) ? SurvivorSettings.Utility("Rapid. ") : "") +
                (p.Index == 0 && ConfigManager.Get(boltBurn) > 0f ? SurvivorSettings.Damage("Ignite. ") : "") +
                $"Fire a bolt for {damage}. Hold up to {SurvivorSettings.Utility(skill.Definition.baseMaxStock.ToString())}.",
            2 or 3 =>
                $"{(p.Index == 2 ? SurvivorSettings.Utility("Stunning. ") + "Charge up an exploding nano-bomb" : SurvivorSettings.Utility("Freezing. ") + "Charge up a piercing nano-spear")} that deals " +
                $"{SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(p.Minimum)) + "%-" + SurvivorSettings.Number(ConfigManager.Get(skill.Damage)) + "% damage")}." +
                $"{(ConfigManager.Get(p.FloatWhileCharging) ? " Hover while charging." : "")}",
            4 => SurvivorSettings.Utility("Freezing. ") + $"Create a barrier that hurts enemies for {damage}.",
            5 => $"Fire {SurvivorSettings.Utility(ConfigManager.Get(shards).ToString())} shards for {damage} each.",
            6 =>
                $"{(ConfigManager.Get(flameBurn) > 0f ? SurvivorSettings.Damage("Ignite. ") : "")}Burn all enemies in front of you, dealing {SurvivorSettings.DamageText(ConfigManager.Get(skill.Damage), FlameInterval(p), true)} for {SurvivorSettings.Utility($"{SurvivorSettings.Number(ConfigManager.Get(skill.Duration))} seconds")}." +
                $"{(ConfigManager.Get(cancelFlames) ? " Press again to cancel." : "")}",
            _ =>
                $"{SurvivorSettings.Utility("Stunning. ")}Burst into the sky, dealing {damage}." +
                $"{(ConfigManager.Get(fallImmunityTime) > 0f ? $" Your first landing within {SurvivorSettings.Utility($"{SurvivorSettings.Number(ConfigManager.Get(fallImmunityTime))} seconds")} ignores fall damage." : "")}"
        };
        return skill.AgileText + body;
    }

    /// <summary>
    /// Seconds between ticks at base attack speed, with the first and last tick at the start and
    /// end. 3 s with 22 ticks gives 3 / 21 ≈ 0.143 s, and a single tick reports the whole duration.
    /// </summary>
    private static float FlameInterval(Profile p)
    {
        return ConfigManager.Get(flameTicks) <= 1 ? ConfigManager.Get(p.Skill.Duration) : ConfigManager.Get(p.Skill.Duration) / (ConfigManager.Get(flameTicks) - 1);
    }

    /// <summary>
    /// Builds extra stat rows for the display, one line per setting this profile has.
    /// </summary>
    private static string Extra(Profile p)
    {
        StringBuilder text = new();
        Action<string, string> row = (key, value) =>
            text.Append('\n').Append(key).Append(": ").Append(SurvivorSettings.Utility(value));
        SurvivorSettings.Skill skill = p.Skill;
        if (skill.ProjectileSpeed != null) row("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get(skill.ProjectileSpeed)) + "m/s");
        if (skill.Radius != null) row("AOE Radius", SurvivorSettings.Number(ConfigManager.Get(skill.Radius)) + "m");
        if (p.ChargeTime != null) row("Charge Time", SurvivorSettings.Number(ConfigManager.Get(p.ChargeTime)) + "s");
        if (p.Index == 0) row("Burn Chance", SurvivorSettings.Number(ConfigManager.Get(boltBurn)) + "%");
        if (p.Index == 2)
        {
            row("Bolt Damage", SurvivorSettings.Number(ConfigManager.Get(boltDamage)) + "% of Nano-Bomb damage");
            row("Bolt Proc Coefficient", SurvivorSettings.Number(ConfigManager.Get(boltProc)));
        }

        if (p.Index == 4 && wallDuration != null)
        {
            // A negative wall duration displays as lasting until destroyed.
            row("AOE Duration", ConfigManager.Get(wallDuration) < 0
                ? "Until destroyed"
                : SurvivorSettings.Number(ConfigManager.Get(wallDuration)) + "s");
        }

        if (p.Index == 5) row("Projectile Lifetime", SurvivorSettings.Number(ConfigManager.Get(shardLifetime)) + "s");
        if (p.Index == 6)
        {
            row("Range", SurvivorSettings.Number(ConfigManager.Get(flameRange)) + "m");
            row("Damage Interval", SurvivorSettings.Number(FlameInterval(p)) + "s");
            row("Burn Chance", SurvivorSettings.Number(ConfigManager.Get(flameBurn)) + "%");
        }

        if (p.Index == 7)
        {
            row("Launch Velocity", SurvivorSettings.Number(ConfigManager.Get(launchVelocity)) + "m/s");
            row("Launch Velocity Scale", ConfigManager.Get(launchScale) + "%");
        }

        return text.ToString();
    }

    /// <summary>
    /// Settings for one SkillDef. Optional entries stay null for skills without them, and
    /// Description, Extra and BeforeState check for that. Children holds the prefabs the root
    /// projectile spawns, filled only for the wall.
    /// </summary>
    private sealed class Profile
    {
        internal int Index;
        internal SurvivorSettings.Skill Skill;
        internal GameObject Projectile;
        internal ConfigEntry<float> Minimum;
        internal ConfigEntry<float> ChargeTime;
        internal ConfigEntry<bool> Rapid;
        internal ConfigEntry<bool> FloatWhileCharging;
        internal readonly List<GameObject> Children = [];
    }

    private static void AfterBodyAwake(CharacterBody __instance)
    {
        // Only Artificer bodies get the stats, and only when stat changes were enabled at load.
        if (IsArtificer(__instance) && stats != null) stats.Apply(__instance);
    }

    /// <summary>
    /// Carries data from a prefix to its finalizer: the outer active state and the original values
    /// of static fields written during the call.
    /// </summary>
    private sealed class Scope
    {
        internal EntityState Previous;
        internal readonly List<KeyValuePair<FieldInfo, object>> Fields = [];
    }

    /// <summary>
    /// Writes a field on the state. A static field has its prior value recorded first so EndScope
    /// can restore it; instance fields stay changed. Missing fields are skipped, so one profile can
    /// list fields that only some state types have.
    /// </summary>
    private static void Set(Scope scope, object instance, string name, object value)
    {
        FieldInfo field = AccessTools.Field(instance.GetType(), name);
        if (field == null) return;
        if (field.IsStatic) scope.Fields.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(null)));
        SurvivorSettings.Write(instance, name, value);
    }

    /// <summary>
    /// Prefix for the hooked state methods. It marks the state as active for nested hooks (bullets,
    /// blasts, projectiles) and writes the configured values before the original runs.
    /// </summary>
    private static void BeforeState(EntityState __instance, out Scope __state)
    {
        // The outer active state is saved first, so nested state calls restore it in order.
        __state = new Scope { Previous = activeState };
        activeState = null;
        Profile p = ForState(__instance);
        if (p == null || !IsArtificer(Body(__instance))) return;
        activeState = __instance;
        SurvivorSettings.Skill skill = p.Skill;
        // Charge states get only their duration. The throw states of 2 and 3 get the min and max
        // coefficients as percent / 100, so 400 becomes 4.
        if (__instance.GetType().Name.StartsWith("Charge", StringComparison.Ordinal))
            Set(__state, __instance, "baseDuration", ConfigManager.Get(p.ChargeTime));
        else if (p.Minimum != null)
        {
            Set(__state, __instance, "minDamageCoefficient", ConfigManager.Get(p.Minimum) / 100f);
            Set(__state, __instance, "maxDamageCoefficient", ConfigManager.Get(skill.Damage) / 100f);
        }
        else if (p.Index <= 5) Set(__state, __instance, "damageCoefficient", ConfigManager.Get(skill.Damage) / 100f);
        if (p.Index == 5) Set(__state, __instance, "maxProjectiles", ConfigManager.Get(shards));
        if (p.Index == 6)
        {
            float duration = ConfigManager.Get(skill.Duration);
            // Frequency spreads ticks − 1 gaps over the duration, so 22 ticks over 3 s give 7 per
            // second. Total damage is the per-tick damage times ceil(3 × 7) = 21.
            float frequency = Math.Max(1, ConfigManager.Get(flameTicks) - 1) / duration;
            Set(__state, __instance, "baseFlamethrowerDuration", duration);
            Set(__state, __instance, "tickFrequency", frequency);
            Set(__state, __instance, "totalDamageCoefficient",
                ConfigManager.Get(skill.Damage) / 100f * Math.Max(1, (int)Math.Ceiling(duration * frequency)));
            Set(__state, __instance, "maxDistance", ConfigManager.Get(flameRange));
            Set(__state, __instance, "ignitePercentChance", ConfigManager.Get(flameBurn));
            Set(__state, __instance, "radius", ConfigManager.Get(skill.Radius));
            Set(__state, __instance, "procCoefficientPerTick", ConfigManager.Get(skill.Proc));
            // Cleared without recording a restore. AfterTick calls SetNextStateToMain itself once
            // the configured duration has passed.
            SurvivorSettings.Write(__instance, "shouldReturnToMain", false);
        }

        if (p.Index == 7)
        {
            Set(__state, __instance, "duration", ConfigManager.Get(skill.Duration));
            Set(__state, __instance, "blastAttackDamageCoefficient", ConfigManager.Get(skill.Damage) / 100f);
            Set(__state, __instance, "blastAttackRadius", ConfigManager.Get(skill.Radius));
            Set(__state, __instance, "blastAttackProcCoefficient", ConfigManager.Get(skill.Proc));
        }
    }

    /// <summary>
    /// Finalizer paired with BeforeState. It restores the recorded static fields newest first, so a
    /// field set twice ends at its earliest value, then restores the outer active state and passes
    /// any exception through unchanged.
    /// </summary>
    private static Exception EndScope(Scope __state, Exception __exception)
    {
        for (int i = __state.Fields.Count - 1; i >= 0; i--)
            __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value);
        activeState = __state.Previous;
        return __exception;
    }

    /// <summary>
    /// Counters for one Flamethrower state: ticks fired, whether the button has been seen up since
    /// entry, and whether the effects were scaled.
    /// </summary>
    private sealed class FlameClock
    {
        internal int Fired;
        internal bool Released;
        internal bool VisualsAdjusted;
    }

    /// <summary>
    /// Weak keys let an entry go away with its state.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityState, FlameClock> flameClocks = new();

    private static void AfterEnter(EntityState __instance)
    {
        Profile p = ForState(__instance);
        CharacterBody body = Body(__instance);
        if (!IsArtificer(body)) return;
        if (p is { Index: 7 })
        {
            // Ion Surge arms landing protection on entry and has no other enter behaviour here.
            ArmLandingProtection(body);
            return;
        }

        if (p is not { Index: 6 })
        {
            return;
        }

        // Tick damage is written here as well, after OnEnter has run with the scoped values.
        SurvivorSettings.Write(__instance, "shouldReturnToMain", false);
        SurvivorSettings.Write(__instance, "tickDamageCoefficient",
            ConfigManager.Get(p.Skill.Damage) / 100f);
        // Any earlier entry is removed first, because Add throws on an existing key.
        flameClocks.Remove(__instance); flameClocks.Add(__instance, new FlameClock());
    }

    /// <summary>
    /// Returning false skips the native FireGauntlet for Artificer's Flamethrower unless AfterTick
    /// is the caller, so tick timing is controlled only there.
    /// </summary>
    private static bool BeforeFlameShot(EntityState __instance)
    {
        return manualFlameTick || ForState(__instance)?.Index != 6 || !IsArtificer(Body(__instance));
    }

    private static bool IsFloatingWhileCharging(CharacterBody body)
    {
        if (!IsArtificer(body))
        {
            return false;
        }

        // Every state machine is checked, because the charge may run on a machine other than the
        // body's main one.
        EntityStateMachine[] machines = body.GetComponents<EntityStateMachine>();
        foreach (EntityStateMachine machine in machines)
        {
            EntityState state = machine.state;
            Profile p = ForState(state);
            if (p?.FloatWhileCharging != null && ConfigManager.Get(p.FloatWhileCharging) &&
                state.GetType().Name.StartsWith("Charge", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Postfix on UpdateVelocity. While airborne and charging with float on, it zeroes vertical
    /// velocity in both the ref argument and the motor's velocity field.
    /// </summary>
    private static void AfterChargeVelocity(object __instance, ref Vector3 __0)
    {
        CharacterBody body = SurvivorSettings.Read(__instance, "body") as CharacterBody;
        if (!IsFloatingWhileCharging(body) || SurvivorSettings.Read(__instance, "isGrounded") is true)
        {
            return;
        }

        __0.y = 0f;
        if (SurvivorSettings.Read(__instance, "velocity") is Vector3 v)
        {
            v.y = 0f;
            SurvivorSettings.Write(__instance, "velocity", v);
        }
    }

    /// <summary>
    /// Runs Flamethrower ticks on the authority only: it handles the cancel, scales the effects
    /// once, then fires every tick that is due.
    /// </summary>
    private static void AfterTick(EntityState __instance)
    {
        Profile p = ForState(__instance);
        CharacterBody body = Body(__instance);
        if (p is not { Index: 6 } ||
            !IsArtificer(body) || SurvivorSettings.Read(__instance, "isAuthority") is not true)
        {
            return;
        }

        FlameClock clock = flameClocks.GetValue(__instance, _ => new FlameClock());
        InputBankTest.ButtonState button = body.inputBank.skill4;
        // Released becomes true once the button is seen up, so the press that started the skill
        // cannot cancel it.
        if (!button.down) clock.Released = true;
        if (ConfigManager.Get(cancelFlames) && clock.Released && button.justPressed)
        {
            __instance.outer.SetNextStateToMain();
            return;
        }

        // Nothing fires until the state reports that the flamethrower has begun.
        if (SurvivorSettings.Read(__instance, "hasBegunFlamethrower") is not true)
        {
            return;
        }

        if (!clock.VisualsAdjusted)
        {
            foreach (string field in new[] { "leftFlamethrowerEffectInstance", "rightFlamethrowerEffectInstance" })
            {
                if (SurvivorSettings.Read(__instance, field) is GameObject effect)
                {
                    Vector3 scale = effect.transform.localScale;
                    // Effect length scales by range over 16, so 30 m makes the effects 1.875 times
                    // longer.
                    scale.z *= ConfigManager.Get(flameRange) / 16f;
                    effect.transform.localScale = scale;
                }
            }

            clock.VisualsAdjusted = true;
        }

        // Active time leaves out the entry wind-up and never goes below zero.
        float active = Math.Max(0f,
            SurvivorSettings.Value(__instance, "stopwatch", 0f) - SurvivorSettings.Value(__instance, "entryDuration", 0f));
        int ticks = ConfigManager.Get(flameTicks);
        float duration = ConfigManager.Get(p.Skill.Duration);
        // Attack speed raises both the frequency and the total count. With 22 ticks over 3 s at
        // 1.5 attack speed, the frequency is 10.5 per second, wanted is 1 + floor(31.5) = 32, and
        // at 1 s in, due is 1 + floor(10.5) = 11.
        float frequency = (ticks - 1) / duration * body.attackSpeed;
        // The 1E-4 offset stops float error from dropping a tick at exact multiples. At active =
        // duration, due reaches wanted, so every tick fires by the end.
        int wanted = ticks == 1 ? 1 : 1 + (int)Math.Floor((ticks - 1) * body.attackSpeed + 1E-4f);
        int due = Math.Min(wanted, 1 + (int)Math.Floor(Math.Min(active, duration) * frequency + 1E-4f));
        // The prior flag is restored in finally, so BeforeFlameShot blocks native shots again even
        // if a shot throws.
        bool prior = manualFlameTick;
        manualFlameTick = true;
        try
        {
            // Catches up on every due tick in one frame, so a long frame can fire several.
            while (clock.Fired < due)
            {
                AccessTools.Method(__instance.GetType(), "FireGauntlet").Invoke(__instance, ["MuzzleCenter"]);
                clock.Fired++;
            }
        }
        finally
        {
            manualFlameTick = prior;
        }

        // The state ends once active time reaches the configured duration, whatever the attack
        // speed.
        if (active >= duration) __instance.outer.SetNextStateToMain();
    }

    private static void AfterCanExecute(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
    {
        if (!definitions.TryGetValue(__instance, out Profile p) || p.Index != 6)
        {
            return;
        }

        // Blocks execution while any state machine on the slot's object is running a Flamethrower
        // state.
        if (skillSlot.GetComponents<EntityStateMachine>().Any(m => ForState(m.state)?.Index == 6))
        {
            __result = false;
        }
    }

    /// <summary>
    /// Prefix on FireProjectile. It matches Artificer projectiles by prefab, queues wall spawns for
    /// grouping, overrides launch speed and rolls bolt ignition.
    /// </summary>
    private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo)
    {
        CharacterBody body = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
        if (!IsArtificer(body))
        {
            return;
        }

        GameObject prefab = fireProjectileInfo.projectilePrefab;
        // Takes the first first-per-index profile whose root or child prefab matches.
        Profile p = profiles.Values.FirstOrDefault(v =>
            v.Projectile && (v.Projectile == prefab || v.Children.Contains(prefab)));
        if (p == null)
        {
            return;
        }

        // On the server, with a wall limit, a pending entry records owner, prefab and position so
        // TrackWall can match the spawned object. Its group is the spawning parent's group or the
        // running wall state's per-cast group.
        if (p.Index == 4 && NetworkServer.active && maxWalls != null)
        {
            WallGroup wall = parentWall ?? (ForState(activeState)?.Index == 4
                ? wallCasts.GetValue(activeState, _ => new WallGroup())
                : null);
            if (wall != null)
                pendingWalls.Add(new PendingWall { Owner = fireProjectileInfo.owner, Prefab = prefab,
                    Position = fireProjectileInfo.position, Group = wall });
        }

        // Only root ProjectileSimple launches get a speed override here; controller-driven
        // projectiles get theirs at start.
        if (p.Projectile == prefab && p.Skill.ProjectileSpeed != null && prefab.GetComponent<ProjectileSimple>())
            fireProjectileInfo.speedOverride = p.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
        if (p.Index == 0)
        {
            DamageTypeCombo combo = fireProjectileInfo.damageTypeOverride ??
                                    fireProjectileInfo.projectilePrefab.GetComponent<ProjectileDamage>().damageType;
            // Ignite is cleared and then re-rolled for each bolt, so the configured chance alone
            // decides ignition, whatever the prefab's damage type had.
            combo.damageType &= ~DamageType.IgniteOnHit;
            if (Util.CheckRoll(ConfigManager.Get(boltBurn), body.master)) combo.damageType |= DamageType.IgniteOnHit;
            fireProjectileInfo.damageTypeOverride = combo;
        }
    }

    /// <summary>
    /// Added to configured projectiles: the matched profile, the spawn position for falloff, and
    /// the wall group.
    /// </summary>
    private sealed class ProjectileMarker : MonoBehaviour
    {
        internal Profile Profile;
        internal Vector3 Origin;
        internal WallGroup Wall;
    }

    /// <summary>
    /// One cast's barrier. Roots counts the root projectiles, and a group counts as complete at
    /// two; Objects holds everything spawned for it.
    /// </summary>
    private sealed class WallGroup
    {
        internal int Roots;
        internal readonly List<GameObject> Objects = [];
    }

    /// <summary>
    /// Per owner: Groups ordered oldest first for removal, and Incoming as the group collecting the
    /// current cast's roots.
    /// </summary>
    private sealed class WallTracker
    {
        internal WallGroup Incoming;
        internal readonly List<WallGroup> Groups = [];
    }

    private sealed class PendingWall
    {
        internal GameObject Owner;
        internal GameObject Prefab;
        internal Vector3 Position;
        internal WallGroup Group;
    }

    private static readonly ConditionalWeakTable<GameObject, WallTracker> walls = new();
    /// <summary>
    /// Spawns queued by BeforeProjectile and consumed by TrackWall when the matching object starts.
    /// </summary>
    private static readonly List<PendingWall> pendingWalls = [];

    /// <summary>
    /// Applies per-projectile settings to Artificer projectiles, matched by catalog index against
    /// each profile's root and child prefabs, and adds a marker with the profile and origin.
    /// </summary>
    private static void BeforeProjectileStart(ProjectileController __instance)
    {
        if (__instance.GetComponent<ProjectileMarker>()) return;
        CharacterBody body = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
        if (!IsArtificer(body)) return;
        Profile p = profiles.Values.FirstOrDefault(v => v.Projectile && (v.Projectile.GetComponent<ProjectileController>().catalogIndex == __instance.catalogIndex ||
            v.Children.Any(child => child.GetComponent<ProjectileController>() && child.GetComponent<ProjectileController>().catalogIndex == __instance.catalogIndex)));
        if (p == null) return;
        ProjectileMarker marker = __instance.GetComponent<ProjectileMarker>() ?? __instance.gameObject.AddComponent<ProjectileMarker>();
        marker.Profile = p;
        marker.Origin = __instance.transform.position;
        // Every matched projectile, root or child, gets the skill's configured proc.
        __instance.procCoefficient = ConfigManager.Get(p.Skill.Proc);
        ProjectileCharacterController moving = __instance.GetComponent<ProjectileCharacterController>();
        // Controller velocity is overridden only on the root projectile, not on its children.
        if (moving && p.Skill.ProjectileSpeed != null && p.Projectile.GetComponent<ProjectileController>().catalogIndex == __instance.catalogIndex)
            moving.velocity = ConfigManager.Get(p.Skill.ProjectileSpeed);
        if (p.Index == 4)
        {
            if (wallDuration != null)
            {
                foreach (DestroyOnTimer timer in __instance.GetComponentsInChildren<DestroyOnTimer>(true))
                {
                    // A negative duration disables the timers, so the pillars stay until something
                    // destroys them.
                    timer.enabled = ConfigManager.Get(wallDuration) >= 0f;
                    if (timer.enabled) timer.duration = ConfigManager.Get(wallDuration);
                }
            }
            // Wall limiting runs only on the server, where destroying objects is done.
            if (NetworkServer.active && maxWalls != null) TrackWall(__instance, marker);
        }
        ProjectileExplosion explosion = __instance.GetComponent<ProjectileExplosion>();
        if (explosion)
        {
            if (p.Skill.Radius != null) explosion.blastRadius = ConfigManager.Get(p.Skill.Radius);
            if (p.Skill.Area != null) explosion.falloffModel = Area(ConfigManager.Get(p.Skill.Area));
        }

        if (p.Index == 2)
        {
            ProjectileProximityBeamController beam = __instance.GetComponent<ProjectileProximityBeamController>();
            if (beam)
            {
                beam.damageCoefficient = ConfigManager.Get(boltDamage) / 100f;
                beam.procCoefficient = ConfigManager.Get(boltProc);
            }

            Rigidbody rigidbody = __instance.GetComponent<Rigidbody>();
            if (rigidbody) rigidbody.useGravity = ConfigManager.Get(gravity);
        }

        // Shards get the configured lifetime on whichever projectile component they have.
        if (p.Index == 5)
        {
            float shardSeconds = ConfigManager.Get(shardLifetime);
            ProjectileSimple simple = __instance.GetComponent<ProjectileSimple>();
            if (simple) simple.lifetime = shardSeconds;
            ProjectileCharacterController characterShard = __instance.GetComponent<ProjectileCharacterController>();
            if (characterShard)
            {
                characterShard.lifetime = shardSeconds;
                characterShard.velocity = ConfigManager.Get(p.Skill.ProjectileSpeed);
            }
            ProjectileImpactExplosion impact = __instance.GetComponent<ProjectileImpactExplosion>();
            if (impact) impact.lifetime = shardSeconds;
        }
    }

    private static void AfterProjectileInitialized(ProjectileController projectileController)
    {
        BeforeProjectileStart(projectileController);
    }

    /// <summary>
    /// While a wall controller spawns, parentWall points to that controller's group so spawned
    /// projectiles join it. The outer value is kept for the finalizer.
    /// </summary>
    private static void BeforeWallChildren(Component __instance, out WallGroup __state)
    {
        __state = parentWall;
        parentWall = __instance.GetComponent<ProjectileMarker>()?.Wall;
    }

    private static Exception AfterWallChildren(WallGroup __state, Exception __exception)
    {
        parentWall = __state;
        return __exception;
    }

    // Every member must know its logical parent. The parent's explicit grouping wins mobile
    // walkers; a direct cast may bind the pending spawn of the older cast it replaces.
    private static void TrackWall(ProjectileController controller, ProjectileMarker marker)
    {
        WallTracker tracker = walls.GetValue(controller.owner, _ => new WallTracker());
        // Matches the queued spawn by owner, catalog index and a position within 0.1 m.
        PendingWall pending = pendingWalls.FirstOrDefault(p => p.Owner == controller.owner &&
            p.Prefab.GetComponent<ProjectileController>().catalogIndex == controller.catalogIndex &&
            Vector3.Distance(p.Position, controller.transform.position) < .1f);
        // An explicit queued group wins; otherwise the group of the parent that is spawning.
        WallGroup group = pending?.Group ?? parentWall;
        if (pending != null) pendingWalls.Remove(pending);
        // A root is an instance of the skill's own prefab rather than a child prefab.
        bool root = marker.Profile.Projectile.GetComponent<ProjectileController>().catalogIndex == controller.catalogIndex;
        if (group == null)
        {
            // FIFO usually matches simultaneous root letters. If a previous set is still incomplete, its
            // safe partial cap moves to the group owning the incoming root; the victim owns later children.
            if (root && (tracker.Incoming == null || tracker.Incoming.Roots >= 2)) tracker.Incoming = new WallGroup();
            // Ungrouped children join the owner's newest group, or a fresh group when the owner
            // has none.
            group = root ? tracker.Incoming : tracker.Groups.LastOrDefault() ?? new WallGroup();
        }
        if (root) group.Roots++;
        marker.Wall = group;
        group.Objects.Add(controller.gameObject);
        // Drops other complete groups whose objects are all destroyed, so expired barriers stop
        // counting toward the limit.
        tracker.Groups.RemoveAll(g => g != group && g.Roots >= 2 && g.Objects.All(o => !o));
        if (!tracker.Groups.Contains(group)) tracker.Groups.Add(group);
        // Destroys the oldest groups until the count fits: a limit of 2 with three groups removes
        // the first. A limit of -1 skips the loop, and a limit of 0 removes even the new group.
        for (int limit = ConfigManager.Get(maxWalls); limit >= 0 && tracker.Groups.Count > limit;)
        {
            WallGroup old = tracker.Groups[0];
            tracker.Groups.RemoveAt(0);
            foreach (GameObject owned in old.Objects) if (owned) NetworkServer.Destroy(owned);
        }
    }

    /// <summary>
    /// Applies Flamethrower proc and falloff only to bullets owned by the body of the active
    /// Flamethrower state.
    /// </summary>
    private static void BeforeBullet(BulletAttack __instance)
    {
        Profile p = ForState(activeState);
        if (p is not { Index: 6 } || !__instance.owner ||
            Body(activeState)?.gameObject != __instance.owner)
        {
            return;
        }

        __instance.procCoefficient = ConfigManager.Get(p.Skill.Proc);
        // Default and Buckshot map to the matching bullet models; any other setting means no
        // falloff.
        __instance.falloffModel = ConfigManager.Get(p.Skill.Falloff) == SurvivorSettings.BulletFalloff.Default
            ? BulletAttack.FalloffModel.DefaultBullet
            : ConfigManager.Get(p.Skill.Falloff) == SurvivorSettings.BulletFalloff.Buckshot
                ? BulletAttack.FalloffModel.Buckshot
                : BulletAttack.FalloffModel.None;
    }

    /// <summary>
    /// Only blasts from the active Ion Surge state's body get the configured area falloff.
    /// </summary>
    private static void BeforeBlast(BlastAttack __instance)
    {
        Profile p = ForState(activeState);
        if (p is not { Index: 7 } || !__instance.attacker ||
            Body(activeState)?.gameObject != __instance.attacker)
        {
            return;
        }

        __instance.falloffModel = Area(ConfigManager.Get(p.Skill.Area));
    }

    /// <summary>
    /// Applies distance falloff to hits from marked projectiles, leaving out damage over time.
    /// Distance runs from the launch origin to the hit position.
    /// </summary>
    private static void BeforeProjectileDamage(DamageInfo damageInfo)
    {
        if (!damageInfo.inflictor || damageInfo.dotIndex != DotController.DotIndex.None) return;
        ProjectileMarker marker = damageInfo.inflictor.GetComponent<ProjectileMarker>();
        if (!marker) return;
        float distance = Vector3.Distance(marker.Origin, damageInfo.position);
        SurvivorSettings.BulletFalloff model = ConfigManager.Get(marker.Profile.Skill.Falloff);
        // Default keeps full damage up to 25 m and falls to half at 60 m, so 42.5 m gives 0.75.
        // Buckshot keeps full damage up to 7 m and falls to a quarter at 25 m.
        if (model == SurvivorSettings.BulletFalloff.Default)
            damageInfo.damage *= .5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * .5f;
        else if (model == SurvivorSettings.BulletFalloff.Buckshot)
            damageInfo.damage *= .25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance)) * .75f;
    }

    /// <summary>
    /// Maps the config enum to the blast models; any unlisted value becomes None.
    /// </summary>
    private static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value)
    {
        return value switch
        {
            SurvivorSettings.AreaFalloff.Linear => BlastAttack.FalloffModel.Linear,
            SurvivorSettings.AreaFalloff.HalfLinear => BlastAttack.FalloffModel.HalfLinear,
            SurvivorSettings.AreaFalloff.QuarterLinear => BlastAttack.FalloffModel.QuarterLinear,
            SurvivorSettings.AreaFalloff.SweetSpot => BlastAttack.FalloffModel.SweetSpot,
            _ => BlastAttack.FalloffModel.None
        };
    }

    /// <summary>
    /// Called from the transpiled HandleMovements with the move speed it just read; replaces that
    /// value only for a handled Artificer Ion Surge.
    /// </summary>
    private static float SurgeMoveSpeed(float original, EntityState state)
    {
        return ForState(state)?.Index == 7 && IsArtificer(Body(state))
            ? SurgeMoveSpeed(Body(state))
            : original;
    }

    /// <summary>
    /// Launch velocity divided by the curve peak, so the result times the peak equals the launch
    /// velocity at vanilla speed. Scale 0 ignores move speed. With launch 14, peak 2, speed 1.5
    /// times vanilla and scale 50: 7 × 1.25 = 8.75.
    /// </summary>
    internal static float SurgeMoveSpeed(CharacterBody body)
    {
        return surgePeak <= 0f
            ? 0f
            : Math.Max(0f,
                ConfigManager.Get(launchVelocity) / surgePeak *
                (1f + (body.moveSpeed / Math.Max(.001f, nativeMoveSpeed) - 1f) * ConfigManager.Get(launchScale) / 100f));
    }

    /// <summary>
    /// After each read of moveSpeedStat, through the field or its getter, pushes the state and
    /// calls SurgeMoveSpeed, which replaces the value on the stack.
    /// </summary>
    private static IEnumerable<CodeInstruction> SurgeMovementIL(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction code in instructions)
        {
            yield return code;
            if ((code.opcode == OpCodes.Ldfld && code.operand is FieldInfo { Name: "moveSpeedStat" }) ||
                ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) &&
                 code.operand is MethodInfo { Name: "get_moveSpeedStat" }))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Artificer), nameof(SurgeMoveSpeed),
                    [typeof(float), typeof(EntityState)]));
            }
        }
    }

    /// <summary>
    /// Falls back to 0.3 s when Ion Surge has no profile.
    /// </summary>
    internal static float SurgeDuration =>
        profiles.TryGetValue(7, out Profile p) ? ConfigManager.Get(p.Skill.Duration) : .3f;

    /// <summary>
    /// Returns 0 before Bind has read the curve.
    /// </summary>
    internal static float SurgeCurve(float fraction) =>
        surgeCurve == null ? 0f : surgeCurve.Evaluate(fraction);

    internal static object SurgeAsset(string field) => SurvivorSettings.Read(surgeSample, field);

    /// <summary>
    /// Server-only stunning blast at the body's core with the configured damage, radius, proc and
    /// falloff; the force comes from the native state's sample.
    /// </summary>
    internal static void SurgeBlast(CharacterBody body)
    {
        if (!NetworkServer.active || !profiles.TryGetValue(7, out Profile p)) return;
        new BlastAttack
        {
            attacker = body.gameObject,
            position = body.corePosition,
            teamIndex = body.teamComponent.teamIndex,
            baseDamage = body.damage * ConfigManager.Get(p.Skill.Damage) / 100f,
            radius = ConfigManager.Get(p.Skill.Radius),
            procCoefficient = ConfigManager.Get(p.Skill.Proc),
            falloffModel = Area(ConfigManager.Get(p.Skill.Area)),
            baseForce = SurvivorSettings.Value(surgeSample, "blastAttackForce", 0f),
            crit = Util.CheckRoll(body.crit, body.master),
            attackerFiltering = AttackerFiltering.NeverHitSelf,
            damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.ApplyFriendlyFireScaling, DamageSource.Special)
        }.Fire();
    }

    /// <summary>
    /// Finds the body in the plugin's static instanceLookup and invokes SkillCast, filling each
    /// parameter with its default or null.
    /// </summary>
    internal static void NotifyPassive(GameObject body)
    {
        if (passiveType == null || passiveCast == null) return;
        IDictionary lookup = AccessTools.Field(passiveType, "instanceLookup")?.GetValue(null) as IDictionary;
        if (lookup != null && lookup.Contains(body))
            passiveCast.Invoke(lookup[body], passiveCast.GetParameters()
                .Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray());
    }

    /// <summary>
    /// Sets a static flag on another plugin when that plugin is loaded; otherwise does nothing.
    /// </summary>
    internal static void RestoreHover()
    {
        if (Chainloader.PluginInfos.TryGetValue("com.RiskOfBrainrot.JetHack", out BepInEx.PluginInfo jetHack))
            AccessTools.Field(jetHack.Instance.GetType(), "hoverStateCache")?.SetValue(null, true);
    }

    /// <summary>
    /// Replaces any earlier protection. A time of zero or less arms none.
    /// </summary>
    internal static void ArmLandingProtection(CharacterBody body)
    {
        if (!IsArtificer(body) || !profiles.ContainsKey(7)) return;
        landingProtection.Remove(body);
        float protectionTime = ConfigManager.Get(fallImmunityTime);
        if (protectionTime > 0f)
            landingProtection.Add(body, new LandingProtection
                { ExpiresAt = Time.fixedTime + protectionTime });
    }

    private sealed class LandingProtection
    {
        internal float ExpiresAt;
    }

    private static readonly ConditionalWeakTable<CharacterBody, LandingProtection> landingProtection = new();
    /// <summary>
    /// Thread-static so the prefix, nested immunity check and finalizer of one landing call share
    /// it.
    /// </summary>
    [ThreadStatic]
    private static CharacterBody protectedLanding;

    /// <summary>
    /// Any landing uses up the body's protection; only a landing before expiry sets
    /// protectedLanding for the nested immunity check.
    /// </summary>
    private static void BeforeLanding(CharacterBody __0, out CharacterBody __state)
    {
        __state = protectedLanding;
        protectedLanding = null;
        if (!__0 || !landingProtection.TryGetValue(__0, out LandingProtection protection)) return;
        landingProtection.Remove(__0);
        if (Time.fixedTime <= protection.ExpiresAt) protectedLanding = __0;
    }

    private static void AfterFallImmunity(CharacterBody __0, ref bool __result)
    {
        // Grants immunity only to the body whose landing is in progress.
        if (__0 && __0 == protectedLanding) __result = true;
    }

    private static Exception AfterLanding(CharacterBody __state, Exception __exception)
    {
        // Restores the outer value even when the landing call throws.
        protectedLanding = __state;
        return __exception;
    }

    /// <summary>
    /// With RequireAll, the skill can fire only at full stock, so 2 of 3 charges fails.
    /// </summary>
    private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
    {
        if (__result && definitions.TryGetValue(__instance, out Profile p) &&
            p.Skill.RequireAll)
        {
            __result = skillSlot.stock >= skillSlot.maxStock;
        }
    }

    private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
    {
        if (definitions.TryGetValue(__instance, out Profile p) &&
            p.Skill.RechargeAll)
        {
            // With RechargeAll, one recharge refills the whole stock.
            __result = skillSlot.maxStock;
        }
    }

    /// <summary>
    /// ConsumeAll sets stockToConsume to the current stock for this call. The shared SkillDef is
    /// restored in AfterPayment even if OnExecute throws.
    /// </summary>
    private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out int? __state)
    {
        __state = null;
        if (definitions.TryGetValue(__instance, out Profile p) && p.Skill.ConsumeAll)
        {
            __state = __instance.stockToConsume;
            __instance.stockToConsume = skillSlot.stock;
        }
    }

    private static Exception AfterPayment(SkillDef __instance, int? __state, Exception __exception)
    {
        if (__state.HasValue) __instance.stockToConsume = __state.Value;
        return __exception;
    }

    /// <summary>
    /// True when the surge skill was added through the plugin path; it changes how index 7 is
    /// matched throughout.
    /// </summary>
    private static bool expanded;
    private static SkillDef voltaic;

    // Reflection runs only while Artificer Extended is installed.
    private static Type passiveType;
    private static MethodInfo passiveCast;
    private static AnimationCurve surgeCurve;
    private static float surgePeak;
    private static float nativeMoveSpeed;
    private static object surgeSample;

    /// <summary>
    /// Innermost handled state inside a patched call; the bullet, blast and projectile prefixes
    /// read it to find their profile.
    /// </summary>
    [ThreadStatic] private static EntityState activeState;

    /// <summary>
    /// True only while AfterTick invokes FireGauntlet, letting BeforeFlameShot pass the call
    /// through.
    /// </summary>
    [ThreadStatic] private static bool manualFlameTick;
    /// <summary>
    /// Group of the wall controller currently spawning, set and restored by the wall child hooks.
    /// </summary>
    [ThreadStatic] private static WallGroup parentWall;
    /// <summary>
    /// First profile per skill index, used by state and projectile lookups.
    /// </summary>
    private static readonly Dictionary<int, Profile> profiles = [];
    private static readonly Dictionary<SkillDef, Profile> definitions = [];
    private static readonly List<Profile> allProfiles = [];
    /// <summary>
    /// One group per running wall state, so all roots of one cast share it.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityState, WallGroup> wallCasts = new();
    private static readonly Dictionary<string, ConfigEntry<bool>> switches = [];
    /// <summary>
    /// Keys of hooks already applied, used by Patch to skip repeats.
    /// </summary>
    private static readonly HashSet<string> patches = [];
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> statsEnabled;
    private static ConfigEntry<bool> voltaicEnabled;
    private static ConfigEntry<bool> gravity;
    private static ConfigEntry<bool> cancelFlames;
    private static ConfigEntry<float> boltBurn;
    private static ConfigEntry<float> flameBurn;
    private static ConfigEntry<float> boltDamage;
    private static ConfigEntry<float> boltProc;
    private static ConfigEntry<float> shardLifetime;
    private static ConfigEntry<float> flameRange;
    private static ConfigEntry<float> launchVelocity;
    private static ConfigEntry<int> shards;
    private static ConfigEntry<int> flameTicks;
    private static ConfigEntry<int> launchScale;
    private static ConfigEntry<float> wallDuration;
    private static ConfigEntry<float> fallImmunityTime;
    private static ConfigEntry<int> maxWalls;
    private static CharacterBody prefabBody;
    private static SurvivorSettings.Stats stats;
    private static Harmony harmony;
}
