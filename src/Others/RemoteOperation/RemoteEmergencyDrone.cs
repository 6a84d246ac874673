/*
 * Replaces the four skills of a player-controlled Emergency Drone with healing beams, a salvo of
 * bouncing orbs, a charged healing nova and an Overdrive state. While its buff lasts, Overdrive
 * swaps the first three skills for enhanced copies. Bind, Register, Refresh and Install are meant
 * to run in that order: they create the config entries, then the skill and buff definitions, then
 * cooldowns and text, then put everything on a body prefab. Gameplay runs on the server inside the
 * skill states. Harmony patches gate targeting, make the salvo spend all stock and apply the stat
 * bonuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Config;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Others.RemoteOperation
{
    // Only the player-controlled Emergency Drone's skills are replaced.
    internal static class RemoteEmergencyDrone
    {
        #region Config
        /// <summary>
        /// Root of the config section names; Bind appends a suffix per skill so each skill gets its
        /// own section.
        /// </summary>
        private const string Root = "Remote Operation - Emergency Drone";
        /// <summary>
        /// Names of the entity state machines the skills run on. Each is passed to MakeSkill in
        /// Register and added to the prefab by AddMachine in Install, so each of the four skills
        /// runs on its own named machine.
        /// </summary>
        private const string PrimaryMachine = "MELREVEXRemoteEmergencyPrimary";
        private const string RestorationMachine = "MELREVEXRemoteEmergencyRestoration";
        private const string NovaMachine = "MELREVEXRemoteEmergencyNova";
        private const string OverdriveMachine = "MELREVEXRemoteEmergencyOverdrive";

        /// <summary>
        /// Sound event names passed to Util.PlaySound. Some events are reused: the ally salvo hit
        /// and the nova follow-up play the same event, and the full-charge cue also starts
        /// Overdrive.
        /// </summary>
        private const string BeamAttachSound = "Play_seeker_skill1_fire_orb";
        private const string SalvoLaunchSound = "Play_treeBot_m1_shoot";
        private const string SalvoEnemyImpactSound = "Play_seeker_skill1_fire";
        private const string SalvoAllyImpactSound = "Play_item_proc_TPhealingNova_hitPlayer";
        private const string NovaChargeSound = "Play_seeker_skill4_start";
        private const string NovaStopChargeSound = "Stop_seeker_skill4_start";
        private const string NovaChargedSound = "Play_seeker_skill4_win";
        private const string NovaReleaseSound = "Play_seeker_skill3_explo";
        private const string NovaFollowupSound = "Play_item_proc_TPhealingNova_hitPlayer";
        private const string OverdriveStartSound = "Play_seeker_skill4_win";
        private const string OverdriveEndSound = "Play_item_proc_personal_shield_end";

        /// <summary>
        /// Master toggle. Buffs, Register and Install return empty or do nothing unless it is true,
        /// and the null-conditional checks treat an unbound entry as off.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Per-skill toggles, read once in Register. A disabled skill leaves its definition null,
        /// so Install keeps the prefab's original skill in that slot and no enhanced copy is built
        /// for it.
        /// </summary>
        private static ConfigEntry<bool> primaryEnabled, secondaryEnabled, novaEnabled, overdriveEnabled;
        private static ConfigEntry<int> beamTargets;
        private static ConfigEntry<float> beamRange, beamAngle, beamRateMultiplier, beamCooldown;
        private static ConfigEntry<float> shotDotDamage, shotDotInterval, shotDotDuration, shotLeech;
        private static ConfigEntry<float> shotDamage, shotHeal, shotProc, shotSlow, shotRange, shotAngle;
        private static ConfigEntry<float> shotCooldown, shotBounceRange;
        private static ConfigEntry<int> shotBounces;
        /// <summary>
        /// Nova values in percent are of the drone's damage stat; min and max pairs are
        /// interpolated by the charge fraction from 0 to 1.
        /// </summary>
        private static ConfigEntry<float> novaCharge, novaMinimumCharge, novaHold, novaMin, novaMax, novaRadius, novaFollowup, novaCooldown;
        private static ConfigEntry<float> novaMoveMin, novaMoveMax, novaArmourMin, novaArmourMax;
        private static ConfigEntry<float> novaBuffDuration, novaRegeneration, novaRegenerationDuration, novaKnockback;
        private static ConfigEntry<float> overdriveDuration, overdriveCooldown, overdriveSalvoRecharge, overdriveBeamMultiplier;
        private static ConfigEntry<float> overdriveDot, overdriveDotDuration, overdriveAttackBuff, overdriveSpeedBuff, overdriveDamageReduction;
        private static ConfigEntry<int> overdriveBounces;

        /// <summary>
        /// Must run before Register. Most Number entries are read through ConfigManager.Get inside
        /// lambdas or at use time, so skill text and gameplay follow the current values rather than
        /// those at bind time.
        /// </summary>
        internal static void Bind()
        {
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable player-controlled Emergency Drone abilities; does not change AI drones.");
            var b = Root + " - Healing Beams";
            primaryEnabled = ConfigManager.BindStartupBool(b, "Changes Enabled", true, "Use native healing beams with selectable ally targets; only applies to the player-controlled Emergency Drone.");
            beamTargets = RemoteDroneSkills.Number(b, "Maximum Beams", 8, "Maximum simultaneous healing targets.");
            beamRange = RemoteDroneSkills.Number(b, "Target Range (m)", 60f, "Maximum distance to healing targets.");
            beamAngle = RemoteDroneSkills.Number(b, "Initial Target Angle (degrees)", 18f, "Aim tolerance for the selected ally.");
            beamRateMultiplier = RemoteDroneSkills.Number(b, "Native Healing Rate Multiplier", 1f, "Multiplier applied to the native HealBeamController healing rate. Vanilla: 1.");
            // Zero keeps the cooldown copied from the drone's original primary in Install; only a
            // positive value overrides it in Refresh.
            beamCooldown = RemoteDroneSkills.Number(b, "Cooldown (s)", 0f, "Healing beam cooldown. Vanilla 10");
            b = Root + " - Siphoning Salvo";
            secondaryEnabled = ConfigManager.BindStartupBool(b, "Changes Enabled", true, "Enable Siphoning Salvo as Secondary.");
            shotDamage = RemoteDroneSkills.Number(b, "Damage (%)", 250f, "Damage to enemies based on the drone's damage.");
            shotHeal = RemoteDroneSkills.Number(b, "Ally Healing (%)", 250f, "Healing to allies based on the drone's damage; excess becomes barrier.");
            shotProc = RemoteDroneSkills.Number(b, "Proc Coefficient", 1f, "Proc coefficient per enemy struck.");
            shotSlow = RemoteDroneSkills.Number(b, "Slow Duration (s)", 3f, "Slow duration on enemy hits.");
            shotRange = RemoteDroneSkills.Number(b, "Target Range (m)", 80f, "Maximum initial target range.");
            shotAngle = RemoteDroneSkills.Number(b, "Target Angle (degrees)", 12f, "Aim tolerance for initial target selection.");
            // Refresh floors this at 0.05 s. Attack speed does not use the native restock scaling;
            // RapidSalvoRecharge adds its own bonus instead.
            shotCooldown = RemoteDroneSkills.Number(b, "Recharge Time (s)", 2f, "Base time to restore one spent orb).");
            shotDotDamage = RemoteDroneSkills.Number(b, "Leech Damage Per Stack Per Tick (%)", 10f, "The damage the leech effect does when applied with this skill, based on this drone's damage.");
            shotDotInterval = RemoteDroneSkills.Number(b, "Leech Tick Interval (s)", 0.2f, "Time between damage-over-time ticks when applied with this skill.");
            shotDotDuration = RemoteDroneSkills.Number(b, "Leech Duration (s)", 3f, "Duration of leech when attacking a slowed target.");
            shotLeech = RemoteDroneSkills.Number(b, "Leech Healing Per Stack (%)", 10f, "Each Leech stack restores this percentage of damage dealt to the affected enemy to the attacker.");
            shotBounceRange = RemoteDroneSkills.Number(b, "Bounce Range (m)", 20f, "Maximum distance between Siphoning Salvo bounce targets.");
            // Counts bounces after the first hit. With 0 here and Overdrive's default 2, an
            // enhanced orb can strike up to three different targets.
            shotBounces = RemoteDroneSkills.Number(b, "Additional Bounces", 0, "Extra bounces without Overdrive.");

            b = Root + " - Healing Nova";
            novaEnabled = ConfigManager.BindStartupBool(b, "Changes Enabled", true, "Enable the charged Healing Nova Utility.");
            novaCharge = RemoteDroneSkills.Number(b, "Charge Time (s)", 2f, "Time to reach maximum charge at base attack speed.");
            novaMinimumCharge = RemoteDroneSkills.Number(b, "Minimum Charge Time (s)", 0.2f, "Minimum time before Healing Nova can fire, even if the button is released immediately.");
            // When the button stays down, the nova fires on its own once this much time has passed
            // after full charge; at defaults that is 2 + 2 = 4 s at base attack speed.
            novaHold = RemoteDroneSkills.Number(b, "Full Charge Hold (s)", 2f, "Additional time before automatic release.");
            novaMin = RemoteDroneSkills.Number(b, "Minimum Healing (%)", 200f, "Initial pulse healing as a percentage of the drone's damage.");
            novaMax = RemoteDroneSkills.Number(b, "Maximum Healing (%)", 800f, "Initial pulse healing at full charge, based on drone damage.");
            novaRadius = RemoteDroneSkills.Number(b, "Radius (m)", 25f, "Radius of all Nova pulses.");
            // Applied to the initial pulse's amount: with 60 initial healing and 50%, each
            // follow-up heals 30.
            novaFollowup = RemoteDroneSkills.Number(b, "Followup Healing (%)", 50f, "Follow-up pulses heal for this percentage of the initial pulse.");
            novaCooldown = RemoteDroneSkills.Number(b, "Cooldown (s)", 12f, "Utility cooldown after releasing the Nova.");
            novaMoveMin = RemoteDroneSkills.Number(b, "Minimum Movement Speed Bonus (%)", 10f, "Movement speed bonus at minimum charge.");
            novaMoveMax = RemoteDroneSkills.Number(b, "Maximum Movement Speed Bonus (%)", 50f, "Movement speed bonus at full charge.");
            novaArmourMin = RemoteDroneSkills.Number(b, "Minimum Armour Bonus", 10f, "Armour at minimum charge.");
            novaArmourMax = RemoteDroneSkills.Number(b, "Maximum Armour Bonus", 50f, "Armour at full charge.");
            novaBuffDuration = RemoteDroneSkills.Number(b, "Buff Duration (s)", 6f, "The duration of the buffs applied; Buffs duration is refreshed by healing pulses.");
            novaRegeneration = RemoteDroneSkills.Number(b, "Full Charge Regeneration (% Max HP/s)", 5f, "Full charge only: percentage of recipient maximum health healed each second.");
            novaRegenerationDuration = RemoteDroneSkills.Number(b, "Full Charge Regeneration Duration (s)", 3f, "Duration of full-charge regeneration.");
            novaKnockback = RemoteDroneSkills.Number(b, "Enemy Push Force", 50f, "Push strength against enemies caught in the initial Healing Nova pulse.");

            b = Root + " - Overdrive";
            overdriveEnabled = ConfigManager.BindStartupBool(b, "Changes Enabled", true, "Enable Overdrive Special.");
            overdriveDuration = RemoteDroneSkills.Number(b, "Duration (s)", 15f, "Overdrive duration.");
            overdriveCooldown = RemoteDroneSkills.Number(b, "Cooldown (s)", 15f, "Cooldown after duration.");
            // Multiplies the native beam heal rate on top of the base multiplier, and also scales
            // the barrier given to fully healed targets during Overdrive.
            overdriveBeamMultiplier = RemoteDroneSkills.Number(b, "Primary Beam Multiplier", 1.5f, "Native primary beam healing multiplier during Overdrive.");
            overdriveSalvoRecharge = RemoteDroneSkills.Number(b, "Enhanced Siphoning Salvo Recharge Time (s)", 1f, "Base time to recharge one enhanced Secondary stock during Overdrive.");
            overdriveBounces = RemoteDroneSkills.Number(b, "Enhanced Siphoning Salvo Bonus Bounces", 2, "Additional Siphoning Salvo bounces while Overdrive is active.");
            overdriveDot = RemoteDroneSkills.Number(b, "Secondary Damage Over Time (%/s)", 50f, "Enemy damage per second during Overdrive's Secondary debuff, based on drone damage.");
            // Read as the duration of the Overdrive support buff that enhanced orbs give to allies
            // they heal.
            overdriveDotDuration = RemoteDroneSkills.Number(b, "Secondary Buff/Debuff Duration (s)", 3f, "Duration of enhanced Secondary effects.");
            overdriveAttackBuff = RemoteDroneSkills.Number(b, "Secondary Ally Attack Speed (%)", 30f, "Attack speed bonus from the enhanced Secondary.");
            overdriveSpeedBuff = RemoteDroneSkills.Number(b, "Secondary Ally Movement Speed (%)", 30f, "Movement speed bonus from the enhanced Secondary.");
            // BeforeDamage clamps this to 0–100 before applying it, so 30 scales incoming damage
            // by 0.7.
            overdriveDamageReduction = RemoteDroneSkills.Number(b, "Secondary Ally Damage Reduction (%)", 30f, "Damage reduction from the enhanced Secondary.");
        }
        #endregion

        #region Registration
        /// <summary>
        /// Null until Register creates them, and stays null for a disabled skill. Patches and
        /// components recognise this drone's skills by comparing against these references.
        /// </summary>
        private static RoR2.Skills.SkillDef primary, secondary, utility, special;
        /// <summary>
        /// Clones of the base definitions that Overdrive swaps in; each is null when its base
        /// definition is null.
        /// </summary>
        private static RoR2.Skills.SkillDef enhancedPrimary, enhancedSecondary, enhancedUtility;
        private static RoR2.BuffDef novaBuff, novaRegenBuff, overdriveBuff, overdriveAllyBuff;
        private static Sprite novaIcon, novaRegenIcon;
        private static GameObject orbEffect;
        /// <summary>
        /// Guards the Harmony patches and the onUpdate hook so repeated Install calls add them only
        /// once.
        /// </summary>
        private static bool harmonyInstalled;

        /// <summary>
        /// The seven skill state types defined in this class, base and enhanced, exposed for use by
        /// other code.
        /// </summary>
        internal static readonly Type[] States =
        {
            typeof(EmergencyHealBeams), typeof(PiercingRestoration), typeof(HealingNova), typeof(Overdrive),
            typeof(EnhancedHealBeams), typeof(EnhancedSalvo), typeof(EnhancedNova)
        };

        /// <summary>
        /// Filters with Unity's object truthiness, so buffs that were never created are left out;
        /// an empty array is returned when the master toggle is off.
        /// </summary>
        internal static RoR2.BuffDef[] Buffs => enabled?.Value == true
            ? new[] { novaBuff, novaRegenBuff, overdriveBuff, overdriveAllyBuff }.Where(b => b).ToArray()
            : Array.Empty<RoR2.BuffDef>();

        /// <summary>
        /// Builds a non-stacking buff with a borrowed vanilla icon: Slow50 for debuffs, Warbanner
        /// otherwise. Register replaces the icon for the two nova buffs.
        /// </summary>
        private static RoR2.BuffDef CreateBuff(string name, Color colour, bool debuff)
        {
            var b = ScriptableObject.CreateInstance<RoR2.BuffDef>();
            b.name = "MELREVEXRemoteEmergency" + name;
            b.canStack = false;
            b.isDebuff = debuff;
            b.buffColor = colour;
            b.iconSprite = debuff ? RoR2.RoR2Content.Buffs.Slow50?.iconSprite : RoR2.RoR2Content.Buffs.Warbanner?.iconSprite;
            return b;
        }

        /// <summary>
        /// Draws a 48×48 icon of a ring with a plus inside, in the accent colour on a transparent
        /// background.
        /// </summary>
        private static Sprite MakeNovaStatusIcon(Color accent)
        {
            var texture = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            texture.name = "MELREVEX Emergency Nova Status Icon";
            texture.filterMode = FilterMode.Point;
            var pixels = new Color32[48 * 48];
            Color32 fill = accent;
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    // 23.5 is the midpoint between pixels 23 and 24 of the 0–47 range, so the
                    // shape is symmetric about the centre.
                    float dx = x - 23.5f, dy = y - 23.5f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Ring band between radii 16 and 20 px. A pixel at (43, 23.5) is 19.5 from the
                    // centre and is filled.
                    bool ring = distance >= 16f && distance <= 20f;
                    // Plus made of two bars 6.6 px thick and 24 px long, one vertical and one
                    // horizontal, crossing at the centre.
                    bool plus = (Mathf.Abs(dx) < 3.3f && Mathf.Abs(dy) < 12f) || (Mathf.Abs(dy) < 3.3f && Mathf.Abs(dx) < 12f);
                    pixels[y * 48 + x] = ring || plus ? fill : new Color32(0, 0, 0, 0);
                }
            }
            texture.SetPixels32(pixels);
            // Apply(false, true) uploads without mipmaps and marks the texture no longer readable,
            // dropping the CPU copy of the pixels.
            texture.Apply(false, true);
            // Full-texture rect with a centred pivot and 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Does nothing unless the master toggle is on. Base definitions must exist before
        /// EnhancedDefinition clones them, and Refresh runs last so cooldowns and text reflect the
        /// config.
        /// </summary>
        internal static void Register()
        {
            if (enabled?.Value != true)
                return;
            if (primaryEnabled.Value)
                primary = RemoteDroneSkills.MakeSkill("EmergencyBeams", "Healing Beams", "Connect healing beams to nearby allies. Requires a selected ally.", typeof(EmergencyHealBeams), PrimaryMachine, 0f, null, false, null, true);
            if (secondaryEnabled.Value)
            {
                secondary = RemoteDroneSkills.MakeSkill("EmergencyRestoration", "Siphoning Salvo", "<style=cIsUtility>Rapid.</style> Fire all available orbs. <style=cIsUtility>Slow</style> enemies and inflict <style=cIsDamage>Leech</style> on Slowed targets.", typeof(PiercingRestoration), RestorationMachine, ConfigManager.Get<float>(shotCooldown), null, false, null, true);
                // Native attack-speed restock is turned off because RapidSalvoRecharge supplies
                // the attack-speed scaling that the Rapid keyword describes.
                secondary.attackSpeedBuffsRestockSpeed = false;
                secondary.attackSpeedBuffsRestockSpeed_Multiplier = 1f;
                secondary.keywordTokens = new[] { "KEYWORD_RAPID" };
                // Lets a held button keep firing whenever stock and a target are available.
                secondary.mustKeyPress = false;
            }
            if (novaEnabled.Value)
                utility = RemoteDroneSkills.MakeSkill("EmergencyNova", "Healing Nova", "Charge a <style=cIsHealing>healing nova</style>. Full charge grants <style=cIsHealing>regeneration</style>; subsequent pulses refresh its bonuses.", typeof(HealingNova), NovaMachine, ConfigManager.Get<float>(novaCooldown), null, true, null, true);
            if (overdriveEnabled.Value)
                special = RemoteDroneSkills.MakeSkill("EmergencyOverdrive", "Overdrive", "<style=cIsUtility>Empower</style> Healing Beams, Siphoning Salvo and Healing Nova for <style=cIsUtility>15 seconds</style>.", typeof(Overdrive), OverdriveMachine, ConfigManager.Get<float>(overdriveCooldown), null, false, null, true);

            // Defines the Rapid keyword that both salvo definitions list in their keywordTokens.
            R2API.LanguageAPI.Add("KEYWORD_RAPID", "<style=cKeywordName>Rapid</style><style=cSub>Cooldown is reduced by attack speed.</style>");

            // The nova buffs get generated icons in two tints, replacing the borrowed Warbanner
            // icon that CreateBuff set.
            novaBuff = CreateBuff("Nova", new Color(0.25f, 0.85f, 1f), false);
            novaRegenBuff = CreateBuff("NovaRegen", new Color(0.4f, 1f, 0.6f), false);
            novaIcon = MakeNovaStatusIcon(new Color(0.2f, 0.9f, 1f));
            novaRegenIcon = MakeNovaStatusIcon(new Color(0.4f, 1f, 0.5f));
            novaBuff.iconSprite = novaIcon;
            novaRegenBuff.iconSprite = novaRegenIcon;
            overdriveBuff = CreateBuff("Overdrive", new Color(1f, 0.75f, 0.2f), false);
            overdriveAllyBuff = CreateBuff("OverdriveAlly", new Color(0.3f, 0.9f, 0.55f), false);
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_NOVA_BUFF_NAME", "Healing Nova");
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_NOVA_BUFF_DESCRIPTION", "Increased movement speed and armour. Strength scales with Healing Nova charge; further pulses refresh the duration.");
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_NOVA_REGEN_NAME", "Nova Regeneration");
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_NOVA_REGEN_DESCRIPTION", "Regenerates a percentage of maximum health each second after a fully charged Healing Nova.");
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_OVERDRIVE_BUFF_NAME", "Overdrive");
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_OVERDRIVE_BUFF_DESCRIPTION", "Empowers the Emergency Drone's Primary, Secondary and Utility skills for the remaining duration.");
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_OVERDRIVE_ALLY_NAME", "Overdrive Support");
            R2API.LanguageAPI.Add("MELREVEX_EMERGENCY_OVERDRIVE_ALLY_DESCRIPTION", "Increased attack speed and movement speed, and reduced incoming damage from Enhanced Siphoning Salvo.");

            // Cloned after the base skills so each copy inherits their stock, cooldown and flags.
            // A null base yields a null enhanced definition.
            enhancedPrimary = EnhancedDefinition(primary, "EmergencyBeamsOverdrive", typeof(EnhancedHealBeams), "Attach enhanced healing beams to allies. <style=cIsHealing>Overhealing grants barrier.</style>");
            enhancedSecondary = EnhancedDefinition(secondary, "EmergencySalvoOverdrive", typeof(EnhancedSalvo), "<style=cIsUtility>Rapid.</style> Fire bouncing orbs that <style=cIsUtility>Slow</style> enemies and inflict <style=cIsDamage>Leech</style> on Slowed targets.");
            enhancedUtility = EnhancedDefinition(utility, "EmergencyNovaOverdrive", typeof(EnhancedNova), "Charge a nova that <style=cIsHealing>heals allies</style> and <style=cIsDamage>damages enemies</style>, followed by additional pulses.");
            Refresh();
        }

        /// <summary>
        /// Returns null for a missing original. Otherwise clones it, gives the clone its own name,
        /// tokens and activation state, and adds it to RemoteDroneSkills.Definitions.
        /// </summary>
        private static RoR2.Skills.SkillDef EnhancedDefinition(RoR2.Skills.SkillDef original, string id, Type state, string description)
        {
            if (!original)
                return null;
            // Instantiate copies every serialized field, so stock and recharge settings carry over
            // unless changed below.
            var skill = UnityEngine.Object.Instantiate(original);
            skill.name = skill.skillName = "MELREVEXRemote" + id;
            skill.skillNameToken = "MELREVEX_REMOTE_" + id.ToUpperInvariant() + "_NAME";
            skill.skillDescriptionToken = "MELREVEX_REMOTE_" + id.ToUpperInvariant() + "_DESCRIPTION";
            skill.activationState = new EntityStates.SerializableEntityStateType(state);
            // Keeps the swap in OverdriveController from refilling stock when the override is
            // assigned; Swap also carries the stock count over by hand.
            skill.fullRestockOnAssign = false;
            if (id.Contains("Salvo"))
            {
                skill.attackSpeedBuffsRestockSpeed = false;
                skill.attackSpeedBuffsRestockSpeed_Multiplier = 1f;
                skill.keywordTokens = new[] { "KEYWORD_RAPID" };
            }
            skill.mustKeyPress = false;
            // Chooses the display name by substring of the id: "Beams", then "Salvo", otherwise
            // the nova name.
            R2API.LanguageAPI.Add(skill.skillNameToken, id.Contains("Beams") ? "Healing Beams+" : id.Contains("Salvo") ? "Siphoning Salvo+" : "Healing Nova+");
            R2API.LanguageAPI.Add(skill.skillDescriptionToken, description);
            RemoteDroneSkills.Definitions.Add(skill);
            return skill;
        }

        /// <summary>
        /// Reapplies recharge intervals, stock rules and skill text from the config to whichever
        /// definitions exist. Every block is skipped for a skill that Register left null.
        /// </summary>
        internal static void Refresh()
        {
            if (primary)
            {
                Tweaks.ModCompatibility.LookingGlassSkillStats.Register(primary, () => $"\nBeam Range: {ConfigManager.Get<float>(beamRange):0.##}m\nMaximum Beams: {ConfigManager.Get<int>(beamTargets)}", () => 0f);
                if (enhancedPrimary)
                    Tweaks.ModCompatibility.LookingGlassSkillStats.Register(enhancedPrimary, () => $"\nBeam Range: {ConfigManager.Get<float>(beamRange):0.##}m\nMaximum Beams: {ConfigManager.Get<int>(beamTargets)}\nHealing Multiplier: x{ConfigManager.Get<float>(overdriveBeamMultiplier):0.##}", () => 0f);
                // Only a positive beam cooldown overrides here. Otherwise Install copies the
                // original primary's interval, and the enhanced copy mirrors whichever applies.
                if (ConfigManager.Get<float>(beamCooldown) > 0f) primary.baseRechargeInterval = ConfigManager.Get<float>(beamCooldown);
                if (enhancedPrimary) enhancedPrimary.baseRechargeInterval = primary.baseRechargeInterval;
                // The displayed rate is 50% of damage per second times the multiplier; during
                // Overdrive the default 1.5 gives 75%.
                Tweaks.Survivors.SurvivorSettings.SetSkillText(primary, () => $"Attach up to <style=cIsHealing>{ConfigManager.Get<int>(beamTargets)} healing beams</style> to allies, each restoring <style=cIsHealing>{50f * ConfigManager.Get<float>(beamRateMultiplier):0.##}% damage per second</style>. Beams remain attached until detached.");
                if (enhancedPrimary)
                    Tweaks.Survivors.SurvivorSettings.SetSkillText(enhancedPrimary, () => $"Attach up to <style=cIsHealing>{ConfigManager.Get<int>(beamTargets)} enhanced healing beams</style> to allies, each restoring <style=cIsHealing>{50f * ConfigManager.Get<float>(beamRateMultiplier) * ConfigManager.Get<float>(overdriveBeamMultiplier):0.##}% damage per second</style>. <style=cIsHealing>Overhealing grants barrier.</style> Beams remain attached until detached.");
            }
            if (secondary)
            {
                // Floored at 0.05 s so a zero or negative setting cannot leave the salvo without a
                // recharge interval.
                secondary.baseRechargeInterval = Mathf.Max(0.05f, ConfigManager.Get<float>(shotCooldown));
                // Baseline of one stock per cast. BeforeVolleyPayment raises stockToConsume for a
                // single execution so the whole stock is spent.
                secondary.stockToConsume = secondary.requiredStock = 1;
                secondary.attackSpeedBuffsRestockSpeed = false;
                secondary.attackSpeedBuffsRestockSpeed_Multiplier = 1f;
                secondary.keywordTokens = new[] { "KEYWORD_RAPID" };
                if (enhancedSecondary)
                {
                    // Mirrors the base maximum and restock amount so swapping in the enhanced
                    // salvo keeps the same capacity; only the recharge interval differs.
                    enhancedSecondary.baseMaxStock = secondary.baseMaxStock;
                    enhancedSecondary.baseRechargeInterval = Mathf.Max(0.05f, ConfigManager.Get<float>(overdriveSalvoRecharge));
                    enhancedSecondary.rechargeStock = secondary.rechargeStock;
                    enhancedSecondary.stockToConsume = enhancedSecondary.requiredStock = 1;
                    enhancedSecondary.attackSpeedBuffsRestockSpeed = false;
                    enhancedSecondary.attackSpeedBuffsRestockSpeed_Multiplier = 1f;
                    enhancedSecondary.keywordTokens = new[] { "KEYWORD_RAPID" };
                }
                Tweaks.Survivors.SurvivorSettings.SetSkillText(secondary, () => $"<style=cIsUtility>Rapid.</style> Fire all available orbs, dealing <style=cIsDamage>{ConfigManager.Get<float>(shotDamage):0.##}% damage</style> to enemies or <style=cIsHealing>healing allies for {ConfigManager.Get<float>(shotHeal):0.##}% damage</style>. <style=cIsHealing>Overhealing grants barrier.</style> <style=cIsUtility>Slow</style> enemies for <style=cIsUtility>{ConfigManager.Get<float>(shotSlow):0.##} seconds</style>; hits against Slowed enemies inflict <style=cIsDamage>Leech</style>.");
                // The shown bounce count adds both settings after clamping each at zero: 0 + 2
                // shows "up to 2 additional times".
                if (enhancedSecondary)
                    Tweaks.Survivors.SurvivorSettings.SetSkillText(enhancedSecondary, () => $"<style=cIsUtility>Rapid.</style> Fire all available orbs for <style=cIsDamage>{ConfigManager.Get<float>(shotDamage):0.##}% damage</style> to enemies or <style=cIsHealing>{ConfigManager.Get<float>(shotHeal):0.##}% healing</style> to allies, bouncing up to <style=cIsUtility>{Mathf.Max(0, ConfigManager.Get<int>(shotBounces)) + Mathf.Max(0, ConfigManager.Get<int>(overdriveBounces))} additional times</style>. <style=cIsHealing>Overhealing grants barrier.</style> <style=cIsUtility>Slow</style> enemies for <style=cIsUtility>{ConfigManager.Get<float>(shotSlow):0.##} seconds</style> and inflict <style=cIsDamage>Leech</style> on Slowed targets. Allies gain <style=cIsUtility>{ConfigManager.Get<float>(overdriveAttackBuff):0.##}% attack speed</style>, <style=cIsUtility>{ConfigManager.Get<float>(overdriveSpeedBuff):0.##}% movement speed</style>, and <style=cIsHealing>{ConfigManager.Get<float>(overdriveDamageReduction):0.##}% damage reduction</style> for <style=cIsUtility>{ConfigManager.Get<float>(overdriveDotDuration):0.##} seconds</style>.");
                Tweaks.ModCompatibility.LookingGlassSkillStats.Register(secondary, () => $"\nTarget Range: {ConfigManager.Get<float>(shotRange):0.#}m\nOverdrive Bounces: +{ConfigManager.Get<int>(overdriveBounces)}", () => ConfigManager.Get<float>(shotProc));
                if (enhancedSecondary)
                    Tweaks.ModCompatibility.LookingGlassSkillStats.Register(enhancedSecondary, () => $"\nTarget Range: {ConfigManager.Get<float>(shotRange):0.##}m\nBounce Range: {ConfigManager.Get<float>(shotBounceRange):0.##}m\nMaximum Extra Bounces: {ConfigManager.Get<int>(shotBounces) + ConfigManager.Get<int>(overdriveBounces)}", () => ConfigManager.Get<float>(shotProc));
            }
            if (utility)
            {
                // Both nova definitions share this cooldown, floored at 0.05 s.
                utility.baseRechargeInterval = Mathf.Max(0.05f, ConfigManager.Get<float>(novaCooldown));
                if (enhancedUtility) enhancedUtility.baseRechargeInterval = utility.baseRechargeInterval;
                Tweaks.Survivors.SurvivorSettings.SetSkillText(utility, () => $"Charge a nova, <style=cIsHealing>healing allies for {ConfigManager.Get<float>(novaMin):0.##}–{ConfigManager.Get<float>(novaMax):0.##}% damage</style>, followed by <style=cIsHealing>2 additional pulses</style> at <style=cIsHealing>{ConfigManager.Get<float>(novaFollowup):0.##}% strength</style>. Push enemies away and grant allies <style=cIsUtility>{ConfigManager.Get<float>(novaMoveMin):0.##}–{ConfigManager.Get<float>(novaMoveMax):0.##}% movement speed</style> and <style=cIsHealing>{ConfigManager.Get<float>(novaArmourMin):0.##}–{ConfigManager.Get<float>(novaArmourMax):0.##} armour</style> for <style=cIsUtility>{ConfigManager.Get<float>(novaBuffDuration):0.##} seconds</style>. Subsequent pulses refresh the bonuses. At full charge, also grant <style=cIsHealing>{ConfigManager.Get<float>(novaRegeneration):0.##}% maximum health regeneration per second</style> for <style=cIsUtility>{ConfigManager.Get<float>(novaRegenerationDuration):0.##} seconds</style>.");
                if (enhancedUtility)
                    Tweaks.Survivors.SurvivorSettings.SetSkillText(enhancedUtility, () => $"Charge an empowered nova, <style=cIsHealing>healing allies</style> and <style=cIsDamage>damaging enemies</style> for <style=cIsDamage>{ConfigManager.Get<float>(novaMin):0.##}–{ConfigManager.Get<float>(novaMax):0.##}% damage</style>, followed by <style=cIsHealing>4 additional pulses</style> at <style=cIsHealing>{ConfigManager.Get<float>(novaFollowup):0.##}% strength</style>. Push enemies away and grant allies <style=cIsUtility>{ConfigManager.Get<float>(novaMoveMin):0.##}–{ConfigManager.Get<float>(novaMoveMax):0.##}% movement speed</style> and <style=cIsHealing>{ConfigManager.Get<float>(novaArmourMin):0.##}–{ConfigManager.Get<float>(novaArmourMax):0.##} armour</style> for <style=cIsUtility>{ConfigManager.Get<float>(novaBuffDuration):0.##} seconds</style>. Subsequent pulses refresh the bonuses. At full charge, also grant <style=cIsHealing>{ConfigManager.Get<float>(novaRegeneration):0.##}% maximum health regeneration per second</style> for <style=cIsUtility>{ConfigManager.Get<float>(novaRegenerationDuration):0.##} seconds</style>.");
                Tweaks.ModCompatibility.LookingGlassSkillStats.Register(utility, () => $"\nRadius: {ConfigManager.Get<float>(novaRadius):0.#}m\nCharge: {ConfigManager.Get<float>(novaCharge):0.#}s\nFull Charge Hold: {ConfigManager.Get<float>(novaHold):0.#}s", () => 0f);
                if (enhancedUtility)
                    Tweaks.ModCompatibility.LookingGlassSkillStats.Register(enhancedUtility, () => $"\nRadius: {ConfigManager.Get<float>(novaRadius):0.##}m\nCharge Time: {ConfigManager.Get<float>(novaCharge):0.##}s\nFull Charge Hold: {ConfigManager.Get<float>(novaHold):0.##}s", () => 0f);
            }
            if (special)
            {
                Tweaks.ModCompatibility.LookingGlassSkillStats.Register(special, () => $"\nDuration: {ConfigManager.Get<float>(overdriveDuration):0.##}s\nEnhanced Beam Multiplier: x{ConfigManager.Get<float>(overdriveBeamMultiplier):0.##}", () => 0f);
                // The Special's interval counts from Overdrive's end, because OverdriveController
                // holds its stock at zero and resets the stopwatch while the buff lasts.
                special.baseRechargeInterval = Mathf.Max(0.05f, ConfigManager.Get<float>(overdriveCooldown));
                special.stockToConsume = special.requiredStock = 1;
                Tweaks.Survivors.SurvivorSettings.SetSkillText(special, () => $"Enter <style=cIsUtility>Overdrive</style> for <style=cIsUtility>{ConfigManager.Get<float>(overdriveDuration):0.#} seconds</style>, empowering Healing Beams, Siphoning Salvo and Healing Nova.");
            }
        }
        #endregion

        #region Body
        /// <summary>
        /// Skips a missing prefab or a disabled master toggle. Assigns icons and skills to each
        /// enabled slot, adds one of each helper component, patches once, and loads the orb effect.
        /// </summary>
        internal static void Install(GameObject prefab)
        {
            if (!prefab || enabled?.Value != true)
                return;
            var locator = prefab.GetComponent<RoR2.SkillLocator>();
            // The primary icon falls back from the prefab's own primary to the vanilla
            // EmergencyDroneBody's primary, then to a vanilla icon looked up by body and slot.
            var originalPrimary = FirstVariant(locator ? locator.primary : null);
            Sprite defaultIcon = originalPrimary ? originalPrimary.icon : null;
            if (!defaultIcon)
            {
                var droneBody = RoR2.BodyCatalog.FindBodyPrefab("EmergencyDroneBody");
                defaultIcon = FirstVariant(droneBody ? droneBody.GetComponent<RoR2.SkillLocator>()?.primary : null)?.icon;
            }
            if (!defaultIcon) defaultIcon = RemoteDroneSkills.VanillaIcon("Drone2Body", "Primary");
            if (primary)
            {
                primary.icon = defaultIcon;
                // With no positive configured cooldown, the beams keep the drone's original
                // primary recharge interval.
                if (originalPrimary && ConfigManager.Get<float>(beamCooldown) <= 0f) primary.baseRechargeInterval = originalPrimary.baseRechargeInterval;
                if (enhancedPrimary) enhancedPrimary.baseRechargeInterval = primary.baseRechargeInterval;
                RemoteDroneSkills.AddMachine(prefab, PrimaryMachine);
                RemoteDroneSkills.SetSkill(prefab, "Primary", primary);
            }
            if (secondary)
            {
                // Uses an item's pickup icon when that item exists, otherwise the vanilla
                // secondary icon of another body, and finally the default primary icon.
                secondary.icon = RoR2.RoR2Content.Items.Seed ? RoR2.PickupCatalog.GetPickupDef(RoR2.PickupCatalog.FindPickupIndex(RoR2.RoR2Content.Items.Seed.itemIndex))?.iconSprite : null;
                if (!secondary.icon) secondary.icon = RemoteDroneSkills.VanillaIcon("TreebotBody", "Secondary", defaultIcon);
                RemoteDroneSkills.AddMachine(prefab, RestorationMachine);
                RemoteDroneSkills.SetSkill(prefab, "Secondary", secondary);
            }
            // The target indicator serves both beams and salvo, so it is added when either is
            // enabled.
            if ((primary || secondary) && !prefab.GetComponent<EmergencyTargetIndicator>())
                prefab.AddComponent<EmergencyTargetIndicator>();
            if (utility)
            {
                utility.icon = RoR2.RoR2Content.Items.NovaOnHeal ? RoR2.PickupCatalog.GetPickupDef(RoR2.PickupCatalog.FindPickupIndex(RoR2.RoR2Content.Items.NovaOnHeal.itemIndex))?.iconSprite : null;
                if (!utility.icon) utility.icon = RemoteDroneSkills.VanillaIcon("SeekerBody", "Special", defaultIcon);
                RemoteDroneSkills.AddMachine(prefab, NovaMachine);
                RemoteDroneSkills.SetSkill(prefab, "Utility", utility);
            }
            if (special)
            {
                special.icon = RoR2.RoR2Content.Equipment.DroneBackup ? RoR2.PickupCatalog.GetPickupDef(RoR2.PickupCatalog.FindPickupIndex(RoR2.RoR2Content.Equipment.DroneBackup.equipmentIndex))?.iconSprite : null;
                if (!special.icon) special.icon = RemoteDroneSkills.VanillaIcon("CaptainBody", "Special", defaultIcon);
                RemoteDroneSkills.AddMachine(prefab, OverdriveMachine);
                RemoteDroneSkills.SetSkill(prefab, "Special", special);
            }
            // Enhanced variants should be distinguishable in the skill UI.
            if (enhancedPrimary) enhancedPrimary.icon = TintedIcon(primary.icon, new Color(0.15f, 0.95f, 1f));
            // Tinting reads the base icons assigned above, so these lines must follow them. A
            // failed tint falls back to the untinted sprite.
            if (enhancedSecondary) enhancedSecondary.icon = TintedIcon(secondary.icon, new Color(0.88f, 0.28f, 1f));
            if (enhancedUtility) enhancedUtility.icon = TintedIcon(utility.icon, new Color(1f, 0.38f, 0.12f));
            // Each helper is added only if absent, so repeated Install calls on one prefab do not
            // stack components.
            if (!prefab.GetComponent<EmergencyStatus>()) prefab.AddComponent<EmergencyStatus>();
            if (!prefab.GetComponent<OverdriveController>()) prefab.AddComponent<OverdriveController>();
            if (!prefab.GetComponent<OverdriveAura>()) prefab.AddComponent<OverdriveAura>();
            if (!prefab.GetComponent<RapidSalvoRecharge>()) prefab.AddComponent<RapidSalvoRecharge>();
            // Patches are global, not per-prefab; the flag is set before patching so later Install
            // calls skip this block.
            if (!harmonyInstalled)
            {
                harmonyInstalled = true;
                // Postfix on RecalculateStats that adds the Overdrive support and nova bonuses
                // after the native stats are computed.
                new HarmonyLib.Harmony("quameTia.sybeVia.EmergencyDrone")
                    .Patch(HarmonyLib.AccessTools.Method(typeof(RoR2.CharacterBody), nameof(RoR2.CharacterBody.RecalculateStats)),
                        postfix: new HarmonyLib.HarmonyMethod(typeof(RemoteEmergencyDrone), nameof(AfterStats)));
                // The same target check postfixes both CanExecute and IsReady, so beams and salvo
                // neither fire nor show as ready without a valid target.
                new HarmonyLib.Harmony("quameTia.sybeVia.EmergencyDrone.Target")
                    .Patch(HarmonyLib.AccessTools.Method(typeof(RoR2.GenericSkill), nameof(RoR2.GenericSkill.CanExecute)),
                        postfix: new HarmonyLib.HarmonyMethod(typeof(RemoteEmergencyDrone), nameof(RequirePrimaryTarget)));
                new HarmonyLib.Harmony("quameTia.sybeVia.EmergencyDrone.TargetReady")
                    .Patch(HarmonyLib.AccessTools.Method(typeof(RoR2.GenericSkill), nameof(RoR2.GenericSkill.IsReady)),
                        postfix: new HarmonyLib.HarmonyMethod(typeof(RemoteEmergencyDrone), nameof(RequirePrimaryTarget)));

                // Salvo fires every token present rather than spending one stock at a time.
                new HarmonyLib.Harmony("quameTia.sybeVia.EmergencyDrone.StockPayment")
                    .Patch(HarmonyLib.AccessTools.Method(typeof(RoR2.Skills.SkillDef), nameof(RoR2.Skills.SkillDef.OnExecute)),
                        prefix: new HarmonyLib.HarmonyMethod(typeof(RemoteEmergencyDrone), nameof(BeforeVolleyPayment)),
                        finalizer: new HarmonyLib.HarmonyMethod(typeof(RemoteEmergencyDrone), nameof(AfterVolleyPayment)));

                // Reduce incoming damage for allies carrying the Overdrive support buff.
                new HarmonyLib.Harmony("quameTia.sybeVia.EmergencyDrone.Defence")
                    .Patch(HarmonyLib.AccessTools.Method(typeof(RoR2.HealthComponent), nameof(RoR2.HealthComponent.TakeDamage)),
                        prefix: new HarmonyLib.HarmonyMethod(typeof(RemoteEmergencyDrone), nameof(BeforeDamage)));
                // Runs every frame to register the nova message handler on a pure client.
                RoR2.RoR2Application.onUpdate += RegisterClient;
            }
            // Runs on every Install but returns at once once the effect is loaded.
            LoadEffects();
        }

        /// <summary>
        /// Returns the slot's assigned definition, else the first family variant that has an icon,
        /// else null.
        /// </summary>
        private static RoR2.Skills.SkillDef FirstVariant(RoR2.GenericSkill slot)
        {
            if (!slot) return null;
            if (slot.skillDef) return slot.skillDef;
            var family = slot.skillFamily;
            if (family && family.variants != null)
                foreach (var v in family.variants)
                    if (v.skillDef && v.skillDef.icon) return v.skillDef;
            return null;
        }

        /// <summary>
        /// Returns a recoloured copy of the sprite's region, or the original sprite when it has no
        /// texture or the copy fails.
        /// </summary>
        private static Sprite TintedIcon(Sprite sprite, Color accent)
        {
            if (!sprite || !sprite.texture)
                return sprite;
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = null;
            try
            {
                // Sizes are rounded and kept at least 1 px, so a degenerate rect still yields a
                // valid texture.
                var rect = sprite.textureRect;
                int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                // Sprite atlases are compressed. Blit them to ARGB32 before ReadPixels.
                temporary = RenderTexture.GetTemporary(sprite.texture.width, sprite.texture.height, 0, RenderTextureFormat.ARGB32);
                // The whole atlas texture is blitted into the temporary render texture, then only
                // the sprite's region is read back.
                Graphics.Blit(sprite.texture, temporary);
                RenderTexture.active = temporary;
                Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, which is why the temporary was
                // made active just above.
                copy.ReadPixels(new Rect(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), width, height), 0, 0);
                copy.Apply();

                var pixels = copy.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color p = pixels[i];
                    // Each pixel moves 60% toward the accent scaled by its brightest channel. A
                    // grey pixel (0.5, 0.5, 0.5) with accent (0.15, 0.95, 1) becomes about (0.245,
                    // 0.485, 0.5).
                    float brightness = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                    Color tinted = Color.Lerp(p, accent * brightness, 0.6f);
                    // Colour times float also scales alpha, so the original alpha is restored to
                    // keep transparent edges.
                    tinted.a = p.a;
                    pixels[i] = tinted;
                }
                copy.SetPixels(pixels);
                copy.Apply();

                // Converts the pixel pivot into the 0–1 fraction that Sprite.Create expects, so
                // the tinted sprite keeps the original's alignment.
                Vector2 pivot = new Vector2(sprite.pivot.x / Mathf.Max(1, sprite.rect.width), sprite.pivot.y / Mathf.Max(1, sprite.rect.height));
                return Sprite.Create(copy, new Rect(0, 0, width, height), pivot, sprite.pixelsPerUnit);
            }
            catch (Exception e)
            {
                RaldaLio.Log.Warning("Emergency Drone: unable to tint enhanced icon: " + e.Message);
                return sprite;
            }
            finally
            {
                // Runs on success and failure alike, restoring the previous active render texture
                // and releasing the temporary.
                RenderTexture.active = previous;
                if (temporary) RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Harmony prefix on SkillDef.OnExecute. For either salvo it records the available stock on
        /// a VolleyPayment component and raises stockToConsume for this one call.
        /// </summary>
        private static void BeforeVolleyPayment(RoR2.Skills.SkillDef __instance, RoR2.GenericSkill skillSlot, out int? __state)
        {
            __state = null;
            if (__instance != secondary && __instance != enhancedSecondary || !skillSlot)
                return;
            // At least one is recorded: stock 3 gives Count 3 and deducts 3, while stock 0 still
            // records 1.
            int available = Mathf.Max(1, skillSlot.stock);
            var payment = skillSlot.GetComponent<VolleyPayment>() ?? skillSlot.gameObject.AddComponent<VolleyPayment>();
            payment.Count = available;
            // OnExecute deducts stockToConsume; temporarily raise it to the whole available stock.
            __state = __instance.stockToConsume;
            __instance.stockToConsume = available;
        }

        /// <summary>
        /// Harmony finalizer. It runs even if OnExecute throws, restoring stockToConsume; returning
        /// the exception keeps it thrown.
        /// </summary>
        private static Exception AfterVolleyPayment(RoR2.Skills.SkillDef __instance, int? __state, Exception __exception)
        {
            if (__state.HasValue) __instance.stockToConsume = __state.Value;
            return __exception;
        }

        /// <summary>
        /// Prefers the orb effect prefab set on the native CommandHealShot state and falls back to
        /// a legacy health orb effect. RestorationOrb.Begin spawns no visual while it is null.
        /// </summary>
        private static void LoadEffects()
        {
            if (orbEffect)
                return;
            var state = RoR2.EntityStateCatalog.InstantiateState(typeof(EntityStates.Drone.Command.CommandHealShot));
            orbEffect = RemoteDroneSkills.NativeGameObject(state, "orbEffectPrefab") ?? RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OrbEffects/HealthOrbEffect");
        }

        /// <summary>
        /// Postfix on RecalculateStats. The support buff multiplies attack and move speed, so 30%
        /// gives ×1.3. A body with an active EmergencyStatus nova bonus gains move speed by percent
        /// and flat armour.
        /// </summary>
        private static void AfterStats(RoR2.CharacterBody __instance)
        {
            if (!__instance)
                return;
            if (overdriveAllyBuff && __instance.HasBuff(overdriveAllyBuff))
            {
                __instance.attackSpeed *= 1f + Mathf.Max(0f, ConfigManager.Get<float>(overdriveAttackBuff)) / 100f;
                __instance.moveSpeed *= 1f + Mathf.Max(0f, ConfigManager.Get<float>(overdriveSpeedBuff)) / 100f;
            }
            var status = __instance.GetComponent<EmergencyStatus>();
            if (status && status.HasNovaBuff)
            {
                __instance.moveSpeed *= 1f + status.MoveBonus / 100f;
                __instance.armor += status.ArmourBonus;
            }
        }

        /// <summary>
        /// Prefix on TakeDamage that scales damage before it is applied; 30% gives ×0.7 and
        /// anything from 100% up reduces it to 0.
        /// </summary>
        private static void BeforeDamage(RoR2.HealthComponent __instance, RoR2.DamageInfo damageInfo)
        {
            if (damageInfo != null && overdriveAllyBuff && __instance && __instance.body && __instance.body.HasBuff(overdriveAllyBuff))
                damageInfo.damage *= 1f - Mathf.Clamp01(ConfigManager.Get<float>(overdriveDamageReduction) / 100f);
        }

        /// <summary>
        /// Returns the first alive hurtbox of any non-neutral team, allies and enemies alike,
        /// excluding the owner. Without an exclude set it needs line of sight and sorts by angle,
        /// for aiming. With one it ignores line of sight, sorts by distance and skips listed
        /// targets, for bounces.
        /// </summary>
        private static RoR2.HurtBox Target(Vector3 origin, Vector3 direction, float radius, float cone, GameObject owner, HashSet<RoR2.HealthComponent> exclude = null)
        {
            var search = new RoR2.BullseyeSearch
            {
                searchOrigin = origin,
                searchDirection = direction,
                maxDistanceFilter = Mathf.Max(0f, radius),
                maxAngleFilter = cone,
                teamMaskFilter = RoR2.TeamMask.allButNeutral,
                filterByLoS = exclude == null,
                filterByDistinctEntity = true,
                sortMode = exclude == null ? RoR2.BullseyeSearch.SortMode.Angle : RoR2.BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(owner);
            return search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive && (exclude == null || !exclude.Contains(h.healthComponent)));
        }

        /// <summary>
        /// Finds the aimed ally for the beams: same team as the owner, within beam range, with the
        /// angle clamped to 0–180, closest to the aim direction, ignoring line of sight.
        /// </summary>
        private static RoR2.HurtBox FindAllyTarget(Ray aim, RoR2.CharacterBody owner, float angle)
        {
            if (!owner || !owner.teamComponent)
                return null;
            var mask = RoR2.TeamMask.none;
            mask.AddTeam(owner.teamComponent.teamIndex);
            var search = new RoR2.BullseyeSearch
            {
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = Mathf.Max(0f, ConfigManager.Get<float>(beamRange)),
                maxAngleFilter = Mathf.Clamp(angle, 0f, 180f),
                teamMaskFilter = mask,
                sortMode = RoR2.BullseyeSearch.SortMode.Angle,
                filterByLoS = false,
                filterByDistinctEntity = true
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(owner.gameObject);
            return search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive);
        }

        /// <summary>
        /// Postfix on CanExecute and IsReady. It only ever turns true into false, and only for the
        /// four beam and salvo definitions. It fails when the body or input bank is missing, or
        /// when no ally (beams) or target (salvo) is in the aim cone.
        /// </summary>
        private static void RequirePrimaryTarget(RoR2.GenericSkill __instance, ref bool __result)
        {
            if (!__result || !__instance)
                return;
            var def = __instance.skillDef;
            bool beams = def == primary || def == enhancedPrimary;
            if (!beams && def != secondary && def != enhancedSecondary)
                return;
            var body = __instance.GetComponent<RoR2.CharacterBody>();
            var input = __instance.GetComponent<RoR2.InputBankTest>();
            if (!body || !input)
            {
                __result = false;
                return;
            }
            var aim = input.GetAimRay();
            __result = beams
                ? FindAllyTarget(aim, body, ConfigManager.Get<float>(beamAngle)) != null
                : Target(aim.origin, aim.direction, ConfigManager.Get<float>(shotRange), Mathf.Clamp(ConfigManager.Get<float>(shotAngle), 0f, 180f), body.gameObject) != null;
        }

        /// <summary>
        /// Resolves one orb hit. Same-team targets are healed, with overflow turned into barrier,
        /// and gain the support buff if enhanced. Others take damage, fire on-hit effects, get
        /// Leech if already slowed, and are then slowed.
        /// </summary>
        private static void RestoreOrDamage(RoR2.CharacterBody source, RoR2.HurtBox hit, float damage, bool crit, bool enhanced)
        {
            if (!source || !hit || !hit.healthComponent)
                return;
            var health = hit.healthComponent;
            var body = health.body;
            if (!body || !body.teamComponent || !source.teamComponent)
                return;
            if (body.teamComponent.teamIndex == source.teamComponent.teamIndex)
            {
                float healing = source.damage * Mathf.Max(0f, ConfigManager.Get<float>(shotHeal)) / 100f;
                // Missing health is read before healing. With 30 healing and 10 missing, 20
                // becomes barrier.
                float missing = Mathf.Max(0f, health.fullHealth - health.health);
                health.Heal(healing, default(RoR2.ProcChainMask), true);
                if (healing > missing) health.AddBarrier(healing - missing);
                RoR2.Util.PlaySound(SalvoAllyImpactSound, body.gameObject);
                if (enhanced) body.AddTimedBuff(overdriveAllyBuff, Mathf.Max(0f, ConfigManager.Get<float>(overdriveDotDuration)));
            }
            else
            {
                var info = new RoR2.DamageInfo
                {
                    attacker = source.gameObject,
                    inflictor = source.gameObject,
                    damage = damage,
                    crit = crit,
                    procCoefficient = Mathf.Max(0f, ConfigManager.Get<float>(shotProc)),
                    position = hit.transform.position
                };
                health.TakeDamage(info);
                // Damage built by hand skips the native on-hit pass, so OnHitEnemy is called to
                // let items proc with the configured coefficient.
                RoR2.GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                RoR2.Util.PlaySound(SalvoEnemyImpactSound, body.gameObject);
                // Leech is checked before the slow is applied, so the first hit on a fresh enemy
                // only slows it and later hits while it is slowed inflict Leech.
                if (body.HasBuff(RoR2.RoR2Content.Buffs.Slow50))
                    RemoteLeech.Apply(body, source, ConfigManager.Get<float>(shotDotDuration), ConfigManager.Get<float>(shotDotInterval), ConfigManager.Get<float>(shotDotDamage), ConfigManager.Get<float>(shotLeech));
                if (ConfigManager.Get<float>(shotSlow) > 0f) body.AddTimedBuff(RoR2.RoR2Content.Buffs.Slow50, ConfigManager.Get<float>(shotSlow));
            }
        }
        #endregion

        #region Runtime
        /// <summary>
        /// Adds attack-speed scaling to salvo recharge by advancing the secondary's stopwatch while
        /// stock is below maximum and either salvo is equipped.
        /// </summary>
        private sealed class RapidSalvoRecharge : MonoBehaviour
        {
            private RoR2.CharacterBody body;
            private RoR2.SkillLocator locator;
            private void Awake() { body = GetComponent<RoR2.CharacterBody>(); locator = GetComponent<RoR2.SkillLocator>(); }
            private void FixedUpdate()
            {
                if (body && locator && locator.secondary)
                {
                    var slot = locator.secondary;
                    var skill = slot.skillDef;
                    if (skill != secondary && skill != enhancedSecondary) return;
                    if (slot.stock >= slot.maxStock) return;
                    float attackSpeed = Mathf.Max(0.01f, body.attackSpeed);
                    // Adds (attack speed − 1) × 0.5 seconds per second. Attack speed 3 adds one
                    // extra second each second; below 1 the term is negative and recharge slows.
                    slot.rechargeStopwatch += Time.fixedDeltaTime * (attackSpeed - 1f) * 0.5f;
                }
            }
        }

        /// <summary>
        /// Per-body handoff from BeforeVolleyPayment to PiercingRestoration. It holds how many orbs
        /// the cast paid for.
        /// </summary>
        private sealed class VolleyPayment : MonoBehaviour
        {
            internal int Count;
            /// <summary>
            /// Reading clears the count, so each payment feeds exactly one volley.
            /// </summary>
            internal int TakeCount()
            {
                int count = Count;
                Count = 0;
                return count;
            }
        }

        /// <summary>
        /// Shows tracking indicators on the local player's view only: one on the ally the beams
        /// would take, or one on the salvo's target.
        /// </summary>
        private sealed class EmergencyTargetIndicator : MonoBehaviour
        {
            private RoR2.Indicator primaryIndicator, secondaryIndicator;
            private RoR2.CharacterBody owner;
            private RoR2.InputBankTest input;

            private void Awake()
            {
                owner = GetComponent<RoR2.CharacterBody>();
                input = GetComponent<RoR2.InputBankTest>();
                var prefab = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
                primaryIndicator = new RoR2.Indicator(gameObject, prefab);
                secondaryIndicator = new RoR2.Indicator(gameObject, prefab);
            }

            private void FixedUpdate()
            {
                bool local = owner && owner.hasEffectiveAuthority && input;
                var aim = local ? input.GetAimRay() : default;
                var ally = local ? FindAllyTarget(aim, owner, ConfigManager.Get<float>(beamAngle)) : null;
                var enemy = local ? Target(aim.origin, aim.direction, ConfigManager.Get<float>(shotRange), Mathf.Clamp(ConfigManager.Get<float>(shotAngle), 0f, 180f), gameObject) : null;
                // The salvo indicator takes over while the secondary is held, or when no ally is
                // aimed at but a target is; the two indicators never show together.
                bool usingSecondary = local && (input.skill2.down || (!ally && enemy));

                if (primaryIndicator != null)
                {
                    primaryIndicator.active = local && !usingSecondary && ally;
                    primaryIndicator.targetTransform = ally ? ally.transform : null;
                }
                if (secondaryIndicator != null)
                {
                    secondaryIndicator.active = local && usingSecondary && enemy;
                    secondaryIndicator.targetTransform = enemy ? enemy.transform : null;
                }
            }

            /// <summary>
            /// Hides both indicators so none stay on screen while the component is disabled.
            /// </summary>
            private void OnDisable()
            {
                if (primaryIndicator != null) primaryIndicator.active = false;
                if (secondaryIndicator != null) secondaryIndicator.active = false;
            }
        }

        /// <summary>
        /// On the server, attaches a native heal beam to the aimed ally and to the nearest further
        /// allies. The state ends on its first tick, and the beams persist until
        /// EmergencyBeamMonitor breaks them or the next cast replaces them.
        /// </summary>
        public class EmergencyHealBeams : EntityStates.BaseState
        {
            protected virtual bool Enhanced { get { return false; } }

            public override void OnEnter()
            {
                base.OnEnter();
                if (!NetworkServer.active || !characterBody) return;
                // The aimed ally is required and becomes the first beam target; without one the
                // cast does nothing.
                var first = FindAllyTarget(GetAimRay(), characterBody, ConfigManager.Get<float>(beamAngle));
                if (!first) return;

                GameObject prefab = EntityStates.Drone.DroneWeapon.HealBeam.healBeamPrefab;
                // Uses the static beam prefab if set, otherwise the prefab field of a freshly made
                // StartHealBeam state; no beams are made if neither exists.
                if (!prefab) prefab = (RoR2.EntityStateCatalog.InstantiateState(typeof(EntityStates.Drone.DroneWeapon.StartHealBeam)) as EntityStates.Drone.DroneWeapon.StartHealBeam)?.healBeamPrefab;
                if (!prefab) return;

            // Targets are deduplicated by health component, so a body with several hurtboxes, or
            // the first target found again, gets one beam.
            var targets = new List<RoR2.HurtBox> { first };
            var targetHealthComponents = new HashSet<RoR2.HealthComponent> { first.healthComponent };
            var mask = RoR2.TeamMask.none;
                mask.AddTeam(characterBody.teamComponent.teamIndex);
                // Further targets are allies within beam range in every direction from the body,
                // nearest first.
                var search = new RoR2.BullseyeSearch
                {
                    searchOrigin = characterBody.corePosition,
                    searchDirection = Vector3.forward,
                    maxDistanceFilter = Mathf.Max(0f, ConfigManager.Get<float>(beamRange)),
                    maxAngleFilter = 180f,
                    teamMaskFilter = mask,
                    sortMode = RoR2.BullseyeSearch.SortMode.Distance,
                    filterByLoS = false,
                    filterByDistinctEntity = true
                };
                search.RefreshCandidates();
                search.FilterOutGameObject(gameObject);
                foreach (var candidate in search.GetResults())
                {
                    // Caps at max(1, setting) including the first target: with 8, the aimed ally
                    // plus up to 7 nearest allies.
                    if (targets.Count >= Mathf.Max(1, ConfigManager.Get<int>(beamTargets))) break;
                if (candidate && candidate.healthComponent && candidate.healthComponent.alive && targetHealthComponents.Add(candidate.healthComponent)) targets.Add(candidate);
                }

                // Beams from an earlier cast are broken first, so the new set never exceeds the
                // configured maximum.
                foreach (var existing in UnityEngine.Object.FindObjectsOfType<EmergencyBeamMonitor>())
                {
                    // Only beams whose monitor names this drone as owner are broken, so other
                    // drones' beams are untouched.
                    if (existing.Owner != transform) continue;
                    var existingController = existing.GetComponent<RoR2.HealBeamController>();
                    if (existingController) existingController.BreakServer(); else UnityEngine.Object.Destroy(existing.gameObject);
                }

                foreach (var target in targets)
                {
                    var origin = FindModelChild("Muzzle") ?? transform;
                    var beam = UnityEngine.Object.Instantiate(prefab, origin);
                    var controller = beam.GetComponent<RoR2.HealBeamController>();
                    if (!controller) { UnityEngine.Object.Destroy(beam); continue; }
                // The base rate is captured from the prefab's controller before any scaling, so
                // later refreshes multiply from the unscaled value.
                var effects = beam.AddComponent<EmergencyBeamEffects>();
                effects.Source = characterBody;
                effects.Target = target.healthComponent;
                effects.Beam = controller;
                effects.BaseHealRate = controller.healRate;
                effects.RefreshHealingRate();
                // Beams stay attached to fully healed allies; only the monitor or the next cast
                // breaks them.
                controller.breakOnTargetFullyHealed = false;
                    controller.target = target;
                    // The drone is set as owner of the beam's network ownership, when the beam has
                    // one.
                    if (controller.ownership != null) controller.ownership.ownerObject = gameObject;
                var monitor = beam.AddComponent<EmergencyBeamMonitor>();
                monitor.Owner = transform;
                monitor.Target = target;
                monitor.MaximumRange = Mathf.Max(0f, ConfigManager.Get<float>(beamRange));
                    // Spawned only after target, rate and helpers are set, so clients receive the
                    // configured beam.
                    NetworkServer.Spawn(beam);
                }
                RoR2.Util.PlaySound(BeamAttachSound, gameObject);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // The authority ends the state on its first tick; the beams live on as separate
                // objects.
                if (isAuthority) outer.SetNextStateToMain();
            }

            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
        }

        /// <summary>
        /// Server-side watchdog on each beam that breaks it when the owner is gone, the target
        /// dies, or the target moves out of range.
        /// </summary>
        private sealed class EmergencyBeamMonitor : MonoBehaviour
        {
            internal Transform Owner;
            internal RoR2.HurtBox Target;
            internal float MaximumRange;
            private void FixedUpdate()
            {
                if (!NetworkServer.active) return;
                // Compares squared distances: a 60 m range breaks at a squared distance above
                // 3600.
                if (!Owner || !Target || !Target.healthComponent || !Target.healthComponent.alive || (Owner.position - Target.transform.position).sqrMagnitude > MaximumRange * MaximumRange)
                {
                    var controller = GetComponent<RoR2.HealBeamController>();
                    if (controller) controller.BreakServer(); else Destroy(gameObject);
                }
            }
        }

        // Native HealBeamController always uses its serialised healRate field. When
        // Overdrive opens or expires, refresh that field from its captured base so it
        // remains adjustable at runtime.
        private sealed class EmergencyBeamEffects : MonoBehaviour
        {
            internal RoR2.CharacterBody Source;
            internal RoR2.HealthComponent Target;
            internal RoR2.HealBeamController Beam;
            internal float BaseHealRate;
            /// <summary>
            /// Starts at −1 so the first refresh always writes healRate.
            /// </summary>
            private float lastMultiplier = -1f;

            /// <summary>
            /// Writes healRate only when the combined multiplier changes, so the beam updates when
            /// the Overdrive buff starts or ends: 1 × 1.5 while active, 1 after.
            /// </summary>
            internal void RefreshHealingRate()
            {
                if (!Source || !Beam) return;
                bool enhanced = overdriveBuff && Source.HasBuff(overdriveBuff);
                float multiplier = Mathf.Max(0f, ConfigManager.Get<float>(beamRateMultiplier)) * (enhanced ? Mathf.Max(0f, ConfigManager.Get<float>(overdriveBeamMultiplier)) : 1f);
                if (!Mathf.Approximately(multiplier, lastMultiplier))
                {
                    Beam.healRate = BaseHealRate * multiplier;
                    lastMultiplier = multiplier;
                }
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active || !Source || !Target || !Target.alive) return;
                RefreshHealingRate();
                if (!overdriveBuff || !Source.HasBuff(overdriveBuff))
                    return;
                // Allowing 0.01 below full counts nearly full targets as full.
                if (Target.health < Target.fullHealth - 0.01f)
                    return;
                // During Overdrive, allies already at full health receive barrier instead.
                float bonus = Source.damage * 0.5f * Mathf.Max(0f, ConfigManager.Get<float>(beamRateMultiplier)) * Mathf.Max(0f, ConfigManager.Get<float>(overdriveBeamMultiplier));
                // Barrier per second is damage × 0.5 × both multipliers, spread over fixed steps:
                // damage 12 at defaults gives 9 barrier per second.
                if (bonus > 0f) Target.AddBarrier(bonus * Time.fixedDeltaTime);
            }
        }

        /// <summary>
        /// Gives the enhanced skill a distinct state type; the Overdrive beam bonus is applied by
        /// EmergencyBeamEffects from the source's buff.
        /// </summary>
        public sealed class EnhancedHealBeams : EmergencyHealBeams
        {
            protected override bool Enhanced { get { return true; } }
        }

        /// <summary>
        /// Salvo state. On the server it fires one orb per paid stock at the aimed target, all from
        /// one aim, then ends after 0.1 s on the authority.
        /// </summary>
        public class PiercingRestoration : EntityStates.BaseState
        {
            protected virtual bool Enhanced { get { return false; } }

            public override void OnEnter()
            {
                base.OnEnter();
                if (!NetworkServer.active) return;
                var aim = GetAimRay();
                var initial = Target(aim.origin, aim.direction, ConfigManager.Get<float>(shotRange), Mathf.Clamp(ConfigManager.Get<float>(shotAngle), 0f, 180f), gameObject);
                if (!initial) return;
                // Takes the count stored by BeforeVolleyPayment and clears it for the next cast.
                int count = GetComponent<VolleyPayment>()?.TakeCount() ?? 0;
                // Defensive fallback if the payment patch is unavailable. When the
                // native switch has just consumed one token, restore it for this volley.
                if (count < 1) count = Mathf.Max(1, characterBody.skillLocator.secondary.stock + 1);
                // Enhanced casts add Overdrive's bonus bounces; both settings are clamped at zero.
                int bounces = Mathf.Max(0, ConfigManager.Get<int>(shotBounces)) + (Enhanced ? Mathf.Max(0, ConfigManager.Get<int>(overdriveBounces)) : 0);
                float damage = damageStat * Mathf.Max(0f, ConfigManager.Get<float>(shotDamage)) / 100f;
                Vector3 right = transform.right;
                for (int i = 0; i < count; i++)
                {
                    // Spreads orb origins 0.65 m apart across the drone's right axis, centred.
                    // Three orbs start at −0.65, 0 and 0.65; four at ±0.325 and ±0.975.
                    float offset = (i - (count - 1) * 0.5f) * 0.65f;
                    RoR2.Orbs.OrbManager.instance.AddOrb(new RestorationOrb
                    {
                        origin = aim.origin + right * offset,
                        target = initial,
                        source = characterBody,
                        damage = damage,
                        enhanced = Enhanced,
                        crit = RoR2.Util.CheckRoll(critStat, characterBody.master),
                        remaining = bounces,
                        visited = new HashSet<RoR2.HealthComponent>()
                    });
                }
                RemoteDroneSkills.PlayPhaseMuzzle(this);
                RoR2.Util.PlaySound(SalvoLaunchSound, gameObject);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // The authority returns to the main state after 0.1 s.
                if (isAuthority && fixedAge >= 0.1f) outer.SetNextStateToMain();
            }

            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
        }

        public sealed class EnhancedSalvo : PiercingRestoration
        {
            protected override bool Enhanced { get { return true; } }
        }

        /// <summary>
        /// One salvo projectile. It travels to its target, applies RestoreOrDamage, then spawns a
        /// follow-up orb to a new target while bounces remain.
        /// </summary>
        private sealed class RestorationOrb : RoR2.Orbs.Orb
        {
            internal RoR2.CharacterBody source;
            internal float damage;
            internal bool enhanced, crit;
            internal int remaining;
            internal HashSet<RoR2.HealthComponent> visited;

            public override void Begin()
            {
                if (!target) return;
                // Travel time is distance / 65, clamped to 0.08–0.65 s: 32.5 m takes 0.5 s, 2 m is
                // raised to 0.08 s and 100 m is capped at 0.65 s.
                duration = Mathf.Clamp(Vector3.Distance(origin, target.transform.position) / 65f, 0.08f, 0.65f);
                if (orbEffect)
                {
                    var data = new RoR2.EffectData { origin = origin, genericFloat = duration, scale = 1f };
                    data.SetHurtBoxReference(target);
                    RoR2.EffectManager.SpawnEffect(orbEffect, data, true);
                }
            }

            public override void OnArrival()
            {
                if (!source || !target || !target.healthComponent || !target.healthComponent.alive) return;
                var hit = target.healthComponent;
                // Hitting a health component already in this orb's chain ends the chain without
                // another effect.
                if (!visited.Add(hit)) return;
                RestoreOrDamage(source, target, damage, crit, enhanced);
                if (remaining <= 0) return;
                // The next target is found around the struck target within bounce range. Line of
                // sight is ignored, the nearest wins, and visited bodies and the drone are
                // skipped.
                var next = Target(target.transform.position, Vector3.forward, Mathf.Max(0f, ConfigManager.Get<float>(shotBounceRange)), 180f, source.gameObject, visited);
                // The visited set is shared with the new orb, so one chain never strikes the same
                // body twice.
                if (next) RoR2.Orbs.OrbManager.instance.AddOrb(new RestorationOrb { origin = target.transform.position, target = next, source = source, damage = damage, enhanced = enhanced, crit = crit, remaining = remaining - 1, visited = visited });
            }
        }

        /// <summary>
        /// Charged nova. Charge fills with time and attack speed. The nova fires on release after
        /// the minimum charge, or automatically after full charge plus the hold time. The server
        /// then starts the pulses and the authority starts the visuals.
        /// </summary>
        public class HealingNova : EntityStates.BaseState
        {
            private float nextChargePulse;
            private bool reachedFullCharge;
            private bool released;

            protected virtual bool Enhanced { get { return false; } }

            public override void OnEnter()
            {
                base.OnEnter();
                if (isAuthority) RoR2.Util.PlaySound(NovaChargeSound, gameObject);
                RemoteDroneSkills.ChargeDisplay(this, 0f, false);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                float speed = Mathf.Max(0.01f, attackSpeedStat);
                float minimumCharge = Mathf.Max(0.01f, ConfigManager.Get<float>(novaMinimumCharge));
                // Full charge time divides by attack speed but never drops below the minimum. At
                // speed 1 with defaults it is 2 s; at speed 2 it is 1 s.
                float maximumCharge = Mathf.Max(minimumCharge, ConfigManager.Get<float>(novaCharge) / speed);
                // Fraction rises from 0 at the minimum charge to 1 at full. At speed 1 and 1.1 s
                // it is (1.1 − 0.2) / 1.8 = 0.5.
                float fraction = Mathf.Clamp01((fixedAge - minimumCharge) / Mathf.Max(0.001f, maximumCharge - minimumCharge));
                RemoteDroneSkills.ChargeDisplay(this, fraction, false);
                RemoteDroneSkills.PlayPhaseChargePulse(this, ref nextChargePulse);
                if (isAuthority && !reachedFullCharge && fraction >= 1f)
                {
                    reachedFullCharge = true;
                    RoR2.Util.PlaySound(NovaChargedSound, gameObject);
                }
                // Both the authority and the server evaluate release, each latching its own flag,
                // so the server starts pulses and the authority plays visuals and changes state.
                if ((isAuthority || NetworkServer.active) && !released && (fixedAge >= minimumCharge) && (!inputBank.skill3.down || fixedAge >= maximumCharge + Mathf.Max(0f, ConfigManager.Get<float>(novaHold))))
                {
                    released = true;
                    if (isAuthority) NovaPulseVisuals.Begin(characterBody, ConfigManager.Get<float>(novaRadius), Enhanced);
                    // Pulse strength is taken from the fraction at the moment of release.
                    if (NetworkServer.active) PulseController.Begin(characterBody, fraction, damageStat, Enhanced);
                    if (isAuthority) outer.SetNextStateToMain();
                }
            }

            /// <summary>
            /// Stops the charge loop sound whatever ended the state.
            /// </summary>
            public override void OnExit()
            {
                if (isAuthority) RoR2.Util.PlaySound(NovaStopChargeSound, gameObject);
                RemoteDroneSkills.HideCharge(this);
                base.OnExit();
            }

            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
        }

        public sealed class EnhancedNova : HealingNova
        {
            protected override bool Enhanced { get { return true; } }
        }

        /// <summary>
        /// Starts the Overdrive buff on the server, then zeroes the Special's stock and stopwatch
        /// after saving its remaining stock for OverdriveController.
        /// </summary>
        public sealed class Overdrive : EntityStates.BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                if (NetworkServer.active)
                {
                    characterBody.AddTimedBuff(overdriveBuff, Mathf.Max(0.01f, ConfigManager.Get<float>(overdriveDuration)));
                }
                var special = characterBody ? characterBody.skillLocator?.special : null;
                if (special)
                {
                    // The saved stock is what is left after this cast and is restored when the
                    // buff ends.
                    GetComponent<OverdriveController>()?.CaptureSpecialStock(special);
                    special.stock = 0;
                    special.rechargeStopwatch = 0f;
                }
                RoR2.Util.PlaySound(OverdriveStartSound, gameObject);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (isAuthority) outer.SetNextStateToMain();
            }

            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
        }

        // Swaps in the enhanced skills while the Overdrive buff is active and holds the
        // Special's cooldown until the buff expires.
        private sealed class OverdriveController : MonoBehaviour
        {
            /// <summary>
            /// Each tick it compares the Overdrive buff against the applied flag, swapping skills
            /// on each change and holding the Special at zero stock while the buff lasts.
            /// </summary>
            private RoR2.CharacterBody body;
            private RoR2.SkillLocator skills;
            private bool applied;
            private int remainingSpecialStock;
            internal void CaptureSpecialStock(RoR2.GenericSkill slot)
            {
                if (slot) remainingSpecialStock = Mathf.Max(0, slot.stock);
            }

            private void Awake()
            {
                body = GetComponent<RoR2.CharacterBody>();
                skills = GetComponent<RoR2.SkillLocator>();
            }

            /// <summary>
            /// Does nothing until the buff definition exists.
            /// </summary>
            private void FixedUpdate()
            {
                if (!body || !skills || !overdriveBuff) return;
                bool active = body.HasBuff(overdriveBuff);
                // Reasserted every tick so the Special cannot recharge during Overdrive.
                if (active && skills.special)
                {
                    skills.special.stock = 0;
                    skills.special.rechargeStopwatch = 0f;
                }
                if (active != applied)
                {
                    if (!active && applied && skills.special)
                    {
                        // Restores the Special's saved stock, clamped to its maximum, and restarts
                        // its cooldown from zero.
                        skills.special.stock = Mathf.Clamp(remainingSpecialStock, 0, skills.special.maxStock);
                        skills.special.rechargeStopwatch = 0f;
                    }
                    if (applied && !active && body.hasEffectiveAuthority) RoR2.Util.PlaySound(OverdriveEndSound, gameObject);
                    SetEnhanced(active);
                }
            }

            /// <summary>
            /// Sets or unsets a contextual override for one slot, writing back the stock and
            /// stopwatch read beforehand so charges and recharge progress carry over; stock is
            /// clamped to the new maximum.
            /// </summary>
            private void Swap(RoR2.GenericSkill slot, RoR2.Skills.SkillDef def, bool enabled)
            {
                if (!slot || !def) return;
                int stock = slot.stock;
                float recharge = slot.rechargeStopwatch;
                if (enabled) slot.SetSkillOverride(gameObject, def, RoR2.GenericSkill.SkillOverridePriority.Contextual);
                else slot.UnsetSkillOverride(gameObject, def, RoR2.GenericSkill.SkillOverridePriority.Contextual);
                slot.stock = Mathf.Clamp(stock, 0, slot.maxStock);
                slot.rechargeStopwatch = recharge;
            }

            /// <summary>
            /// Missing slots or definitions are skipped inside Swap, then applied records the new
            /// state.
            /// </summary>
            private void SetEnhanced(bool enabled)
            {
                Swap(skills.primary, enhancedPrimary, enabled);
                Swap(skills.secondary, enhancedSecondary, enabled);
                Swap(skills.utility, enhancedUtility, enabled);
                applied = enabled;
            }

            /// <summary>
            /// Removes the overrides if the component is disabled while they are applied.
            /// </summary>
            private void OnDisable() { if (applied) SetEnhanced(false); }
        }

        /// <summary>
        /// Message id shared by NetworkServer.SendToAll in GiveNova and the handler registered in
        /// RegisterClient; both sides must use the same value.
        /// </summary>
        private const short NovaMessageId = 185;

        /// <summary>
        /// Serialize and Deserialize read and write the fields in the same order: body id, then
        /// charge.
        /// </summary>
        private sealed class NovaMessage : MessageBase
        {
            internal NetworkInstanceId BodyId;
            internal float Charge;
            public override void Serialize(NetworkWriter writer) { writer.Write(BodyId); writer.Write(Charge); }
            public override void Deserialize(NetworkReader reader) { BodyId = reader.ReadNetworkId(); Charge = reader.ReadSingle(); }
        }

        /// <summary>
        /// Client whose handler is already registered; compared by reference to detect a new
        /// client.
        /// </summary>
        private static NetworkClient registeredClient;

        /// <summary>
        /// Polled every frame. The handler is registered once per client instance.
        /// </summary>
        private static void RegisterClient()
        {
            // A server, including a host, has no need for the handler, and the cache is cleared so
            // a later client connection registers again.
            if (NetworkServer.active || !NetworkClient.active) { registeredClient = null; return; }
            var client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
            if (client == null || client == registeredClient) return;
            client.RegisterHandler(NovaMessageId, ReceiveNova);
            registeredClient = client;
        }

        /// <summary>
        /// A client computes its own body's stats, so it needs the nova's charge for the movement
        /// bonus. A host already has it.
        /// </summary>
        private static void ReceiveNova(NetworkMessage message)
        {
            if (NetworkServer.active) return;
            var nova = message.ReadMessage<NovaMessage>();
            // The body is looked up by network id; a message for an object unknown to this client
            // is ignored.
            var found = ClientScene.FindLocalObject(nova.BodyId);
            if (found) (found.GetComponent<EmergencyStatus>() ?? found.AddComponent<EmergencyStatus>()).GiveNova(nova.Charge);
        }

        /// <summary>
        /// Per-body nova bonuses, added to any ally on its first nova. The server sends each nova
        /// to the clients; the bonus timer counts down on every peer, regeneration only on the
        /// server.
        /// </summary>
        private sealed class EmergencyStatus : MonoBehaviour
        {
            internal float MoveBonus, ArmourBonus, RegenerationRemaining;
            internal float BuffTime;
            private float regenerationAccumulator;
            internal bool HasNovaBuff => BuffTime > 0f;
            /// <summary>
            /// Sets the bonus timer and interpolates the bonuses. At charge 0.5 with defaults, move
            /// speed is +30% and armour +30. Only a full charge starts regeneration.
            /// </summary>
            internal void GiveNova(float charge)
            {
                BuffTime = Mathf.Max(0.01f, ConfigManager.Get<float>(novaBuffDuration));
                MoveBonus = Mathf.Lerp(ConfigManager.Get<float>(novaMoveMin), ConfigManager.Get<float>(novaMoveMax), charge);
                ArmourBonus = Mathf.Lerp(ConfigManager.Get<float>(novaArmourMin), ConfigManager.Get<float>(novaArmourMax), charge);
                if (charge >= 1f) RegenerationRemaining = Mathf.Max(0f, ConfigManager.Get<float>(novaRegenerationDuration));
                var network = GetComponent<NetworkIdentity>();
                // Only the server broadcasts, so clients applying a received nova do not resend
                // it.
                if (NetworkServer.active && network) NetworkServer.SendToAll(NovaMessageId, new NovaMessage { BodyId = network.netId, Charge = charge });
                // Stats are recomputed at once so AfterStats picks up the new bonuses.
                GetComponent<RoR2.CharacterBody>()?.RecalculateStats();
            }
            private void FixedUpdate()
            {
                float dt = Time.fixedDeltaTime;
                if (BuffTime > 0f)
                {
                    BuffTime -= dt;
                    // One more recompute when the timer runs out removes the bonuses, as
                    // HasNovaBuff turns false.
                    if (BuffTime <= 0f) GetComponent<RoR2.CharacterBody>()?.RecalculateStats();
                }
                if (!NetworkServer.active) return;
                if (RegenerationRemaining > 0f)
                {
                    RegenerationRemaining -= dt;
                    regenerationAccumulator += dt;
                    // Healing comes in 0.2 s chunks of fullHealth × percent × 0.2. At 5% per
                    // second, each chunk heals 1% of max health, and 3 s yields 15%.
                    while (regenerationAccumulator >= 0.2f)
                    {
                        regenerationAccumulator -= 0.2f;
                        var health = GetComponent<RoR2.HealthComponent>();
                        if (health && health.alive) health.Heal(health.fullHealth * Mathf.Max(0f, ConfigManager.Get<float>(novaRegeneration)) / 100f * 0.2f, default(RoR2.ProcChainMask), true);
                    }
                }
                else regenerationAccumulator = 0f;
            }
        }

        /// <summary>
        /// Draws a flat circle in local space with a looping LineRenderer. Radius and colour are
        /// reapplied on each Redraw.
        /// </summary>
        private sealed class VisualRing : MonoBehaviour
        {
            private const int Segments = 64;
            internal float Radius = 2f;
            internal Color Tint = Color.cyan;
            internal float Width = 0.13f;
            private LineRenderer line;
            private Material ringMaterial;

            internal void Setup(Color tint, float width)
            {
                Tint = tint; Width = width;
                line = gameObject.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.loop = true;
                // Segments + 1 points, with the last at angle 2π repeating the first.
                line.positionCount = Segments + 1;
                line.startWidth = line.endWidth = width;
                line.numCapVertices = 0;
                line.numCornerVertices = 0;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // Borrow an orb material as a simple colour carrier.
                try
                {
                    var template = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OrbEffects/HealthOrbEffect");
                    var renderer = template ? template.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
                    var source = renderer ? renderer.sharedMaterial : null;
                    if (source)
                    {
                        ringMaterial = new Material(source);
                        line.sharedMaterial = ringMaterial;
                    }
                    else line.enabled = false;
                }
                catch (Exception) { line.enabled = false; }
                // The first draw is at full opacity so the ring shows right away.
                Redraw(1f);
            }

            internal void Redraw(float opacity)
            {
                if (!line) return;
                var colour = Tint; colour.a *= Mathf.Clamp01(opacity);
                line.startColor = line.endColor = colour;
                for (int i = 0; i <= Segments; i++)
                {
                    float angle = i / (float)Segments * Mathf.PI * 2f;
                    line.SetPosition(i, new Vector3(Mathf.Cos(angle) * Radius, 0f, Mathf.Sin(angle) * Radius));
                }
            }
            /// <summary>
            /// The material is a per-ring copy made in Setup, so it is destroyed with the ring.
            /// </summary>
            private void OnDestroy() { if (ringMaterial) Destroy(ringMaterial); }
        }

        /// <summary>
        /// Shows a bobbing, spinning ring above the body while it has the Overdrive buff, hiding it
        /// otherwise. The ring object is created once and reused.
        /// </summary>
        private sealed class OverdriveAura : MonoBehaviour
        {
            private RoR2.CharacterBody body;
            private VisualRing ring;
            private float clock;
            private void Awake() { body = GetComponent<RoR2.CharacterBody>(); }
            private void LateUpdate()
            {
                bool active = body && overdriveBuff && body.HasBuff(overdriveBuff);
                if (!active) { if (ring) ring.gameObject.SetActive(false); return; }
                if (!ring)
                {
                    var child = new GameObject("MELREVEX Emergency Overdrive Aura");
                    child.transform.SetParent(transform, false);
                    ring = child.AddComponent<VisualRing>();
                    ring.Setup(new Color(1f, 0.8f, 0.2f, 0.9f), 0.18f);
                }
                if (!ring.gameObject.activeSelf) ring.gameObject.SetActive(true);
                clock += Time.deltaTime;
                // Height sways 1.3 ± 0.12, the ring spins 48° per second, radius sways 1.9 ± 0.12
                // and opacity 0.6–1.0.
                ring.transform.localPosition = new Vector3(0f, 1.3f + 0.12f * Mathf.Sin(clock * 3f), 0f);
                ring.transform.localRotation = Quaternion.Euler(18f, clock * 48f, 14f);
                ring.Radius = 1.9f + 0.12f * Mathf.Sin(clock * 4f);
                ring.Redraw(0.8f + 0.2f * Mathf.Sin(clock * 3f));
            }
        }

        // Bright, expanding ring using the same simple translucent material approach.
        private sealed class NovaPulseVisuals : MonoBehaviour
        {
            private RoR2.CharacterBody source;
            private float radius, age;
            private bool enhanced;
            private int nextPulse;
            private static readonly float[] normal = { 0f, 2f, 4f };
            private static readonly float[] empowered = { 0f, 1f, 2f, 3f, 4f };
            /// <summary>
            /// Emits the first ring at once and sets nextPulse to 1, then emits the rest on the
            /// same schedule as PulseController: 0, 2, 4 s, or five pulses a second apart when
            /// enhanced.
            /// </summary>
            internal static void Begin(RoR2.CharacterBody source, float radius, bool enhanced)
            { if (!source) return; var effect = source.gameObject.AddComponent<NovaPulseVisuals>(); effect.source = source; effect.radius = Mathf.Max(1f, radius); effect.enhanced = enhanced; effect.Emit(); effect.nextPulse = 1; }
            private void Update()
            {
                if (!source) { Destroy(this); return; }
                age += Time.deltaTime;
                var times = enhanced ? empowered : normal;
                // Catches up on every pulse due this frame, then removes itself after the last.
                while (nextPulse < times.Length && age >= times[nextPulse]) { Emit(); nextPulse++; }
                if (nextPulse >= times.Length) Destroy(this);
            }
            private void Emit()
            {
                var child = new GameObject("MELREVEX Healing Nova Pulse");
                child.transform.position = source.corePosition;
                var ring = child.AddComponent<VisualRing>();
                ring.Setup(enhanced ? new Color(0.5f, 1f, 0.75f, 0.95f) : new Color(0.25f, 1f, 0.5f, 0.95f), 0.22f);
                var controller = child.AddComponent<ExpandingNovaRing>();
                controller.Ring = ring; controller.MaxRadius = radius;
            }
        }

        /// <summary>
        /// Grows a ring from 1 m to the nova radius over 0.65 s while fading it to transparent,
        /// then destroys its object.
        /// </summary>
        private sealed class ExpandingNovaRing : MonoBehaviour
        {
            internal VisualRing Ring; internal float MaxRadius; private float time;
            private void Update()
            {
                time += Time.deltaTime;
                float t = Mathf.Clamp01(time / 0.65f);
                if (Ring) { Ring.Radius = Mathf.Lerp(1f, MaxRadius, t); Ring.Redraw(1f - t); }
                if (t >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Server-only driver for one nova's pulses. The initial pulse fires in Begin and
        /// follow-ups fire at the scheduled times, each healing allies and refreshing their nova
        /// bonuses.
        /// </summary>
        private sealed class PulseController : MonoBehaviour
        {
            private static readonly float[] normalPulseTimes = { 0f, 2f, 4f };
            private static readonly float[] overdrivePulseTimes = { 0f, 1f, 2f, 3f, 4f };
            private RoR2.CharacterBody source;
            private float healing, charge, age;
            private bool overdrive;
            private int nextPulse;
            internal static void Begin(RoR2.CharacterBody source, float fraction, float damage, bool enhanced)
            {
                if (!source || !NetworkServer.active) return;
                var controller = source.gameObject.AddComponent<PulseController>();
                controller.source = source;
                controller.charge = fraction;
                // Healing equals damage times the interpolated percentage: damage 12 at fraction
                // 0.5 with 200–800% gives 12 × 500 / 100 = 60.
                controller.healing = damage * Mathf.Lerp(ConfigManager.Get<float>(novaMin), ConfigManager.Get<float>(novaMax), fraction) / 100f;
                controller.overdrive = enhanced;
                // SendPulse runs while nextPulse is still 0, which marks it as the initial
                // full-strength pulse before the counter moves on.
                controller.SendPulse(); controller.nextPulse = 1;
            }
            private void FixedUpdate()
            {
                if (!NetworkServer.active || !source) { Destroy(this); return; }
                age += Time.fixedDeltaTime;
                float[] pulseTimes = overdrive ? overdrivePulseTimes : normalPulseTimes;
                while (nextPulse < pulseTimes.Length && age >= pulseTimes[nextPulse])
                {
                    SendPulse();
                    nextPulse++;
                }
                if (nextPulse >= pulseTimes.Length) Destroy(this);
            }
            private void SendPulse()
            {
                if (!source) return;
                bool initial = nextPulse == 0;
                // The initial pulse uses the full amount and follow-ups the percentage: 60, then
                // 30 each at 50%.
                float amount = healing * (initial ? 1f : Mathf.Max(0f, ConfigManager.Get<float>(novaFollowup)) / 100f);
                var center = source.corePosition;
                float effectiveRadius = Mathf.Max(0f, ConfigManager.Get<float>(novaRadius));
                var healthComponents = new HashSet<RoR2.HealthComponent>();
                // Gathers colliders on the entityPrecise layer within the radius and maps each to
                // its hurtbox's health component.
                var colliders = Physics.OverlapSphere(center, effectiveRadius, RoR2.LayerIndex.entityPrecise.mask);
                foreach (var collider in colliders)
                {
                    var hurt = collider.GetComponent<RoR2.HurtBox>() ?? collider.GetComponentInParent<RoR2.HurtBox>();
                    var hit = hurt ? hurt.healthComponent : null;
                    // A body with several colliders counts once per pulse through the set.
                    if (!hit || !hit.alive || !healthComponents.Add(hit)) continue;
                    var body = hit.body;
                    if (!body || !body.teamComponent || !source.teamComponent) continue;
                    if (body.teamComponent.teamIndex == source.teamComponent.teamIndex)
                    {
                        hit.Heal(amount, default(RoR2.ProcChainMask), true);
                        (body.GetComponent<EmergencyStatus>() ?? body.gameObject.AddComponent<EmergencyStatus>()).GiveNova(charge);
                        // The nova buff shown to players uses the same duration as the
                        // EmergencyStatus timer that gives the actual bonuses.
                        body.AddTimedBuff(novaBuff, Mathf.Max(0.01f, ConfigManager.Get<float>(novaBuffDuration)));
                        if (charge >= 1f) body.AddTimedBuff(novaRegenBuff, Mathf.Max(0.01f, ConfigManager.Get<float>(novaRegenerationDuration)));
                    }
                    else if (initial)
                    {
                        // Push away from the drone while adding a little lift.
                        Vector3 awayFromNova = body.corePosition - center;
                        awayFromNova.y = 0f;
                        // An enemy at the centre is pushed along the drone's forward direction
                        // instead.
                        if (awayFromNova.sqrMagnitude < 0.0001f)
                            awayFromNova = source.transform.forward;
                        awayFromNova.Normalize();
                        // The horizontal direction gets an upward 0.25 and is renormalised, then
                        // scaled by the force; with 50 that is 50 units, tilted about 14° up.
                        Vector3 push = (awayFromNova + Vector3.up * 0.25f).normalized * Mathf.Max(0f, ConfigManager.Get<float>(novaKnockback));
                        var force = new RoR2.PhysForceInfo { force = push, massIsOne = true, ignoreGroundStick = true, resetVelocity = true };
                        hit.TakeDamageForce(force);
                    }
                    // Enhanced Nova damages every pulsed enemy, including the first.
                    if (overdrive && !(body.teamComponent.teamIndex == source.teamComponent.teamIndex))
                    {
                        // Enhanced pulses damage enemies by the same amount they heal allies, with
                        // a 0.2 proc coefficient.
                        var info = new RoR2.DamageInfo { attacker = source.gameObject, inflictor = source.gameObject, damage = amount, position = body.corePosition, procCoefficient = 0.2f };
                        hit.TakeDamage(info);
                        RoR2.GlobalEventManager.instance.OnHitEnemy(info, hit.gameObject);
                    }
                }
                // The drone is healed and buffed separately unless the sphere already caught its
                // own health component.
                if (source.healthComponent && !healthComponents.Contains(source.healthComponent))
                {
                    source.healthComponent.Heal(amount, default(RoR2.ProcChainMask), true);
                    (source.GetComponent<EmergencyStatus>() ?? source.gameObject.AddComponent<EmergencyStatus>()).GiveNova(charge);
                    source.AddTimedBuff(novaBuff, Mathf.Max(0.01f, ConfigManager.Get<float>(novaBuffDuration)));
                    if (charge >= 1f) source.AddTimedBuff(novaRegenBuff, Mathf.Max(0.01f, ConfigManager.Get<float>(novaRegenerationDuration)));
                }
                // The initial pulse plays the release sound and follow-ups the follow-up sound, at
                // the drone.
                RoR2.Util.PlaySound(initial ? NovaReleaseSound : NovaFollowupSound, source.gameObject);
            }
        }
        #endregion
    }
}
