/*
 * Builds player-only skills for remote-operated drone bodies and wires them into the game. Init
 * reads a startup toggle, lets each per-drone class bind its settings, binds the stock settings
 * for every skill name, then hooks settings changes, content loading and BodyLoadoutManager.Init.
 * MakeSkill turns a skill name into a SkillDef with its own one-variant family and records it in
 * shared lists that DroneContent later copies into a content pack. Install runs before
 * BodyLoadoutManager.Init, finds the remote-op body prefabs, hands each one to its drone class and
 * then rewrites BodyCatalog's slot table for that body. The remaining helpers cover a charge bar,
 * borrowed sounds and effects, and reflection access.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Config;
using UnityEngine;

namespace Tweaks.Others.RemoteOperation
{
    using Log = RaldaLio.Log;

    /// <summary>
    /// Static hub shared by the per-drone classes; the collections below live for the whole process
    /// and are filled by MakeSkill, then read by SetSkill, Refresh and the content provider.
    /// </summary>
    internal static class RemoteDroneSkills
    {
        /// <summary>
        /// Config section prefixes; BindStocks appends " - " and the skill title, so the Gunner
        /// Dash stock settings land in "Remote Operation - Gunner Drone - Dash".
        /// </summary>
        internal const string GunnerSection = "Remote Operation - Gunner Drone";
        internal const string HealingSection = "Remote Operation - Healing Drone";
        internal const string JunkSection    = "Remote Operation - Junk Drone";
        internal const string EmergencySection = "Remote Operation - Emergency Drone";
        internal const string IncineratorSection = "Remote Operation - Incinerator Drone";
        internal const string CleanupSection = "Remote Operation - Cleanup Drone";
        internal const string MissileSection = "Remote Operation - Missile Drone";
        internal const string JailerSection = "Remote Operation - Jailer Drone";
        internal const string BarrierSection = "Remote Operation - Barrier Drone";
        internal const string BombardmentSection = "Remote Operation - Bombardment Drone";
        internal const string FreezeSection = "Remote Operation - Frost Drone";
        /// <summary>
        /// Read once in Init; when it is false, Init returns before any binding, hook or patch is
        /// made.
        /// </summary>
        private static ConfigEntry<bool> enabled;

        /// <summary>
        /// Every SkillDef from MakeSkill, in creation order; DroneContent exports it as the pack's
        /// skill definitions.
        /// </summary>
        internal static readonly List<SkillDef> Definitions = new List<SkillDef>();
        /// <summary>
        /// One family per entry in Definitions, exported alongside them.
        /// </summary>
        internal static readonly List<SkillFamily> Families = new List<SkillFamily>();
        /// <summary>
        /// Maps each def to the one-variant family MakeSkill built for it, so SetSkill can put that
        /// family into a slot.
        /// </summary>
        private static readonly Dictionary<SkillDef, SkillFamily> SkillFamilies = new Dictionary<SkillDef, SkillFamily>();
        /// <summary>
        /// Holds only defs made with useStockConfig; Refresh walks this map to push new config
        /// values into them.
        /// </summary>
        private static readonly Dictionary<SkillDef, StockSettings> Stocks = new Dictionary<SkillDef, StockSettings>();
        /// <summary>
        /// Keyed by the short skill name without the MELREVEXRemote prefix; filled by BindStocks
        /// and read by MakeSkill.
        /// </summary>
        private static readonly Dictionary<string, StockSettings> StockConfigs =
            new Dictionary<string, StockSettings>();
        /// <summary>
        /// Reflection handles on non-public fields: a GenericSkill's family, a
        /// NetworkStateMachine's machine array and BodyCatalog's static per-body slot table.
        /// AccessTools.Field yields null when a field is not found.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FamilyField = AccessTools.Field(typeof(GenericSkill), "_skillFamily");
        private static readonly System.Reflection.FieldInfo MachinesField = AccessTools.Field(typeof(NetworkStateMachine), "stateMachines");
        private static readonly System.Reflection.FieldInfo BodySlotsField = AccessTools.Field(typeof(BodyCatalog), "skillSlots");
        /// <summary>
        /// Null until Install assigns them; the IsGunner-style checks and per-drone code compare
        /// bodies against these prefabs.
        /// </summary>
        internal static GameObject GunnerBody, HealingBody, JunkBody, EmergencyBody, IncineratorBody, CleanupBody;
        internal static GameObject MissileBody;
        internal static GameObject JailerBody;
        internal static GameObject BarrierBody;
        internal static GameObject BombardmentBody;
        internal static GameObject FreezeBody;

        /// <summary>
        /// SkillDef that adds a 0.35 second per-slot gap between uses on top of the normal stock
        /// and cooldown checks. MakeSkill uses it for every skill except IncineratorFlamethrower
        /// and caller-supplied definitions.
        /// </summary>
        internal class RepeatingSkillDef : SkillDef
        {
            /// <summary>
            /// Finds the RepeatDelay on the slot's GameObject or adds one on first use, so a
            /// non-null slot always gets a component. Slots on the same object share it, but its
            /// map is keyed per slot.
            /// </summary>
            private static RepeatDelay GetDelay(GenericSkill slot)
            {
                if (!slot) return null;
                RepeatDelay delay = slot.GetComponent<RepeatDelay>();
                return delay ? delay : slot.gameObject.AddComponent<RepeatDelay>();
            }

            /// <summary>
            /// Both this and IsReady require the delay gate and the base checks to pass, so during
            /// the gap the skill neither fires nor counts as ready.
            /// </summary>
            public override bool CanExecute(GenericSkill slot)
            {
                RepeatDelay delay = GetDelay(slot);
                return (!delay || delay.Allows(slot)) && base.CanExecute(slot);
            }

            public override bool IsReady(GenericSkill slot)
            {
                RepeatDelay delay = GetDelay(slot);
                return (!delay || delay.Allows(slot)) && base.IsReady(slot);
            }

            /// <summary>
            /// The gap is registered before base.OnExecute runs so it starts at cast time; before
            /// is taken first so the stock rule below works from the pre-cast count.
            /// </summary>
            public override void OnExecute(GenericSkill slot)
            {
                RepeatDelay delay = GetDelay(slot);
                if (delay) delay.Register(slot);
                int before = slot.stock;
                base.OnExecute(slot);
                if (skillName != null && (skillName.Contains("EmergencyRestoration") || skillName.Contains("EmergencySalvoOverdrive")))
                    return;
                // Every RepeatingSkillDef use spends exactly one charge from the stock held before
                // the cast, whatever stockToConsume says. With 3 charges and Stocks Consumed 2,
                // the slot ends on 2, not 1. Skills whose name contains EmergencyRestoration or
                // EmergencySalvoOverdrive return first and keep what base.OnExecute left. Contains
                // is needed because skillName carries the MELREVEXRemote prefix.
                slot.stock = Mathf.Max(0, before - 1);
            }
        }

        /// <summary>
        /// Per-GameObject record of the earliest Time.time at which each slot may fire again.
        /// </summary>
        private sealed class RepeatDelay : MonoBehaviour
        {
            private readonly Dictionary<GenericSkill, float> nextAllowed = new Dictionary<GenericSkill, float>();

            internal bool Allows(GenericSkill slot)
            {
                // A slot never registered is always allowed. Registered at Time.time 10.0, it
                // stores 10.35; a press at 10.2 is refused and one at 10.35 passes.
                return !nextAllowed.TryGetValue(slot, out float allowed) || Time.time >= allowed;
            }

            internal void Register(GenericSkill slot)
            {
                // Time.time is scaled game time, so slow motion stretches the 0.35 second gap in
                // real seconds.
                if (slot) nextAllowed[slot] = Time.time + 0.35f;
            }
        }

        /// <summary>
        /// The four integer settings bound per skill name; MakeSkill and Refresh clamp them before
        /// writing them into a def.
        /// </summary>
        private sealed class StockSettings
        {
            internal ConfigEntry<int> Maximum, Recharge, Required, Consumed;
        }

        /// <summary>
        /// The ternary chain is tried top to bottom and the first matching prefix wins. A name
        /// matching none, such as "JunkCube" or "JunkSalvage", falls through to the Junk section;
        /// TC280 names get a literal section with no constant.
        /// </summary>
        private static void BindStocks(string name, string title)
        {
            string section = name.StartsWith("Gunner", StringComparison.Ordinal) ? GunnerSection :
                             name.StartsWith("Healing", StringComparison.Ordinal) ? HealingSection :
                             name.StartsWith("Emergency", StringComparison.Ordinal) ? EmergencySection :
                             name.StartsWith("Incinerator", StringComparison.Ordinal) ? IncineratorSection :
                             name.StartsWith("Cleanup", StringComparison.Ordinal) ? CleanupSection :
                             name.StartsWith("Missile", StringComparison.Ordinal) ? MissileSection :
                             name.StartsWith("Jailer", StringComparison.Ordinal) ? JailerSection :
                             name.StartsWith("Barrier", StringComparison.Ordinal) ? BarrierSection :
                             name.StartsWith("Bombardment", StringComparison.Ordinal) ? BombardmentSection :
                             name.StartsWith("TC280", StringComparison.Ordinal) ? "Remote Operation - TC-280 Prototype" :
                             JunkSection;
            section += " - " + title;
            // JunkCube's default maximum is 4; the flag is only read in the Base Stocks default
            // below.
            bool junkCube = name == "JunkCube";
            // Overwrites any earlier settings for the same name, so a name bound twice keeps its
            // last entries.
            StockConfigs[name] = new StockSettings
            {
                Maximum = Number(section, "Base Stocks", name == "JailerLockdown" || name == "TC280TwinRocket" ? 2 : (name == "BarrierOrb" || name == "MissilePainting" ? 4 : name == "CleanupTrashCannon" ? 20 : name == "CleanupSuctionBoost" ? 5 : name == "IncineratorFlamethrower" ? 40 : name == "IncineratorJet" ? 2 : name == "EmergencyRestoration" ? 4 : (junkCube ? 4 : (name.EndsWith("Dash", StringComparison.Ordinal) && name != "MissileHeavyDash" ? 2 : 1))), "Maximum charges for this skill."),
                Recharge = Number(section, "Stocks Recharged", 1, "Charges restored after a cooldown."),
                Required = Number(section, "Stocks Required", 1, name == "EmergencyRestoration" ? "Siphoning Salvo can fire whenever at least one orb is available." : "Charges needed to use the skill."),
                Consumed = Number(section, "Stocks Consumed", 1, name == "EmergencyRestoration" ? "Siphoning Salvo automatically consumes every available orb when activated." : "Charges spent on use.")
            };
        }

        /// <summary>
        /// Thin wrappers over ConfigManager.Bind; the overload is chosen by the literal's type, so
        /// the integer stock settings use the int version.
        /// </summary>
        internal static ConfigEntry<float> Number(string section, string name, float value, string description) =>
            ConfigManager.Bind(section, name, value, description, false);
        internal static ConfigEntry<int> Number(string section, string name, int value, string description) =>
            ConfigManager.Bind(section, name, value, description, false);

        /// <summary>
        /// Order matters here: MakeSkill reads StockConfigs, so every BindStocks call has to finish
        /// before content loading creates the skills, and the hooks come last.
        /// </summary>
        internal static void Init()
        {
            enabled = ConfigManager.BindStartupBool("Remote Operation - Skills", "Changes Enabled", true,
                "Add player-controlled drone skills. AI-controlled drones are unchanged. Restart to apply. Vanilla: False.");
            if (!enabled.Value) return;

            RemoteGunnerDrone.Bind();
            RemoteHealingDrone.Bind();
            RemoteJunkDrone.Bind();
            RemoteEmergencyDrone.Bind();
            RemoteIncineratorDrone.Bind();
            RemoteCleanupDrone.Bind();
            RemoteMissileDrone.Bind();
            RemoteJailerDrone.Bind();
            RemoteBarrierDrone.Bind();
            RemoteBombardmentDrone.Bind();
            RemoteFreezeDrone.Bind();
            RemoteTC280Drone.Bind();
            // Each pair is the short skill name, which becomes the StockConfigs key, and the
            // display title, which becomes the config section suffix.
            foreach (var title in new[]
            {
                ("GunnerFusillade", "Fusillade"), ("GunnerChargedShot", "Charged Shot"),
                ("GunnerDash", "Dash"), ("GunnerRapidBurst", "Rapid Burst"),
                ("HealingBeam", "Heal Beam"), ("HealingChargedShot", "Charged Shot"),
                ("HealingDash", "Dash"), ("HealingRescue", "Rescue"),
                ("JunkCube", "Junk Cube"), ("JunkSalvage", "Salvage"),
                ("JunkSlipAway", "Slip Away"), ("JunkSurprise", "Surprise!"),
                ("EmergencyBeams", "Healing Beams"),
                ("EmergencyRestoration", "Siphoning Salvo"),
                ("EmergencyNova", "Healing Nova"), ("EmergencyOverdrive", "Overdrive"),
                ("IncineratorFlamethrower", "Flamethrower"), ("IncineratorGlaze", "Fuel Glaze"),
                ("IncineratorJet", "Flame Jet"), ("IncineratorInferno", "Inferno"),
                ("CleanupVacuum", "Vacuum"), ("CleanupCancelVacuum", "Cancel Vacuum"),
                ("CleanupTrashCannon", "Trash Cannon"), ("CleanupSuctionBoost", "Suction Boost"),
                ("CleanupMassRecycling", "Mass Recycling"),
                ("MissileGuided", "Guided Missile"), ("MissilePainting", "Missile Painting"),
                ("MissileHeavyDash", "Heavy Dash"), ("MissileBarrage", "Missile Barrage"),
                ("JailerRestraintBolt", "Restraint Bolt"), ("JailerLockdown", "Lockdown"),
                ("JailerPrisonTransfer", "Prison Transfer"), ("JailerContainmentCage", "Containment Cage"),
                ("BarrierOrb", "Barrier Orb"), ("BarrierBeam", "Barrier Buildup"),
                ("BarrierShield", "Shield Projection"), ("BarrierField", "Recharge Field"),
                ("BombardmentArc", "Arc Lightning"), ("BombardmentEMP", "EMP"),
                ("BombardmentThunderbolt", "Orbital Thunderbolt"),
                ("TC280TwinRocket", "Twin Rocket"),
                ("TC280Thrusters", "Auxiliary Thrusters"),
                ("TC280Arsenal", "Full Arsenal")
            }) BindStocks(title.Item1, title.Item2);
            // Pushes later config changes into existing defs through Refresh.
            ConfigManager.EffectiveSettingsChanged += Refresh;
            // Adds a fresh DroneContent each time the game gathers content pack providers.
            ContentManager.collectContentPackProviders += add => add(new DroneContent());
            // Install is passed as a Harmony prefix, so prefab changes and the slot-table rewrite
            // happen before BodyLoadoutManager.Init runs.
            new Harmony("quameTia.sybeVia.RemoteDroneSkills.Loadout").Patch(
                AccessTools.Method(typeof(RoR2.Loadout.BodyLoadoutManager), "Init"),
                new HarmonyMethod(typeof(RemoteDroneSkills), nameof(Install)));
        }

        /// <summary>
        /// Rewrites the stock fields of every def in Stocks with the same clamps MakeSkill uses,
        /// then lets each drone class apply its own settings. Example: Base Stocks 0 becomes 1,
        /// while Stocks Consumed 0 stays 0.
        /// </summary>
        private static void Refresh()
        {
            foreach (KeyValuePair<SkillDef, StockSettings> pair in Stocks)
            {
                pair.Key.baseMaxStock = Mathf.Max(1, ConfigManager.Get(pair.Value.Maximum));
                pair.Key.rechargeStock = Mathf.Max(1, ConfigManager.Get(pair.Value.Recharge));
                pair.Key.requiredStock = Mathf.Max(1, ConfigManager.Get(pair.Value.Required));
                pair.Key.stockToConsume = Mathf.Max(0, ConfigManager.Get(pair.Value.Consumed));
            }
            RemoteGunnerDrone.Refresh();
            RemoteHealingDrone.Refresh();
            RemoteJunkDrone.Refresh();
            RemoteEmergencyDrone.Refresh();
            RemoteIncineratorDrone.Refresh();
            RemoteCleanupDrone.Refresh();
            RemoteMissileDrone.Refresh();
            RemoteJailerDrone.Refresh();
            RemoteBarrierDrone.Refresh();
            RemoteBombardmentDrone.Refresh();
            RemoteFreezeDrone.Refresh();
            RemoteTC280Drone.Refresh();
        }

        /// <summary>
        /// Creates a def and its family, registers their language tokens and records them in the
        /// shared collections. With useStockConfig left true, BindStocks must already have run for
        /// the name, or the StockConfigs lookup throws KeyNotFoundException.
        /// </summary>
        internal static SkillDef MakeSkill(string name, string title, string description, Type state, string machine, float cooldown, Sprite icon = null, bool beginsOnEnd = false, SkillDef customDefinition = null, bool useStockConfig = true)
        {
            // A supplied definition is reused as is; IncineratorFlamethrower gets a plain SkillDef
            // without the repeat gap; every other name gets a RepeatingSkillDef.
            SkillDef def = customDefinition ? customDefinition : (name == "IncineratorFlamethrower"
                ? ScriptableObject.CreateInstance<SkillDef>()
                : ScriptableObject.CreateInstance<RepeatingSkillDef>());
            // Example: name "JunkCube" gives skillName "MELREVEXRemoteJunkCube" and token
            // "MELREVEX_REMOTE_JUNKCUBE_NAME".
            def.name = def.skillName = "MELREVEXRemote" + name;
            def.skillNameToken = "MELREVEX_REMOTE_" + name.ToUpperInvariant() + "_NAME";
            def.skillDescriptionToken = "MELREVEX_REMOTE_" + name.ToUpperInvariant() + "_DESCRIPTION";
            // activationState is built from the given state type; that type also has to be in the
            // pack's entity state types, which DroneContent adds from each drone's States.
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            // Starting values of 1 for all four stock fields; they remain only when useStockConfig
            // is false.
            def.baseMaxStock = def.rechargeStock = def.requiredStock = def.stockToConsume = 1;
            def.beginSkillCooldownOnSkillEnd = beginsOnEnd;
            // mustKeyPress false lets a held button keep re-triggering the skill, with
            // RepeatingSkillDef's gap spacing those uses.
            def.mustKeyPress = false;
            def.isCombatSkill = true;
            def.icon = icon;
            def.keywordTokens = Array.Empty<string>();
            // Indexes StockConfigs for the short name, not the prefixed skillName.
            if (useStockConfig)
            {
                Stocks[def] = StockConfigs[name];
                def.baseMaxStock = Mathf.Max(1, ConfigManager.Get(Stocks[def].Maximum));
                def.rechargeStock = Mathf.Max(1, ConfigManager.Get(Stocks[def].Recharge));
                def.requiredStock = Mathf.Max(1, ConfigManager.Get(Stocks[def].Required));
                def.stockToConsume = Mathf.Max(0, ConfigManager.Get(Stocks[def].Consumed));
            }
            // LanguageAPI maps the generated tokens to the given title and description text.
            LanguageAPI.Add(def.skillNameToken, title);
            LanguageAPI.Add(def.skillDescriptionToken, description);
            Definitions.Add(def);
            // A one-variant family per def, so a slot holding it has exactly this skill.
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            SkillFamilies[def] = family;
            Families.Add(family);
            return def;
        }

        /// <summary>
        /// Puts def's family into the named slot of a prefab. "Primary", "Secondary" and "Utility"
        /// match their slots; any other name means special. The def must come from MakeSkill, or
        /// the SkillFamilies lookup throws.
        /// </summary>
        internal static void SetSkill(GameObject prefab, string slotName, SkillDef def)
        {
            if (!prefab || !def) return;
            SkillLocator locator = prefab.GetComponent<SkillLocator>();
            if (!locator) return;
            GenericSkill slot = slotName == "Primary" ? locator.primary :
                                 slotName == "Secondary" ? locator.secondary :
                                 slotName == "Utility" ? locator.utility : locator.special;
            // A prefab without that slot gets a new GenericSkill component.
            if (!slot) slot = prefab.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            slot.hideInCharacterSelect = true;
            // The family field is written by reflection.
            FamilyField.SetValue(slot, SkillFamilies[def]);
            // Reassigning is needed when the slot was newly added; for an existing slot it writes
            // back the same component.
            if (slotName == "Primary") locator.primary = slot;
            else if (slotName == "Secondary") locator.secondary = slot;
            else if (slotName == "Utility") locator.utility = slot;
            else locator.special = slot;
            // allSkills is rebuilt from every GenericSkill on the prefab so a newly added slot is
            // included; the null-conditional skips this when the field is not found.
            AccessTools.Field(typeof(SkillLocator), "allSkills")?.SetValue(locator, prefab.GetComponents<GenericSkill>());
        }

        /// <summary>
        /// Adds an EntityStateMachine with the given customName that idles by default; a second
        /// call with the same name does nothing.
        /// </summary>
        internal static void AddMachine(GameObject prefab, string name)
        {
            if (!prefab || prefab.GetComponents<EntityStateMachine>().Any(m => m.customName == name)) return;
            EntityStateMachine machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            NetworkStateMachine network = prefab.GetComponent<NetworkStateMachine>();
            // The new machine is appended to the NetworkStateMachine's array; a null array is
            // treated as empty.
            if (network && MachinesField != null)
            {
                EntityStateMachine[] machines = MachinesField.GetValue(network) as EntityStateMachine[] ?? Array.Empty<EntityStateMachine>();
                MachinesField.SetValue(network, machines.Concat(new[] { machine }).ToArray());
            }
        }

        /// <summary>
        /// Runs as the Harmony prefix. Each body is looked up by prefab name; a missing one logs a
        /// warning and skips its drone class, so the other drones still install.
        /// </summary>
        private static void Install()
        {
            GunnerBody = BodyCatalog.FindBodyPrefab("Drone1BodyRemoteOp");
            HealingBody = BodyCatalog.FindBodyPrefab("Drone2BodyRemoteOp");
            JunkBody = BodyCatalog.FindBodyPrefab("JunkDroneBodyRemoteOp");
            // When the exact name is absent, falls back to the first catalog prefab whose name
            // contains both "Emergency" and "RemoteOp", ignoring case.
            EmergencyBody = BodyCatalog.FindBodyPrefab("EmergencyDroneBodyRemoteOp") ?? BodyCatalog.allBodyPrefabs.FirstOrDefault(prefab => prefab && prefab.name.IndexOf("Emergency", StringComparison.OrdinalIgnoreCase) >= 0 && prefab.name.IndexOf("RemoteOp", StringComparison.OrdinalIgnoreCase) >= 0);
            // The first bodies get their sound bank component before their drone Install runs;
            // Barrier, Bombardment, Frost and TC-280 add it afterwards with extra source bodies.
            if (GunnerBody && !GunnerBody.GetComponent<NativeSkillSoundBanks>()) GunnerBody.AddComponent<NativeSkillSoundBanks>();
            if (HealingBody && !HealingBody.GetComponent<NativeSkillSoundBanks>()) HealingBody.AddComponent<NativeSkillSoundBanks>();
            if (JunkBody && !JunkBody.GetComponent<NativeSkillSoundBanks>()) JunkBody.AddComponent<NativeSkillSoundBanks>();
            if (GunnerBody) RemoteGunnerDrone.Install(GunnerBody);
            else Log.Warning("Remote drone skill setup: Gunner Drone player body is unavailable.");
            if (HealingBody) RemoteHealingDrone.Install(HealingBody);
            else Log.Warning("Remote drone skill setup: Healing Drone player body is unavailable.");
            // Runs whether or not any drone body was found.
            RemoteLeech.Install();
            IncineratorBody = BodyCatalog.FindBodyPrefab("FlameDroneBodyRemoteOp");
            if (IncineratorBody)
            {
                if (!IncineratorBody.GetComponent<NativeSkillSoundBanks>()) IncineratorBody.AddComponent<NativeSkillSoundBanks>();
                RemoteIncineratorDrone.Install(IncineratorBody);
            }
            else Log.Warning("Remote Incinerator Drone player body is unavailable.");
            if (EmergencyBody && !EmergencyBody.GetComponent<NativeSkillSoundBanks>()) EmergencyBody.AddComponent<NativeSkillSoundBanks>();
            if (EmergencyBody) RemoteEmergencyDrone.Install(EmergencyBody);
            else Log.Warning("Remote drone skill setup: Emergency Drone player body is unavailable.");
            if (JunkBody) RemoteJunkDrone.Install(JunkBody);
            else Log.Warning("Remote drone skill setup: Junk Drone player body is unavailable.");
            CleanupBody = BodyCatalog.FindBodyPrefab("CleanupDroneBodyRemoteOp");
            if (CleanupBody)
            {
                if (!CleanupBody.GetComponent<NativeSkillSoundBanks>()) CleanupBody.AddComponent<NativeSkillSoundBanks>();
                RemoteCleanupDrone.Install(CleanupBody);
            }
            else Log.Warning("Remote Cleanup Drone player body is unavailable.");
            MissileBody = BodyCatalog.FindBodyPrefab("MissileDroneBodyRemoteOp");
            if (MissileBody)
            {
                if (!MissileBody.GetComponent<NativeSkillSoundBanks>()) MissileBody.AddComponent<NativeSkillSoundBanks>();
                RemoteMissileDrone.Install(MissileBody);
            }
            else Log.Warning("Remote Missile Drone player body is unavailable.");
            JailerBody = BodyCatalog.FindBodyPrefab("JailerDroneBodyRemoteOp");
            if (JailerBody)
            {
                if (!JailerBody.GetComponent<NativeSkillSoundBanks>()) JailerBody.AddComponent<NativeSkillSoundBanks>();
                RemoteJailerDrone.Install(JailerBody);
            }
            else Log.Warning("Remote Jailer Drone player body is unavailable.");
            // Refreshes the catalog slot table only after all installs above, so added slots are
            // visible; a null prefab is skipped inside RefreshBodySlots.
            RefreshBodySlots(GunnerBody);
            RefreshBodySlots(HealingBody);
            RefreshBodySlots(JunkBody);
            RefreshBodySlots(EmergencyBody);
            RefreshBodySlots(IncineratorBody);
            RefreshBodySlots(CleanupBody);
            RefreshBodySlots(MissileBody);
            RefreshBodySlots(JailerBody);

            BarrierBody = BodyCatalog.FindBodyPrefab("RechargeDroneBodyRemoteOp");
            if (BarrierBody)
            {
                RemoteBarrierDrone.Install(BarrierBody);
                if (!BarrierBody.GetComponent<NativeSkillSoundBanks>())
                    BarrierBody.AddComponent<NativeSkillSoundBanks>().additionalBodies = new[] {"EngiBody", "EnforcerBody", "Enforcer2Body"};
                RefreshBodySlots(BarrierBody);
            }
            else Log.Warning("Remote Barrier Drone player body is unavailable.");

            BombardmentBody = BodyCatalog.FindBodyPrefab("BombardmentDroneBodyRemoteOp");
            if (BombardmentBody)
            {
                RemoteBombardmentDrone.Install(BombardmentBody);
                if (!BombardmentBody.GetComponent<NativeSkillSoundBanks>())
                    BombardmentBody.AddComponent<NativeSkillSoundBanks>().additionalBodies = new[] { "BombardmentDroneBody", "VagrantBody" };
                RefreshBodySlots(BombardmentBody);
            }
            else Log.Warning("Remote Bombardment Drone player body is unavailable.");

            FreezeBody = BodyCatalog.FindBodyPrefab("CopycatDroneBodyRemoteOp");
            if (FreezeBody)
            {
                RemoteFreezeDrone.Install(FreezeBody);
                if (!FreezeBody.GetComponent<NativeSkillSoundBanks>())
                    FreezeBody.AddComponent<NativeSkillSoundBanks>().additionalBodies = new[] { "CopycatDroneBody" };
                RefreshBodySlots(FreezeBody);
            }
            else Log.Warning("Remote Frost Drone player body is unavailable.");

            // The TC-280 prefab is held only in this local, unlike the other bodies, which are
            // stored in static fields.
            GameObject tc280Body = BodyCatalog.FindBodyPrefab("MegaDroneBodyRemoteOp");
            if (tc280Body)
            {
                RemoteTC280Drone.Install(tc280Body);
                if (!tc280Body.GetComponent<NativeSkillSoundBanks>()) tc280Body.AddComponent<NativeSkillSoundBanks>().additionalBodies = new[] { "MegaDroneBody", "ToolbotBody" };
                RefreshBodySlots(tc280Body);
            }
            else Log.Warning("Remote TC-280 player body is unavailable.");
        }

        /// <summary>
        /// Replaces this body's row in BodyCatalog's static slot table with the prefab's current
        /// GenericSkill components. Nothing happens when the field is missing, the body has no
        /// index, or the index is past the table's end.
        /// </summary>
        private static void RefreshBodySlots(GameObject prefab)
        {
            if (!prefab || !(BodySlotsField?.GetValue(null) is GenericSkill[][] slots)) return;
            BodyIndex index = BodyCatalog.FindBodyIndex(prefab);
            if (index != BodyIndex.None && (int)index < slots.Length) slots[(int)index] = prefab.GetComponents<GenericSkill>();
        }

        /// <summary>
        /// True only for a remote-op body whose body index matches that drone's prefab; always
        /// false before Install assigns the prefab or if it was not found.
        /// </summary>
        internal static bool IsMissile(CharacterBody body) => body && body.isRemoteOp && MissileBody && body.bodyIndex == MissileBody.GetComponent<CharacterBody>().bodyIndex;
        internal static bool IsGunner(CharacterBody body) => body && body.isRemoteOp && GunnerBody && body.bodyIndex == GunnerBody.GetComponent<CharacterBody>().bodyIndex;
        internal static bool IsHealing(CharacterBody body) => body && body.isRemoteOp && HealingBody && body.bodyIndex == HealingBody.GetComponent<CharacterBody>().bodyIndex;
        internal static bool IsJunk(CharacterBody body) => body && body.isRemoteOp && JunkBody && body.bodyIndex == JunkBody.GetComponent<CharacterBody>().bodyIndex;

        /// <summary>
        /// Borrows a vanilla skill icon. Returns fallback when the body, slot, family, variant, def
        /// or icon is missing; asking for variant 1 of a one-variant family yields fallback.
        /// </summary>
        internal static Sprite VanillaIcon(string bodyName, string slotName, Sprite fallback = null, int variant = 0)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            SkillLocator locator = prefab ? prefab.GetComponent<SkillLocator>() : null;
            GenericSkill slot = slotName == "Primary" ? locator?.primary : slotName == "Secondary" ? locator?.secondary : slotName == "Utility" ? locator?.utility : locator?.special;
            SkillFamily family = slot ? slot.skillFamily : null;
            return family && family.variants.Length > variant && family.variants[variant].skillDef && family.variants[variant].skillDef.icon ? family.variants[variant].skillDef.icon : fallback;
        }

        /// <summary>
        /// Uses the input move vector when its squared length is over 0.01, meaning length above
        /// 0.1; otherwise the body's forward. A move of (0.05, 0, 0.05) has squared length 0.005,
        /// so forward is used.
        /// </summary>
        internal static Vector3 MoveDirection(BaseState state)
        {
            InputBankTest input = state.GetComponent<InputBankTest>();
            Vector3 move = input ? input.moveVector : Vector3.zero;
            return (move.sqrMagnitude > 0.01f ? move : state.transform.forward).normalized;
        }

        /// <summary>
        /// Acts only on the authority side, so only the controlling player's client draws the bar.
        /// The indicator is added on first use and the fraction clamped to 0..1.
        /// </summary>
        internal static void ChargeDisplay(BaseState state, float fraction, bool fieryCountdown = false, Color? tint = null)
        {
            if (!state.isAuthority) return;
            ChargeIndicator indicator = state.GetComponent<ChargeIndicator>() ?? state.gameObject.AddComponent<ChargeIndicator>();
            indicator.Progress = Mathf.Clamp01(fraction);
            indicator.FieryCountdown = fieryCountdown;
            indicator.Tint = tint;
            indicator.Active = true;
        }

        /// <summary>
        /// The cast to object makes the null check a plain reference test, bypassing
        /// UnityEngine.Object's overloaded comparison.
        /// </summary>
        internal static void HideCharge(BaseState state)
        {
            if (!state.isAuthority) return;
            ChargeIndicator indicator = state.GetComponent<ChargeIndicator>();
            if ((object)indicator != null) indicator.Active = false;
        }

        /// <summary>
        /// Lazy cache of FireFMJ's muzzle effect and sound. The flag is set before loading, so a
        /// failed load is not retried and later calls use the fallbacks.
        /// </summary>
        private static bool phaseAssetsLoaded;
        private static GameObject phaseMuzzleEffect;
        private static string phaseFireSound;
        private static void LoadPhaseAssets()
        {
            if (phaseAssetsLoaded) return;
            phaseAssetsLoaded = true;
            // Creates a FireFMJ state object without running it, then applies its
            // EntityStateConfiguration so the effect and sound fields hold the game's configured
            // values.
            var fire = EntityStateCatalog.InstantiateState(typeof(EntityStates.Commando.CommandoWeapon.FireFMJ)) as EntityStates.GenericProjectileBaseState;
            if (fire != null)
            {
                LegacyResourcesAPI.Load<EntityStateConfiguration>("EntityStateConfigurations/EntityStates.Commando.CommandoWeapon.FireFMJ")?.BuildInstanceInitializer()?.Invoke(fire);
                phaseMuzzleEffect = fire.effectPrefab;
                phaseFireSound = fire.attackSoundString;
            }
        }
        internal static string PhaseFireSound
        {
            get
            {
                LoadPhaseAssets();
                // Falls back to "Play_commando_M2" when the loaded sound string is null or empty.
                return string.IsNullOrEmpty(phaseFireSound) ? "Play_commando_M2" : phaseFireSound;
            }
        }
        internal static void PlayPhaseFire(BaseState state)
        {
            if (state == null || !state.gameObject) return;
            Util.PlaySound(PhaseFireSound, state.gameObject);
        }
        internal static void PlayPhaseMuzzle(BaseState state)
        {
            LoadPhaseAssets();
            if (phaseMuzzleEffect)
                EffectManager.SimpleMuzzleFlash(phaseMuzzleEffect, state.gameObject, "Muzzle", false);
        }
        /// <summary>
        /// nextPulse is held by the caller, so each state keeps its own pulse timer. At fixedAge
        /// 0.31 with nextPulse 0.3 the muzzle plays and nextPulse becomes 0.46; calls before then
        /// return early.
        /// </summary>
        internal static void PlayPhaseChargePulse(BaseState state, ref float nextPulse)
        {
            if (state.fixedAge < nextPulse) return;
            nextPulse = state.fixedAge + 0.15f;
            PlayPhaseMuzzle(state);
        }

        /// <summary>
        /// Spawns the Huntress blink effect at the body's core position, facing the given
        /// direction; nothing spawns if the prefab is null.
        /// </summary>
        internal static void PlayNativeDashEffect(BaseState state, Vector3 direction, bool ending)
        {
            GameObject effect = EntityStates.Huntress.BlinkState.blinkPrefab;
            if (effect)
                EffectManager.SpawnEffect(effect, new EffectData { origin = Util.GetCorePosition(state.gameObject), rotation = Util.QuaternionSafeLookRotation(direction) }, false);
        }

        /// <summary>
        /// Reads a named field from a state object by reflection. A GameObject is returned
        /// directly; any other value is converted through a public static implicit operator to
        /// GameObject if its type has one; otherwise the result is null.
        /// </summary>
        internal static GameObject NativeGameObject(object state, string fieldName)
        {
            if (state == null) return null;
            object value = AccessTools.Field(state.GetType(), fieldName)?.GetValue(state);
            if (value is GameObject gameObject) return gameObject;
            var implicitGameObject = value?.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(method => method.Name == "op_Implicit" && method.ReturnType == typeof(GameObject));
            return implicitGameObject?.Invoke(null, new[] { value }) as GameObject;
        }

        /// <summary>
        /// IMGUI charge bar drawn by OnGUI while Active; ChargeDisplay and HideCharge are the only
        /// writers.
        /// </summary>
        private sealed class ChargeIndicator : MonoBehaviour
        {
            internal float Progress;
            internal bool Active;
            internal bool FieryCountdown;
            internal Color? Tint;
            private static Texture2D pixel;

            private void OnGUI()
            {
                if (!Active) return;
                // One shared 1x1 white texture, created on first draw and tinted through GUI.color
                // for both rectangles.
                if (!pixel)
                {
                    pixel = new Texture2D(1, 1);
                    pixel.SetPixel(0, 0, Color.white);
                    pixel.Apply();
                }
                // The bar sits 27 px below screen centre: a 90 x 5 fill on a 94 x 9 dark backing
                // with a 2 px border. On 1920 x 1080 the fill starts at (915, 567), and Progress
                // 0.5 draws 45 px.
                float y = Screen.height * 0.5f + 27f;
                Color existing = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                GUI.DrawTexture(new Rect(Screen.width * 0.5f - 45f - 2f, y - 2f, 94f, 9f), pixel);
                // An explicit tint wins; otherwise progress lerps from red to orange in fiery
                // mode, or from cyan to gold.
                GUI.color = Tint ?? (FieryCountdown
                    ? Color.Lerp(new Color(0.85f, 0.09f, 0.025f), new Color(1f, 0.48f, 0.08f), Progress)
                    : Color.Lerp(new Color(0.3f, 0.85f, 1f), new Color(1f, 0.8f, 0.3f), Progress));
                GUI.DrawTexture(new Rect(Screen.width * 0.5f - 45f, y, 90f * Progress, 5f), pixel);
                // Restores GUI.color so later OnGUI drawing is not tinted.
                GUI.color = existing;
            }
        }

        /// <summary>
        /// Loads the Wwise banks used by several vanilla survivors, plus additionalBodies, while
        /// this component is enabled, and unloads them on disable, so borrowed skill sounds can
        /// play on the drone.
        /// </summary>
        private sealed class NativeSkillSoundBanks : MonoBehaviour
        {
            [SerializeField] internal string[] additionalBodies = Array.Empty<string>();

            private readonly List<string> loaded = new List<string>();

            private void OnEnable()
            {
                // The set removes duplicate bank names across bodies, so each is loaded once per
                // enable.
                var banks = new HashSet<string>(StringComparer.Ordinal);
                foreach (string bodyName in new[] { "CommandoBody", "TreebotBody", "DrifterBody", "Bandit2Body", "RailgunnerBody", "ChefBody", "MageBody", "SeekerBody", "MercBody", "HuntressBody" }.Concat(additionalBodies))
                {
                    GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
                    if (!body) continue;
                    // The true argument also searches inactive children.
                    AkBank[] components = body.GetComponentsInChildren<AkBank>(true);
                    foreach (AkBank bank in components)
                        if (bank.data != null && bank.data.IsValid()) banks.Add(bank.data.Name);
                    foreach (RoR2.WwiseUtils.SoundbankLoader loader in body.GetComponentsInChildren<RoR2.WwiseUtils.SoundbankLoader>(true))
                        if (loader.soundbankStrings != null)
                            foreach (string bank in loader.soundbankStrings)
                                if (!string.IsNullOrEmpty(bank)) banks.Add(bank);
                }

                foreach (string bank in banks)
                {
                    AkBankManager.LoadBank(bank, false, false);
                    loaded.Add(bank);
                }

                // Logs a warning if no bank was found at all; the loaded list is printed only with
                // debug options on.
                if (banks.Count == 0) Log.Warning("Remote drone sounds: no native character sound banks were found.");
                else if (ConfigManager.DebugOptionsEnabled) Log.Info("Remote drone sounds: loaded " + string.Join(", ", banks));
            }

            private void OnDisable()
            {
                // Unloads exactly the banks this component loaded, then clears the list for the
                // next enable.
                foreach (string bank in loaded) AkBankManager.UnloadBank(bank);
                loaded.Clear();
            }
        }

        /// <summary>
        /// Content pack provider. Register calls run first so Definitions, Families, States and
        /// Buffs are filled before they are copied into the pack.
        /// </summary>
        private sealed class DroneContent : IContentPackProvider
        {
            private readonly ContentPack content = new ContentPack();
            public string identifier => "quameTia.sybeVia.RemoteDroneSkills";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                RemoteLeech.Register();
                RemoteGunnerDrone.Register();
                RemoteHealingDrone.Register();
                RemoteJunkDrone.Register();
                RemoteEmergencyDrone.Register();
                RemoteIncineratorDrone.Register();
                RemoteCleanupDrone.Register();
                RemoteMissileDrone.Register();
                RemoteJailerDrone.Register();
                RemoteBarrierDrone.Register();
                RemoteBombardmentDrone.Register();
                RemoteFreezeDrone.Register();
                RemoteTC280Drone.Register();
                // Arrays are taken after every Register has run, so skills made there are
                // included.
                content.skillDefs.Add(Definitions.ToArray());
                content.skillFamilies.Add(Families.ToArray());
                content.entityStateTypes.Add(RemoteGunnerDrone.States.Concat(RemoteHealingDrone.States).Concat(RemoteJunkDrone.States).Concat(RemoteEmergencyDrone.States).Concat(RemoteIncineratorDrone.States).Concat(RemoteCleanupDrone.States).Concat(RemoteMissileDrone.States).Concat(RemoteJailerDrone.States).Concat(RemoteBarrierDrone.States).Concat(RemoteBombardmentDrone.States).Concat(RemoteFreezeDrone.States).Concat(RemoteTC280Drone.States).ToArray());
                content.buffDefs.Add(RemoteHealingDrone.Buffs.Concat(RemoteJunkDrone.Buffs).Concat(RemoteEmergencyDrone.Buffs).Concat(RemoteCleanupDrone.Buffs).Concat(RemoteJailerDrone.Buffs).Concat(RemoteBarrierDrone.Buffs).Concat(RemoteBombardmentDrone.Buffs).Concat(RemoteFreezeDrone.Buffs).Concat(RemoteTC280Drone.Buffs).Concat(new[] { RemoteLeech.Buff }).ToArray());
                RemoteGunnerDrone.RegisterProjectiles(content);
                RemoteHealingDrone.RegisterProjectiles(content);
                RemoteJunkDrone.RegisterProjectiles(content);
                RemoteCleanupDrone.RegisterProjectiles(content);
                RemoteJailerDrone.RegisterProjectiles(content);
                RemoteBarrierDrone.RegisterPrefabs(content);
                RemoteBombardmentDrone.RegisterPrefabs(content);
                RemoteFreezeDrone.RegisterPrefabs(content);
                args.ReportProgress(1);
                yield break;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // Copies the prepared content into the game's output pack.
                ContentPack.Copy(content, args.output);
                args.ReportProgress(1);
                yield break;
            }
            /// <summary>
            /// No finalize step is needed; it reports completion at once.
            /// </summary>
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1);
                yield break;
            }
        }
    }
}
