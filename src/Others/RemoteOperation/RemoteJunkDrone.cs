/*
 * Adds player-controlled skills to a drone body prefab: an explosive junk cube for the primary,
 * item-to-scrap salvage for the secondary, a timed cloak with a speed buff for the utility, and a
 * reworked Surprise! for the special. The order of calls is Bind to create the config entries,
 * then Register to build the skill definitions and buff, then Install for each prefab. Register
 * calls Refresh, which copies the current config values into the skill definitions and into the
 * static tuning fields of the Surprise state. Install also patches stat recalculation, skill
 * availability and skill activation once, which applies the speed bonus, the cloak-breaking rule
 * and the extra readiness checks. The cube is a spawned junk cube body that carries a detonation
 * component, with a per-slot lockout keeping launches at least one animation apart.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Drone.DroneJunk;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using Tweaks.ModCompatibility;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteJunkDrone
    {
        /// <summary>
        /// Each skill runs on its own named entity state machine. Install adds the machine to the
        /// prefab under this name, and MakeSkill is given the same name, so the two uses must stay
        /// identical.
        /// </summary>
        private const string CubeMachine = "MELREVEXRemoteJunkCube";
        private const string SalvageMachine = "MELREVEXRemoteJunkSalvage";
        private const string CloakMachine = "MELREVEXRemoteJunkCloak";
        private const string SurpriseMachine = "MELREVEXRemoteJunkSurprise";
        /// <summary>
        /// The entity-state types that the four skills enter, in primary, secondary, utility,
        /// special order.
        /// </summary>
        internal static readonly Type[] States = { typeof(FireCube), typeof(Salvage), typeof(SlipAway), typeof(SurpriseState) };

        /// <summary>
        /// Startup-only switch read by Register, Install and Buffs. While it is false no skill
        /// definitions are built, so primary stays null.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> primaryOn;
        private static ConfigEntry<bool> secondaryOn;
        private static ConfigEntry<bool> utilityOn;
        private static ConfigEntry<bool> specialOn;

        private static ConfigEntry<bool> cubeRapid;
        private static ConfigEntry<float> cubeDamage;
        private static ConfigEntry<float> cubeProc;
        private static ConfigEntry<float> cubeRadius;
        private static ConfigEntry<float> cubeSpeed;
        private static ConfigEntry<float> cubeArc;
        private static ConfigEntry<float> cubeFuse;
        private static ConfigEntry<float> cubeForce;
        private static ConfigEntry<float> cubeCooldown;
        private static ConfigEntry<float> cubeCast;
        private static ConfigEntry<float> cubeAttackSpeedCooldownScaling;

        private static ConfigEntry<float> salvageRange;
        private static ConfigEntry<float> salvageAngle;
        private static ConfigEntry<float> salvageCooldown;
        private static ConfigEntry<bool> salvageCommon;
        private static ConfigEntry<bool> salvageUncommon;
        private static ConfigEntry<bool> salvageLegendary;
        private static ConfigEntry<bool> salvageBoss;

        private static ConfigEntry<float> cloakSpeed;
        private static ConfigEntry<float> cloakDuration;
        private static ConfigEntry<float> cloakCooldown;
        private static ConfigEntry<bool> attacksBreakCloak;

        private static ConfigEntry<float> surpriseCooldown;
        private static ConfigEntry<float> surpriseDifficulty;
        private static ConfigEntry<float> surpriseForwardForce;
        private static ConfigEntry<float> surpriseDropRadius;
        private static ConfigEntry<float> surpriseDropHeight;
        private static ConfigEntry<int> surpriseMaximumItems;
        private static ConfigEntry<int> surpriseItemsPerTier;

        /// <summary>
        /// These stay null until Register runs with the feature enabled. Refresh and Install treat
        /// a null primary as "disabled" and return early.
        /// </summary>
        private static SkillDef primary;
        private static SkillDef secondary;
        private static SkillDef utility;
        private static SkillDef special;
        private static BuffDef speedBuff;
        /// <summary>
        /// Cache filled lazily by LoadCubeExplosion on the first detonation and shared by every
        /// cube afterwards.
        /// </summary>
        private static GameObject cubeExplosionEffect;
        private static string cubeExplosionSound;
        /// <summary>
        /// Guards the Harmony patches so that installing on several prefabs patches each method
        /// only once.
        /// </summary>
        private static bool harmonyInstalled;
        /// <summary>
        /// Shared by every drone. It starts at 1 second and is overwritten whenever FireCube
        /// measures the real gesture length, so later launch lockouts use the measured value.
        /// </summary>
        private static float observedCubeAnimationDuration = 1f;

        /// <summary>
        /// Creates every config entry. It must run before Register, Refresh or any state reads
        /// these fields, or those reads fail on null entries. The per-skill "Changes Enabled"
        /// switches are startup binds. The numeric values are read through ConfigManager.Get at the
        /// point of use.
        /// </summary>
        internal static void Bind()
        {
            string group = "Remote Operation - Junk Drone";
            enabled = ConfigManager.BindStartupBool(group, "Changes Enabled", true, "Add Junk Drone remote-operation skills. AI-controlled Junk Drones are unchanged.");
            primaryOn = ConfigManager.BindStartupBool(group + " - Junk Cube", "Changes Enabled", true, "Add Junk Cube.");
            secondaryOn = ConfigManager.BindStartupBool(group + " - Salvage", "Changes Enabled", true, "Add Salvage.");
            utilityOn = ConfigManager.BindStartupBool(group + " - Slip Away", "Changes Enabled", true, "Add Slip Away.");
            specialOn = ConfigManager.BindStartupBool(group + " - Surprise!", "Changes Enabled", true, "Move Surprise! to the special slot.");

            cubeDamage = RemoteDroneSkills.Number(group + " - Junk Cube", "Damage (%)", 600f, "Explosion damage.");
            cubeProc = RemoteDroneSkills.Number(group + " - Junk Cube", "Proc Coefficient", 0.8f, "Explosion proc coefficient.");
            cubeRadius = RemoteDroneSkills.Number(group + " - Junk Cube", "Explosion Radius (m)", 8f, "Explosion radius.");
            cubeSpeed = RemoteDroneSkills.Number(group + " - Junk Cube", "Launch Speed (m/s)", 60f, "Forward launch speed.");
            cubeArc = RemoteDroneSkills.Number(group + " - Junk Cube", "Upward Launch Speed (m/s)", 10f, "Additional upward speed that gives the cube an arc.");
            cubeFuse = RemoteDroneSkills.Number(group + " - Junk Cube", "Fuse (s)", 3f, "Time before the cube explodes if it has not hit anything.");
            cubeForce = RemoteDroneSkills.Number(group + " - Junk Cube", "Force", 800f, "Force applied by the explosion.");
            cubeCooldown = RemoteDroneSkills.Number(group + " - Junk Cube", "Cooldown (s)", 5f, "Base cooldown of the skill.");
            cubeRapid = ConfigManager.BindBool(group + " - Junk Cube", "Rapid", true, "Reduce the cooldown with attack speed.");
            cubeAttackSpeedCooldownScaling = RemoteDroneSkills.Number(group + " - Junk Cube", "Attack Speed Cooldown Scaling (%)", 50f, "Effectiveness of attack speed at reducing the cooldown while Rapid is enabled.");
            // Negative values are treated as 0 by CubeMinimumAttackDelay, so the default -1 leaves
            // the delay to the release time and the measured animation.
            cubeCast = RemoteDroneSkills.Number(group + " - Junk Cube", "Attack Animation Duration (s)", -1f, "Delay between launches. -1 uses the full duration of the Junk Drone's opening animation.");

            salvageRange = RemoteDroneSkills.Number(group + " - Salvage", "Target Range (m)", 60f, "Maximum distance to an item pickup.");
            salvageAngle = RemoteDroneSkills.Number(group + " - Salvage", "Target Angle (degrees)", 15f, "Maximum angle from the crosshair to an item pickup.");
            salvageCooldown = RemoteDroneSkills.Number(group + " - Salvage", "Cooldown (s)", 20f, "Salvage cooldown.");
            salvageCommon = ConfigManager.BindBool(group + " - Salvage", "Allow Common Items", true, "Allow Common items to become White Scrap.");
            salvageUncommon = ConfigManager.BindBool(group + " - Salvage", "Allow Uncommon Items", true, "Allow Uncommon items to become Green Scrap.");
            salvageLegendary = ConfigManager.BindBool(group + " - Salvage", "Allow Legendary Items", true, "Allow Legendary items to become Red Scrap.");
            salvageBoss = ConfigManager.BindBool(group + " - Salvage", "Allow Boss Items", true, "Allow Boss items to become Yellow Scrap.");

            cloakSpeed = RemoteDroneSkills.Number(group + " - Slip Away", "Movement Speed (%)", 50f, "Movement speed gained while cloaked.");
            cloakDuration = RemoteDroneSkills.Number(group + " - Slip Away", "Duration (s)", 4f, "Cloak and movement speed duration.");
            cloakCooldown = RemoteDroneSkills.Number(group + " - Slip Away", "Cooldown (s)", 10f, "Slip Away cooldown.");
            attacksBreakCloak = ConfigManager.BindBool(group + " - Slip Away", "Attacking Breaks Cloak", false, "End Slip Away when another combat skill is activated.");

            surpriseCooldown = RemoteDroneSkills.Number(group + " - Surprise!", "Cooldown (s)", 120f, "Surprise! cooldown. Vanilla: 120s.");
            surpriseMaximumItems = RemoteDroneSkills.Number(group + " - Surprise!", "Maximum Items", 5, "Maximum temporary items dropped. Vanilla: 5.");
            surpriseDifficulty = RemoteDroneSkills.Number(group + " - Surprise!", "Items Per Difficulty Level", .7f, "Items dropped per ambient difficulty level before limits. Vanilla: 0.7.");
            surpriseItemsPerTier = RemoteDroneSkills.Number(group + " - Surprise!", "Extra Items Per Drone Tier", 2, "Extra items dropped per drone upgrade tier. (Doesn't do anything for actually cuz you cant level up a player controlled drone) Vanilla: 2.");
            surpriseForwardForce = RemoteDroneSkills.Number(group + " - Surprise!", "Forward Drop Force", 20f, "How far forward dropped items are launched. Vanilla: 20.");
            surpriseDropRadius = RemoteDroneSkills.Number(group + " - Surprise!", "Drop Radius Per Item", 0.6f, "Spacing between dropped items. Vanilla: 0.6.");
            surpriseDropHeight = RemoteDroneSkills.Number(group + " - Surprise!", "Drop Height", 7f, "Upward velocity of dropped items. Vanilla: 7.");
        }

        internal static void RegisterProjectiles(RoR2.ContentManagement.ContentPack content)
        {
        }

        /// <summary>
        /// Builds the four skill definitions and the speed buff, then pushes the current config
        /// into them. When the feature is disabled this returns before anything is created, and
        /// every later step that checks primary becomes a no-op.
        /// </summary>
        internal static void Register()
        {
            if (!enabled.Value)
            {
                return;
            }

            // The primary uses JunkCubeSkillDef instead of a plain SkillDef, so readiness also
            // honours the per-slot launch lockout and each use takes exactly one stock.
            primary = RemoteDroneSkills.MakeSkill(
                "JunkCube",
                "Junk Cube",
                "Launch an explosive Junk Cube.",
                typeof(FireCube),
                CubeMachine,
                cubeCooldown.Value,
                null,
                false,
                ScriptableObject.CreateInstance<JunkCubeSkillDef>());
            secondary = RemoteDroneSkills.MakeSkill(
                "JunkSalvage",
                "Salvage",
                "Turn a targeted item into scrap of the same rarity.",
                typeof(Salvage),
                SalvageMachine,
                salvageCooldown.Value,
                null,
                false,
                null);
            utility = RemoteDroneSkills.MakeSkill(
                "JunkSlipAway",
                "Slip Away",
                "Cloak and move faster for a short duration.",
                typeof(SlipAway),
                CloakMachine,
                cloakCooldown.Value,
                null,
                false,
                null);
            // Slip Away keeps the body sprinting, and it is not a combat skill.
            // AfterSkillActivated also skips this definition explicitly, so using it never cancels
            // its own cloak.
            utility.cancelSprintingOnActivation = false;
            utility.isCombatSkill = false;
            special = RemoteDroneSkills.MakeSkill(
                "JunkSurprise",
                "Surprise!",
                "Drop temporary items based on the current difficulty.",
                typeof(SurpriseState),
                SurpriseMachine,
                surpriseCooldown.Value,
                null,
                false);

            LanguageAPI.Add("KEYWORD_RAPID", "<style=cKeywordName>Rapid</style><style=cSub>Cooldown is reduced by attack speed.</style>");
            // The speed buff carries no stat change of its own. AfterStats looks for it and
            // multiplies move speed. It does not stack, so a recast while it is active gives no
            // extra speed.
            speedBuff = ScriptableObject.CreateInstance<BuffDef>();
            speedBuff.name = "MELREVEXRemoteJunkSlipAwaySpeed";
            speedBuff.buffColor = new Color(0.62f, 0.75f, 0.68f);
            speedBuff.canStack = false;
            speedBuff.isDebuff = false;

            Refresh();
        }

        /// <summary>
        /// Yields an empty array when the feature is off or Register has not created the buff yet,
        /// so no null entry is handed on.
        /// </summary>
        internal static BuffDef[] Buffs => enabled.Value && speedBuff ? new[] { speedBuff } : new BuffDef[0];

        /// <summary>
        /// The cube is released at the moment the vanilla Surprise state drops its items. A
        /// non-positive dropDelay falls back to 1 second and the result is never below 0.05 s. For
        /// example, a dropDelay of 0 gives 1, and 0.02 gives 0.05.
        /// </summary>
        private static float CubeReleaseTime()
        {
            float delay = EntityStates.Drone.DroneJunk.Surprise.dropDelay;
            return Mathf.Max(0.05f, delay > 0f ? delay : 1f);
        }

        /// <summary>
        /// The shortest gap between two launches is the largest of the release time, the measured
        /// gesture length and the configured cast time. Example: release 0.5, measured 1.2, cast -1
        /// (treated as 0) gives 1.2. With a cast of 2 it gives 2.
        /// </summary>
        private static float CubeMinimumAttackDelay()
        {
            float configuredDuration = ConfigManager.Get<float>(cubeCast);
            float durationWithoutMeasurement = configuredDuration < 0f ? 0f : configuredDuration;

            return Mathf.Max(CubeReleaseTime(), observedCubeAnimationDuration, durationWithoutMeasurement);
        }

        /// <summary>
        /// Copies config values into the already-built definitions and static fields by plain
        /// assignment, so calling it again overwrites the earlier values. It returns when Register
        /// never built the skills.
        /// </summary>
        internal static void Refresh()
        {
            if (primary == null)
            {
                return;
            }

            primary.baseRechargeInterval = Mathf.Max(0f, ConfigManager.Get<float>(cubeCooldown));
            primary.attackSpeedBuffsRestockSpeed = ConfigManager.Get<bool>(cubeRapid);
            // The percentage becomes a multiplier: the default 50 gives 0.5. Negative values are
            // clamped to 0.
            primary.attackSpeedBuffsRestockSpeed_Multiplier = Mathf.Max(0f, ConfigManager.Get<float>(cubeAttackSpeedCooldownScaling)) / 100f;
            // The Rapid keyword tooltip is attached only while Rapid is on, matching the "Rapid."
            // prefix the description adds.
            primary.keywordTokens = ConfigManager.Get<bool>(cubeRapid) ? new[] { "KEYWORD_RAPID" } : new string[0];
            // One stock is both required and consumed. JunkCubeSkillDef.OnExecute also enforces
            // the single-stock cost after the base execution.
            primary.requiredStock = 1;
            primary.stockToConsume = 1;
            secondary.baseRechargeInterval = Mathf.Max(0f, ConfigManager.Get<float>(salvageCooldown));
            utility.baseRechargeInterval = Mathf.Max(0f, ConfigManager.Get<float>(cloakCooldown));
            special.baseRechargeInterval = Mathf.Max(0f, ConfigManager.Get<float>(surpriseCooldown));
            // The descriptions are passed as lambdas, so the text is built from the config values
            // current when it is requested, not frozen here.
            Survivors.SurvivorSettings.SetSkillText(primary,
                () => (ConfigManager.Get<bool>(cubeRapid) ? "<style=cIsUtility>Rapid.</style> " : "") +
                      $"Launch an explosive Junk Cube that detonates on impact or after <style=cIsUtility>{ConfigManager.Get<float>(cubeFuse):0.##} seconds</style>, dealing <style=cIsDamage>{ConfigManager.Get<float>(cubeDamage):0.##}% damage</style> to nearby enemies.");
            Survivors.SurvivorSettings.SetSkillText(secondary,
                () => "Convert a targeted item into <style=cIsUtility>scrap of the same rarity</style>.");
            Survivors.SurvivorSettings.SetSkillText(utility,
                () => $"<style=cIsUtility>Cloak</style> and increase movement speed by <style=cIsUtility>{ConfigManager.Get<float>(cloakSpeed):0.##}%</style> for <style=cIsUtility>{ConfigManager.Get<float>(cloakDuration):0.##} seconds</style>.");
            Survivors.SurvivorSettings.SetSkillText(special,
                () => $"Drop up to <style=cIsUtility>{ConfigManager.Get<int>(surpriseMaximumItems)} temporary items</style>, scaling with the current difficulty.");

            // These are static fields of the Surprise state type, so the values apply to every
            // instance of that state. The item cap is at least 1, and the other counts and spacing
            // are clamped at 0. Force and height are passed through unclamped.
            EntityStates.Drone.DroneJunk.Surprise.maxItemCount = Mathf.Max(1, ConfigManager.Get<int>(surpriseMaximumItems));
            EntityStates.Drone.DroneJunk.Surprise.itemsToDropCoefficient = Mathf.Max(0f, ConfigManager.Get<float>(surpriseDifficulty));
            EntityStates.Drone.DroneJunk.Surprise.extraItemsPerTier = Mathf.Max(0, ConfigManager.Get<int>(surpriseItemsPerTier));
            EntityStates.Drone.DroneJunk.Surprise.forwardDropForce = ConfigManager.Get<float>(surpriseForwardForce);
            EntityStates.Drone.DroneJunk.Surprise.dropRadiusCoefficient = Mathf.Max(0f, ConfigManager.Get<float>(surpriseDropRadius));
            EntityStates.Drone.DroneJunk.Surprise.dropHeight = ConfigManager.Get<float>(surpriseDropHeight);

            // Extra tooltip lines and proc coefficients for the stats display, again supplied as
            // lambdas so they follow later config changes.
            LookingGlassSkillStats.Register(primary,
                () => $"\nExplosion Radius: {ConfigManager.Get<float>(cubeRadius):0.##}m\nFuse: {ConfigManager.Get<float>(cubeFuse):0.##}s\nStocks Recharged: {primary.rechargeStock}",
                () => ConfigManager.Get<float>(cubeProc), null);
            LookingGlassSkillStats.Register(secondary,
                () => $"\nTarget Range: {ConfigManager.Get<float>(salvageRange):0.##}m",
                () => 0f, null);
            LookingGlassSkillStats.Register(utility,
                () => $"\nCloak Duration: {ConfigManager.Get<float>(cloakDuration):0.##}s\nMovement Speed: +{ConfigManager.Get<float>(cloakSpeed):0.##}%",
                () => 0f, null);
            LookingGlassSkillStats.Register(special,
                () => $"\nMaximum Items: {ConfigManager.Get<int>(surpriseMaximumItems)}\nItems per Tier: {ConfigManager.Get<int>(surpriseItemsPerTier)}",
                () => 0f, null);
        }

        /// <summary>
        /// Puts the enabled skills and their state machines onto one body prefab and adds the
        /// salvage target indicator. It does nothing when the feature is off or Register did not
        /// run.
        /// </summary>
        internal static void Install(GameObject prefab)
        {
            if (!enabled.Value || primary == null)
            {
                return;
            }

            SkillLocator locator = prefab.GetComponent<SkillLocator>();
            // The icon of the prefab's first primary variant, if there is one, serves as the
            // fallback for the borrowed icons and as the special's icon.
            SkillDef original = locator && locator.primary && locator.primary.skillFamily && locator.primary.skillFamily.variants.Length > 0
                ? locator.primary.skillFamily.variants[0].skillDef : null;
            Sprite icon = original ? original.icon : null;
            // Icons are borrowed from other bodies' skill slots, with the last argument choosing a
            // variant index and the drone's own icon as the fallback.
            primary.icon = RemoteDroneSkills.VanillaIcon("DrifterBody", "Secondary", icon, 1);
            secondary.icon = RemoteDroneSkills.VanillaIcon("DrifterBody", "Utility", icon, 0);
            utility.icon = RemoteDroneSkills.VanillaIcon("Bandit2Body", "Utility", icon, 0);
            special.icon = icon;

            // The speed buff reuses the vanilla cloak-speed icon when that buff is loaded.
            // Otherwise it keeps no icon.
            if (RoR2Content.Buffs.CloakSpeed)
            {
                speedBuff.iconSprite = RoR2Content.Buffs.CloakSpeed.iconSprite;
            }

            // Each slot gets its state machine before its skill is assigned. A slot switched off
            // in config keeps the prefab's existing skill.
            if (primaryOn.Value) { RemoteDroneSkills.AddMachine(prefab, CubeMachine); RemoteDroneSkills.SetSkill(prefab, "Primary", primary); }
            if (secondaryOn.Value) { RemoteDroneSkills.AddMachine(prefab, SalvageMachine); RemoteDroneSkills.SetSkill(prefab, "Secondary", secondary); }
            if (utilityOn.Value) { RemoteDroneSkills.AddMachine(prefab, CloakMachine); RemoteDroneSkills.SetSkill(prefab, "Utility", utility); }
            if (specialOn.Value) { RemoteDroneSkills.AddMachine(prefab, SurpriseMachine); RemoteDroneSkills.SetSkill(prefab, "Special", special); }
            // The indicator is added once per prefab and only when Salvage is installed, since it
            // only shows targets for this secondary skill.
            if (secondaryOn.Value && !prefab.GetComponent<SalvageIndicator>()) prefab.AddComponent<SalvageIndicator>();

            // The postfixes are global to every CharacterBody and GenericSkill, so each one
            // filters for this mod's buff or skill definitions itself.
            if (!harmonyInstalled)
            {
                harmonyInstalled = true;
                Harmony harmony = new Harmony("quameTia.sybeVia.RemoteJunkDrone");
                // The same availability postfix serves both CanExecute and IsReady, so the HUD's
                // ready state and the actual activation agree.
                harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), postfix: new HarmonyMethod(typeof(RemoteJunkDrone), "AfterStats"));
                harmony.Patch(AccessTools.Method(typeof(GenericSkill), "CanExecute"), postfix: new HarmonyMethod(typeof(RemoteJunkDrone), "AfterAvailability"));
                harmony.Patch(AccessTools.Method(typeof(GenericSkill), "IsReady"), postfix: new HarmonyMethod(typeof(RemoteJunkDrone), "AfterAvailability"));
                harmony.Patch(AccessTools.Method(typeof(CharacterBody), "OnSkillActivated"), postfix: new HarmonyMethod(typeof(RemoteJunkDrone), "AfterSkillActivated"));
            }
        }

        /// <summary>
        /// Runs after every stat recalculation. It only adds the Slip Away bonus on top of the
        /// finished move speed, so a 50% setting turns 10 m/s into 15 m/s.
        /// </summary>
        private static void AfterStats(CharacterBody __instance)
        {
            if (speedBuff && __instance.HasBuff(speedBuff))
            {
                __instance.moveSpeed *= 1f + Mathf.Max(0f, ConfigManager.Get<float>(cloakSpeed)) / 100f;
            }
        }

        /// <summary>
        /// Only the server removes buffs. It acts only when the option is on, the body is cloaked
        /// by Slip Away, and the activated skill is a combat skill other than Slip Away itself.
        /// Both the cloak and the speed buff are cleared so they end together.
        /// </summary>
        private static void AfterSkillActivated(CharacterBody __instance, GenericSkill skill)
        {
            if (NetworkServer.active && ConfigManager.Get<bool>(attacksBreakCloak) && speedBuff && __instance.HasBuff(speedBuff) && skill &&
                skill.skillDef != utility && skill.skillDef.isCombatSkill)
            {
                __instance.ClearTimedBuffs(RoR2Content.Buffs.Cloak);
                __instance.ClearTimedBuffs(speedBuff);
            }
        }

        /// <summary>
        /// The postfix can only turn a true result into false. A skill the base code already
        /// rejects is never made usable. Skills that are not this mod's special or secondary pass
        /// through unchanged.
        /// </summary>
        private static void AfterAvailability(GenericSkill __instance, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            // Surprise! is refused in the three scenes listed in SurpriseDisabledHere.
            if (__instance.skillDef == special)
            {
                __result = !SurpriseDisabledHere();
            }
            else if (__instance.skillDef == secondary)
            {
                // Salvage is ready only while a valid pickup lies under the aim ray. A slot
                // without a body or input bank on its GameObject always reports not ready.
                CharacterBody body = __instance.GetComponent<CharacterBody>();
                InputBankTest input = __instance.GetComponent<InputBankTest>();
                __result = body && input && FindSalvageTarget(input.GetAimRay());
            }
        }

        /// <summary>
        /// Uses the catalog scene's base name, or the active Unity scene name when there is no
        /// scene definition, and compares case-insensitively.
        /// </summary>
        private static bool SurpriseDisabledHere()
        {
            SceneDef scene = SceneCatalog.GetSceneDefForCurrentScene();
            string current = scene ? scene.baseSceneName : UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            return string.Equals(current, "bazaar", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(current, "bazaarbetween", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(current, "computationalexchange", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the four standard tiers can be salvaged, each behind its own switch. Any other tier
        /// returns false.
        /// </summary>
        private static bool TierAllowed(ItemTier tier)
        {
            return tier == ItemTier.Tier1 && ConfigManager.Get<bool>(salvageCommon) ||
                   tier == ItemTier.Tier2 && ConfigManager.Get<bool>(salvageUncommon) ||
                   tier == ItemTier.Tier3 && ConfigManager.Get<bool>(salvageLegendary) ||
                   tier == ItemTier.Boss && ConfigManager.Get<bool>(salvageBoss);
        }

        /// <summary>
        /// Gives the scrap pickup an item would become, or PickupIndex.none when the pickup must
        /// not be converted. It refuses temporary and rental pickups and any pickup under a shop
        /// terminal or a pickup picker.
        /// </summary>
        private static PickupIndex ScrapFor(GenericPickupController pickup)
        {
            if (!pickup || pickup.pickup.isTempItem || pickup.pickup.isRental ||
                pickup.GetComponentInParent<ShopTerminalBehavior>() ||
                pickup.GetComponentInParent<PickupPickerController>())
            {
                return PickupIndex.none;
            }
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex);
            // Pickups that are not items, such as those whose definition has no item index, get a
            // null ItemDef here and are refused below.
            ItemDef item = def != null && def.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(def.itemIndex) : null;
            // The item must be visible, not consumed and removable, must carry none of the three
            // listed tags, and must be in an allowed tier.
            if (!item || item.hidden || item.isConsumed || !item.canRemove || item.ContainsTag((ItemTag)32) ||
                item.ContainsTag((ItemTag)10) || item.ContainsTag((ItemTag)14) || !TierAllowed(item.tier))
            {
                return PickupIndex.none;
            }
            // The scrap lookup is by tier, so for example every allowed Tier2 item maps to the
            // same Tier2 scrap pickup.
            return PickupCatalog.FindScrapIndexForItemTier(item.tier);
        }

        /// <summary>
        /// Picks the convertible pickup nearest the aim direction within the range and angle
        /// limits. A smaller angle always wins. At an approximately equal angle the closer pickup
        /// wins. Returns null when nothing qualifies.
        /// </summary>
        private static GenericPickupController FindSalvageTarget(Ray aim)
        {
            float range = Mathf.Max(0f, ConfigManager.Get<float>(salvageRange));
            // The angle is clamped to [0, 180] degrees, the full range Vector3.Angle can return.
            float allowedAngle = Mathf.Clamp(ConfigManager.Get<float>(salvageAngle), 0f, 180f);
            GenericPickupController best = null;
            // Starting the best values at the limits means the first candidate only has to meet
            // the limits.
            float bestAngle = allowedAngle;
            float bestDistanceSqr = range * range;
            foreach (GenericPickupController pickup in InstanceTracker.GetInstancesList<GenericPickupController>())
            {
                if (!pickup || !pickup.gameObject.activeInHierarchy || ScrapFor(pickup) == PickupIndex.none)
                {
                    continue;
                }
                Vector3 offset = pickup.transform.position - aim.origin;
                float distanceSqr = offset.sqrMagnitude;
                float angle = Vector3.Angle(aim.direction, offset);
                // Example: A at 5° and 30 m is taken first. B at 5° and 10 m then has an
                // approximately equal angle and a smaller distance, so it replaces A. C at 4° and
                // 50 m would replace either, as long as 50 m is within range.
                if (distanceSqr > range * range || angle > bestAngle || (Mathf.Approximately(angle, bestAngle) && distanceSqr >= bestDistanceSqr))
                {
                    continue;
                }
                best = pickup;
                bestAngle = angle;
                bestDistanceSqr = distanceSqr;
            }
            return best;
        }

        /// <summary>
        /// Resolves the vanilla large junk-cube death effect and sound once. It is called from
        /// Explode only, so the lookup happens on the first detonation instead of at load.
        /// </summary>
        private static void LoadCubeExplosion()
        {
            // Once either value has been found, later calls return at once. A missing effect is
            // not retried after a sound was read.
            if (cubeExplosionEffect || !string.IsNullOrEmpty(cubeExplosionSound))
            {
                return;
            }
            // A throwaway state instance is built only so the catalog can fill its configured
            // fields. It is never entered.
            EntityStates.JunkCube.DeathStateLarge state = new EntityStates.JunkCube.DeathStateLarge();
            EntityStateCatalog.InitializeStateFields(state);
            // The field is declared on the base DeathState and is read by reflection. The value is
            // converted to a GameObject through whatever public static implicit operator its type
            // defines. If there is no such operator, the effect stays null and Explode skips it.
            object reference = AccessTools.Field(typeof(EntityStates.JunkCube.DeathState), "explosionEffectPrefab")?.GetValue(state);
            if (reference != null)
            {
                MethodInfo convert = reference.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(method => method.Name == "op_Implicit" && method.ReturnType == typeof(GameObject));
                if (convert != null)
                {
                    cubeExplosionEffect = convert.Invoke(null, new[] { reference }) as GameObject;
                }
            }
            // The death sound name is read from the same initialized instance. If it is empty,
            // Explode uses its own fallback sound.
            cubeExplosionSound = state.deathSoundString;
        }

        /// <summary>
        /// Skill definition for the cube that adds a per-slot time lockout on top of the normal
        /// stock and cooldown checks, so a launch cannot start before the previous one's minimum
        /// delay has passed.
        /// </summary>
        private sealed class JunkCubeSkillDef : SkillDef
        {
            public override bool CanExecute(GenericSkill skillSlot)
            {
                CubeUseLockout lockout = GetLockout(skillSlot);
                // Time.fixedTime is compared against the lockout's deadline. A slot without a
                // GameObject yields no lockout and is not gated here.
                return (!lockout || Time.fixedTime >= lockout.nextAllowedTime) && base.CanExecute(skillSlot);
            }

            public override bool IsReady(GenericSkill skillSlot)
            {
                CubeUseLockout lockout = GetLockout(skillSlot);
                return (!lockout || Time.fixedTime >= lockout.nextAllowedTime) && base.IsReady(skillSlot);
            }

            /// <summary>
            /// The deadline is set before the base execution starts the state, and FireCube can
            /// only push it later.
            /// </summary>
            public override void OnExecute(GenericSkill skillSlot)
            {
                // The stock is saved before the base call and then set to one less, so each launch
                // costs exactly one stock whatever the base execution did. Example: 3 stocks
                // become 2. With 0 it stays at 0.
                int originalStock = skillSlot.stock;
                CubeUseLockout lockout = GetLockout(skillSlot);
                if (lockout)
                {
                    lockout.nextAllowedTime = Time.fixedTime + CubeMinimumAttackDelay();
                }
                base.OnExecute(skillSlot);
                skillSlot.stock = Mathf.Max(0, originalStock - 1);
            }

            /// <summary>
            /// The lockout is created lazily on the skill slot's GameObject. Every readiness check
            /// adds it if it is missing, so the first check already has a deadline of 0.
            /// </summary>
            private static CubeUseLockout GetLockout(GenericSkill skillSlot)
            {
                if (!skillSlot)
                {
                    return null;
                }
                CubeUseLockout lockout = skillSlot.GetComponent<CubeUseLockout>();
                if (!lockout)
                {
                    lockout = skillSlot.gameObject.AddComponent<CubeUseLockout>();
                }
                return lockout;
            }
        }

        /// <summary>
        /// The fixed-time moment before which the cube skill on this object reports not ready.
        /// </summary>
        private sealed class CubeUseLockout : MonoBehaviour
        {
            internal float nextAllowedTime;
        }

        /// <summary>
        /// Shows the recycler-style target indicator over the pickup Salvage would convert. It is
        /// visible only to the controlling client, and only while the Salvage skill has stock.
        /// </summary>
        private sealed class SalvageIndicator : MonoBehaviour
        {
            private CharacterBody body;
            private InputBankTest input;
            private Indicator indicator;
            private GameObject configuredVisualizer;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
                input = GetComponent<InputBankTest>();
                // The indicator is created from the recycler indicator prefab and is toggled each
                // physics step instead of being recreated.
                indicator = new Indicator(gameObject, LegacyResourcesAPI.Load<GameObject>("Prefabs/RecyclerIndicator"));
            }

            /// <summary>
            /// Runs every physics step. It recomputes whether the indicator should show and re-runs
            /// the same target search as the availability check, so the highlighted pickup matches
            /// what Salvage would hit.
            /// </summary>
            private void FixedUpdate()
            {
                if (indicator == null)
                {
                    return;
                }

                GenericSkill secondarySlot = body && body.skillLocator ? body.skillLocator.secondary : null;
                // Shown only with effective authority, while the secondary slot still holds this
                // Salvage definition and has at least one stock.
                indicator.active = body && body.hasEffectiveAuthority && secondarySlot &&
                                   secondarySlot.skillDef == RemoteJunkDrone.secondary &&
                                   secondarySlot.stock > 0;
                ConfigureBinding();

                // The target search is skipped entirely while the indicator is hidden.
                GenericPickupController target = indicator.active && input
                    ? FindSalvageTarget(input.GetAimRay())
                    : null;

                indicator.targetTransform = target ? target.transform : null;
            }

            /// <summary>
            /// Points the key-binding prompts of each new visualizer instance at the
            /// secondary-skill action. The instance is remembered, so the work is done once per
            /// instance and not every step.
            /// </summary>
            private void ConfigureBinding()
            {
                GameObject visualizer = indicator.visualizerInstance;
                if (!visualizer || visualizer == configuredVisualizer)
                {
                    return;
                }

                configuredVisualizer = visualizer;
                InputBindingDisplayController[] controllers = visualizer.GetComponentsInChildren<InputBindingDisplayController>(true);
                for (int i = 0; i < controllers.Length; i++)
                {
                    // The display is disabled and re-enabled after the action name changes, so its
                    // enable logic runs again with the new name.
                    controllers[i].actionName = "SecondarySkill";
                    controllers[i].enabled = false;
                    controllers[i].enabled = true;
                }
            }

            /// <summary>
            /// Clearing the remembered visualizer makes the binding be set again after re-enabling,
            /// and the indicator is hidden while the component is off.
            /// </summary>
            private void OnDisable()
            {
                configuredVisualizer = null;

                if (indicator != null)
                {
                    indicator.active = false;
                }
            }
        }

        /// <summary>
        /// Cube launch state. It plays the opening gesture, spawns the cube on the server at the
        /// release time, and returns to the main state once the minimum attack delay has passed.
        /// </summary>
        public sealed class FireCube : BaseState
        {
            private bool fired;
            private bool animationMeasured;
            private float releaseTime;
            private float duration;

            public override void OnEnter()
            {
                base.OnEnter();
                // The gesture is cross-faded on the override layer. GetAnimationDuration looks for
                // the same state name to measure its length.
                base.PlayCrossfade("Gesture, Override", "BombsAway", 0.2f);
                releaseTime = CubeReleaseTime();
                // The measured length is stored in the shared static, so it also raises the
                // lockout for later launches by any drone.
                float animationDuration = GetAnimationDuration();
                if (animationDuration > 0f)
                {
                    animationMeasured = true;
                    observedCubeAnimationDuration = animationDuration;
                }
                duration = CubeMinimumAttackDelay();
                // Keeps the slot's lockout at least as long as this state's own duration,
                // including time measured after the skill executed.
                ExtendLockout();
            }

            /// <summary>
            /// Returns the BombsAway clip length on the override layer, or 0 if there is no
            /// animator or layer or the clip is not playing yet. During the cross-fade the clip is
            /// the next state, so that is checked before the current one.
            /// </summary>
            private float GetAnimationDuration()
            {
                Animator animator = GetModelAnimator();
                if (!animator)
                {
                    return 0f;
                }

                int layerIndex = animator.GetLayerIndex("Gesture, Override");
                if (layerIndex < 0)
                {
                    return 0f;
                }

                AnimatorStateInfo nextState = animator.GetNextAnimatorStateInfo(layerIndex);
                if (nextState.IsName("BombsAway"))
                {
                    return nextState.length;
                }

                AnimatorStateInfo currentState = animator.GetCurrentAnimatorStateInfo(layerIndex);
                return currentState.IsName("BombsAway") ? currentState.length : 0f;
            }

            /// <summary>
            /// The lockout is looked up on this state's GameObject. It is extended only when the
            /// skill slot that created it shares that object.
            /// </summary>
            private void ExtendLockout()
            {
                CubeUseLockout lockout = GetComponent<CubeUseLockout>();
                if (lockout)
                {
                    // The deadline only moves later. Example: a duration of 1.2 s at a fixedAge of
                    // 0.1 s gives a deadline of now plus 1.1 s, unless an existing deadline is
                    // already later.
                    lockout.nextAllowedTime = Mathf.Max(
                        lockout.nextAllowedTime,
                        Time.fixedTime + Mathf.Max(0f, duration - fixedAge));
                }
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();

                // If the clip was not yet playing on entry, measurement is retried each step. On
                // success the duration and lockout are recomputed once.
                if (!animationMeasured)
                {
                    float animationDuration = GetAnimationDuration();
                    if (animationDuration > 0f)
                    {
                        animationMeasured = true;
                        observedCubeAnimationDuration = animationDuration;
                        duration = CubeMinimumAttackDelay();
                        ExtendLockout();
                    }
                }

                // The fired flag makes the launch happen once per state. Only the server spawns
                // the cube, but every peer marks it fired.
                if (!fired && fixedAge >= releaseTime)
                {
                    fired = true;
                    if (NetworkServer.active)
                    {
                        SpawnCube(GetAimRay());
                    }
                }
                // Only the authority ends the state, after the full attack delay, which is never
                // shorter than the release time.
                if (isAuthority && fixedAge >= duration)
                {
                    outer.SetNextStateToMain();
                }
            }

            /// <summary>
            /// Launches the junk cube body as a thrown explosive. It spawns a physics cube owned by
            /// this drone, makes it indestructible so only RemoteCubeDetonation ends it, fills in
            /// the detonation data, and spawns it on the network.
            /// </summary>
            private void SpawnCube(Ray aim)
            {
                // Without the junk cube body prefab nothing is launched. A warning is logged and
                // the state still runs to its end.
                CharacterBody bodyPrefab = RoR2.DLC3Content.BodyPrefabs.JunkCubePrefab;
                if (!bodyPrefab)
                {
                    RaldaLio.Log.Warning("Remote Junk Drone: Drifter Junk Cube body is unavailable.");
                    return;
                }
                // The spawn point is the Surprise state's item spawn child when it is named, else
                // the Muzzle child, else the body's own transform. It is pushed 0.5 m along the
                // aim.
                string spawnLocation = Surprise.itemSpawnLocationString;
                Transform spawn = !string.IsNullOrEmpty(spawnLocation) ? FindModelChild(spawnLocation) : null;
                spawn ??= FindModelChild("Muzzle") ?? transform;
                Vector3 position = spawn.position + aim.direction * 0.5f;
                GameObject spawned = UnityEngine.Object.Instantiate(bodyPrefab.gameObject, position,
                    Util.QuaternionSafeLookRotation(aim.direction));
                // With no team component the cube fights for the player team.
                TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
                TeamFilter teamFilter = spawned.GetComponent<TeamFilter>();
                if (teamFilter)
                {
                    teamFilter.teamIndex = team;
                }
                ProjectileController projectile = spawned.GetComponent<ProjectileController>();
                if (projectile)
                {
                    // The owner is set and collisions with it are ignored, so the cube does not
                    // strike the drone that launched it.
                    projectile.Networkowner = gameObject;
                    projectile.IgnoreCollisionsWithOwner(true);
                }
                HealthComponent health = spawned.GetComponent<HealthComponent>();
                if (health)
                {
                    // God mode keeps attacks from destroying the cube before its fuse or an impact
                    // triggers the explosion.
                    health.godMode = true;
                }
                RemoteCubeDetonation detonation = spawned.AddComponent<RemoteCubeDetonation>();
                detonation.owner = gameObject;
                detonation.team = team;
                // Damage is fixed at launch. Example: a damage stat of 12 at 600% gives 72, and
                // the crit roll is also made now.
                detonation.damage = damageStat * Mathf.Max(0f, ConfigManager.Get<float>(cubeDamage)) / 100f;
                detonation.crit = RollCrit();
                // Example with the defaults: 60 m/s along the aim plus 10 m/s straight up, which
                // gives the arc. The forward speed is never below 0.1 m/s.
                detonation.launchVelocity = aim.direction.normalized * Mathf.Max(0.1f, ConfigManager.Get<float>(cubeSpeed)) + Vector3.up * ConfigManager.Get<float>(cubeArc);
                Rigidbody body = spawned.GetComponent<Rigidbody>();
                if (body)
                {
                    // The velocity is set before spawning and applied again on the detonation's
                    // first physics step, after the cube's own components have started.
                    body.velocity = detonation.launchVelocity;
                }
                NetworkServer.Spawn(spawned);
                Util.PlaySound("Play_drone_attack", gameObject);
            }

            public override InterruptPriority GetMinimumInterruptPriority()
            {
                return InterruptPriority.Skill;
            }
        }

        /// <summary>
        /// Server-side fuse and impact logic attached to the launched cube. It disables the cube's
        /// own collision handling, applies the launch velocity, and explodes once on contact with
        /// an enemy or when the fuse runs out.
        /// </summary>
        private sealed class RemoteCubeDetonation : MonoBehaviour
        {
            internal GameObject owner;
            internal TeamIndex team;
            internal float damage;
            internal bool crit;
            internal Vector3 launchVelocity;
            private float age;
            private bool exploded;
            private bool launchApplied;
            private Vector3 previousPosition;

            private void Awake()
            {
                previousPosition = transform.position;
            }

            /// <summary>
            /// The cube's own controller is stopped and its trigger listener removed, so only this
            /// component reacts to hits.
            /// </summary>
            private void Start()
            {
                JunkCubeController cube = GetComponent<JunkCubeController>();
                if (!cube)
                {
                    return;
                }
                if (cube.triggerEvent && cube.triggerEvent.onTriggerEnter != null)
                {
                    cube.triggerEvent.onTriggerEnter.RemoveListener(cube.OnEntityCollision);
                }
                cube.enabled = false;
            }

            /// <summary>
            /// Contact explodes the cube only on the server and only against a living enemy.
            /// Terrain and allies leave it bouncing until the fuse ends.
            /// </summary>
            private void OnCollisionEnter(Collision collision)
            {
                if (NetworkServer.active && !exploded && collision != null && IsEnemy(collision.collider))
                {
                    Explode();
                }
            }

            private void OnTriggerEnter(Collider other)
            {
                if (NetworkServer.active && !exploded && IsEnemy(other))
                {
                    Explode();
                }
            }

            /// <summary>
            /// Counts fuse time on the server only. Clients just see the networked cube.
            /// </summary>
            private void FixedUpdate()
            {
                if (!NetworkServer.active || exploded)
                {
                    return;
                }
                age += Time.fixedDeltaTime;
                // The launch velocity is applied once, to both the rigidbody and the character
                // motor, whichever the cube body uses.
                if (!launchApplied)
                {
                    launchApplied = true;
                    Rigidbody body = GetComponent<Rigidbody>();
                    if (body)
                    {
                        body.velocity = launchVelocity;
                    }
                    CharacterMotor motor = GetComponent<CharacterMotor>();
                    if (motor)
                    {
                        motor.velocity = launchVelocity;
                    }
                }
                Vector3 currentPosition = transform.position;
                // A swept check between the last and current positions catches enemies the cube
                // passed through within a single step.
                bool hitbox = HitEnemyBetween(previousPosition, currentPosition);
                previousPosition = currentPosition;
                // The fuse is never shorter than 0.05 s. With the default 3 s, the cube explodes 3
                // s after its first server step unless it hit an enemy first.
                if (hitbox || age >= Mathf.Max(0.05f, ConfigManager.Get<float>(cubeFuse)))
                {
                    Explode();
                }
            }

            /// <summary>
            /// A capsule of radius 1.5 m along the path, including triggers on the precise entity
            /// layer, stops at the first enemy.
            /// </summary>
            private bool HitEnemyBetween(Vector3 start, Vector3 end)
            {
                Collider[] colliders = Physics.OverlapCapsule(start, end, 1.5f,
                    LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (IsEnemy(colliders[i])) return true;
                }
                return false;
            }

            /// <summary>
            /// Resolves a collider to a HealthComponent through a hurt box, a direct or parent
            /// health component, or an entity locator. It then requires the target to be alive, not
            /// the cube itself, and allowed by the friendly-fire rules for the cube's team.
            /// </summary>
            private bool IsEnemy(Collider candidate)
            {
                if (!candidate)
                {
                    return false;
                }
                HurtBox hurtBox = candidate.GetComponent<HurtBox>() ?? candidate.GetComponentInParent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent :
                    candidate.GetComponent<HealthComponent>() ?? candidate.GetComponentInParent<HealthComponent>();
                if (!health)
                {
                    EntityLocator locator = candidate.GetComponent<EntityLocator>() ?? candidate.GetComponentInParent<EntityLocator>();
                    if (locator && locator.entity)
                    {
                        health = locator.entity.GetComponent<HealthComponent>();
                    }
                }
                return health && health.alive && health.gameObject != gameObject &&
                       FriendlyFireManager.ShouldDirectHitProceed(health, team);
            }

            /// <summary>
            /// The exploded flag makes every trigger path detonate only once, even if collision,
            /// trigger and fuse fire in the same step.
            /// </summary>
            private void Explode()
            {
                if (exploded)
                {
                    return;
                }
                exploded = true;
                // The vanilla effect and sound are loaded on first use. A fallback sound plays
                // when none was found.
                LoadCubeExplosion();
                if (cubeExplosionEffect)
                {
                    EffectManager.SpawnEffect(cubeExplosionEffect, new EffectData { origin = transform.position, rotation = Quaternion.identity }, true);
                }
                if (!string.IsNullOrEmpty(cubeExplosionSound))
                {
                    Util.PlaySound(cubeExplosionSound, gameObject);
                }
                else
                {
                    Util.PlaySound("Play_item_lunar_specialReplace_explode", gameObject);
                }
                // Full damage across the whole radius, with no falloff. The blast is tagged as
                // primary-skill damage, never hits its attacker, and uses the damage and crit
                // fixed at launch.
                new BlastAttack
                {
                    attacker = owner,
                    inflictor = gameObject,
                    teamIndex = team,
                    position = transform.position,
                    radius = Mathf.Max(0f, ConfigManager.Get<float>(cubeRadius)),
                    baseDamage = damage,
                    baseForce = Mathf.Max(0f, ConfigManager.Get<float>(cubeForce)),
                    crit = crit,
                    procCoefficient = Mathf.Max(0f, ConfigManager.Get<float>(cubeProc)),
                    falloffModel = BlastAttack.FalloffModel.None,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary),
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
                // Destroying the networked cube after the blast ends it on every client.
                NetworkServer.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Instant Salvage state. The server turns the aimed pickup into matching scrap, and the
        /// authority returns to the main state at once.
        /// </summary>
        public sealed class Salvage : BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                // The target is searched again on entry, because the pickup found by the
                // availability check may have changed or gone since then.
                GenericPickupController target = FindSalvageTarget(GetAimRay());
                if (NetworkServer.active && target)
                {
                    // ScrapFor is checked again so a target that stopped qualifying is left
                    // unchanged.
                    PickupIndex scrap = ScrapFor(target);
                    if (scrap != PickupIndex.none)
                    {
                        // Replaces the pickup's networked contents in place and forces its display
                        // to redraw, then plays the recycle effect at the shown model.
                        target.Network_pickupState = new UniquePickup(scrap);
                        target.ForcePickupDisplayUpdate();
                        GameObject effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniRecycleEffect");
                        Transform origin = target.pickupDisplay ? target.pickupDisplay.transform : target.transform;
                        if (effect) EffectManager.SimpleEffect(effect, origin.position, Quaternion.identity, true);
                    }
                }
                // The sound plays only when something was aimed at. The state always ends at once.
                if (isAuthority)
                {
                    if (target) Util.PlaySound("Play_GG_CHAR_Drifter_AltSec_JumpPad_Create", gameObject);
                    outer.SetNextStateToMain();
                }
            }

            public override InterruptPriority GetMinimumInterruptPriority()
            {
                return InterruptPriority.PrioritySkill;
            }
        }

        /// <summary>
        /// Instant Slip Away state. It applies the cloak and the speed buff on the server, plays
        /// the stealth sound and smoke effect, and returns to the main state.
        /// </summary>
        public sealed class SlipAway : BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                // Both buffs get the same duration, so the speed bonus and the cloak end together
                // unless AfterSkillActivated clears them early.
                if (NetworkServer.active)
                {
                    float time = Mathf.Max(0f, ConfigManager.Get<float>(cloakDuration));
                    base.characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, time);
                    base.characterBody.AddTimedBuff(speedBuff, time);
                }
                // The sound and smoke come from the static fields of the stealth-mode state and
                // are skipped when those are unset.
                if (!string.IsNullOrEmpty(EntityStates.Bandit2.StealthMode.enterStealthSound))
                {
                    Util.PlaySound(EntityStates.Bandit2.StealthMode.enterStealthSound, gameObject);
                }
                if (EntityStates.Bandit2.StealthMode.smokeBombEffectPrefab)
                {
                    EffectManager.SimpleMuzzleFlash(EntityStates.Bandit2.StealthMode.smokeBombEffectPrefab, gameObject, "Muzzle", false);
                }
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }
            }

            public override InterruptPriority GetMinimumInterruptPriority()
            {
                return InterruptPriority.PrioritySkill;
            }
        }

        /// <summary>
        /// Surprise! in the special slot. While the base exit logic runs, the special slot is
        /// temporarily made the primary.
        /// </summary>
        public sealed class SurpriseState : Surprise
        {
            public override void OnEnter()
            {
                base.OnEnter();
            }

            public override void OnExit()
            {
                // For the length of the base exit, any read of skillLocator.primary returns the
                // special slot, where this skill is installed.
                GenericSkill originalPrimary = base.skillLocator.primary;
                base.skillLocator.primary = base.skillLocator.special;
                // The finally block restores the real primary slot even if the base exit throws.
                try
                {
                    base.OnExit();
                }
                finally
                {
                    base.skillLocator.primary = originalPrimary;
                }
            }
        }
    }
}
