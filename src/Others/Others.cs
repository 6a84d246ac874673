/*
 * Three separate game tweaks, each started by its own Init: a reshaped player experience curve and
 * level cap, sharing of collected Lunar Coins with other players, and a set of shield changes.
 * Each Init binds its BepInEx settings, then installs Harmony patches. Prefixes, postfixes and
 * finalizers wrap the team-level and coin-pickup methods. IL transpilers swap specific calls and
 * constants in the damage, recharge, stat, fall-damage and healing methods for the static helpers
 * here. The shield helpers read their settings on every call, while each Enabled switch decides at
 * Init whether any patch is installed.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using static RoR2.TeamManager;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;
using BepInEx.Bootstrap;
namespace Tweaks.Others
{
    /// <summary>
    /// Gives the player team a geometric experience curve that ends at the game's hard experience
    /// cap; teams flagged as non-player by the setter wrappers keep the game's own lookups.
    /// </summary>
    static class PlayerLevelCap
    {
        static ConfigEntry<bool> enabled;
        static ConfigEntry<int> cap;
        /// <summary>
        /// table[i] is the total experience for level i; entries 0 and 1 are zero and the last
        /// entry equals the hard cap.
        /// </summary>
        static ulong[] originalTable, table;
        static uint originalCap;
        static ulong originalLimit;
        /// <summary>
        /// 0 outside any patched setter, 1 inside a player-team setter, -1 inside another team's
        /// setter; thread-static so each thread keeps its own scope.
        /// </summary>
        [ThreadStatic] static int teamScope;

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindStartupBool("Others - Player Levels", "Enabled", true, "Adjust the experience curve and player level cap. Restart to apply.");
            cap = Config.ConfigManager.Bind("Others - Player Levels", "Level Cap", 100,
                new ConfigDescription("Maximum player team level. The XP curve reaches this level at vanilla's total XP for level 94, retaining 20 XP for the first level-up. Restart to apply. Vanilla: 94.", new AcceptableValueRange<int>(3, 1000)), false);
            // The settings are bound before this check so they exist in the config file even when
            // the feature is off.
            if (!enabled.Value) return;
            originalTable = (ulong[])AccessTools.Field(typeof(TeamManager), "levelToExperienceTable").GetValue(null);
            originalCap = naturalLevelCap;
            originalLimit = hardExpCap;
            int l = cap.Value;
            // Bisection finds the ratio r for which 20 + 20r + ... + 20r^(l-2) equals the hard
            // cap; lo starts just above 1 to keep m - 1 nonzero. For example, with l = 3 the sum
            // is 20(1 + r), so r = limit/20 - 1.
            double lo = 1.000001, hi = 1e20, r;
            for (int i = 0; i < 256; i++) { double m = (lo + hi) / 2; double v = 20 * (Math.Pow(m, l - 1) - 1) / (m - 1); if (v > originalLimit) hi = m; else lo = m; }
            r = (lo + hi) / 2;
            table = new ulong[l + 1];
            // Entries 0 and 1 stay zero and table[2] is exactly 20; the Min keeps rounding from
            // pushing any entry past the cap, so the array stays non-decreasing for BinarySearch.
            for (int i = 2; i < l; i++) table[i] = (ulong)Math.Min(originalLimit, 20 * (Math.Pow(r, i - 1) - 1) / (r - 1));
            // Set directly rather than computed so the top level lands exactly on the cap despite
            // floating-point error.
            table[l] = originalLimit;
            var h = new Harmony("melreVex.PlayerLevelCap");
            h.Patch(AccessTools.Method(typeof(TeamManager), nameof(TeamManager.FindLevelForExperience)), new HarmonyMethod(typeof(PlayerLevelCap), nameof(FindLevel)));
            h.Patch(AccessTools.Method(typeof(TeamManager), nameof(TeamManager.GetExperienceForLevel)), new HarmonyMethod(typeof(PlayerLevelCap), nameof(Experience)));
            // The finalizer restores teamScope even when the setter throws, so a failed call
            // cannot leave the scope set.
            h.Patch(AccessTools.Method(typeof(TeamManager), nameof(TeamManager.SetTeamLevel)), new HarmonyMethod(typeof(PlayerLevelCap), nameof(Before)), finalizer: new HarmonyMethod(typeof(PlayerLevelCap), nameof(Finish)));
            h.Patch(AccessTools.Method(typeof(TeamManager), nameof(TeamManager.SetTeamExperience)), new HarmonyMethod(typeof(PlayerLevelCap), nameof(Before)), finalizer: new HarmonyMethod(typeof(PlayerLevelCap), nameof(Finish)));
        }
        /// <summary>
        /// __state carries the previous scope from this prefix to Finish, so nested setter calls
        /// unwind correctly.
        /// </summary>
        static void Before(TeamIndex teamIndex, out int __state) { __state = teamScope; teamScope = teamIndex == TeamIndex.Player ? 1 : -1; }
        /// <summary>
        /// Returning false skips the original method. A scope of 0, outside any setter, also uses
        /// the custom table.
        /// </summary>
        static bool FindLevel(ulong experience, ref uint __result)
        {
            if (teamScope < 0) return true;
            int i = Array.BinarySearch(table, experience);
            // An exact match gives its index; otherwise ~i is the first larger entry and the level
            // is the one before it. Experience 30 between table[2] = 20 and a larger table[3]
            // gives level 2; experience 0 gives 1; anything past the cap gives l.
            __result = (uint)(i >= 0 ? Math.Max(1, i) : Math.Max(1, ~i - 1));
            return false;
        }
        static bool Experience(uint level, ref ulong __result)
        {
            if (teamScope < 0) return true;
            // Levels above the cap return the final entry, so level 5000 with a cap of 100 yields
            // the hard cap.
            __result = table[Math.Min(level, table.Length - 1)]; return false;
        }
        /// <summary>
        /// Returning the exception unchanged lets Harmony rethrow it after the scope is restored.
        /// </summary>
        static Exception Finish(Exception __exception, int __state) { teamScope = __state; return __exception; }
    }
    /// <summary>
    /// On the server, copies each collected dropped Lunar Coin to every other participating player.
    /// </summary>
    static class SharedLunarCoins
    {
        const string Section = "Other - Lunar Coins";
        static ConfigEntry<bool> enabled;
        static bool warned;

        /// <summary>
        /// pickupDepth counts GrantPickup calls currently running, so other code can tell coins
        /// awarded during a pickup apart from other awards.
        /// </summary>
        internal static bool WorldCoinPickupInProgress => pickupDepth > 0;
        static int pickupDepth;
        internal static bool SharesPickups => Config.ConfigManager.Get(enabled);
        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool(Section, "Share Coin Pickups", true,
                "When a dropped Lunar Coin is collected, grant one Lunar Coin to each other connected player (including dead players). Does not share Lunar Coins from achievements or end-of-run rewards.", false);
            // A failed hook is only logged, so the rest of the mod still loads without coin
            // sharing.
            try
            {
                // Harmony runs the postfix before the finalizer, so pickupDepth is still raised
                // while AfterCoinAward awards coins. The finalizer decrements even if GrantPickup
                // throws, keeping the count balanced.
                new Harmony("quameTia.sybeVia.SharedLunarCoins").Patch(
                    AccessTools.Method(typeof(LunarCoinDef), "GrantPickup"),
                    prefix: new HarmonyMethod(typeof(SharedLunarCoins), nameof(BeginCoinAward)),
                    postfix: new HarmonyMethod(typeof(SharedLunarCoins), nameof(AfterCoinAward)),
                    finalizer: new HarmonyMethod(typeof(SharedLunarCoins), nameof(EndCoinAward)));
                RaldaLio.Log.Info("Shared Lunar Coins: coin pickup sharing initialized.");
            }
            catch (Exception e) { RaldaLio.Log.Warning("Shared Lunar Coins: could not install hook: " + e); }
        }
        static void BeginCoinAward() => pickupDepth++;
        static Exception EndCoinAward(Exception __exception) { pickupDepth--; return __exception; }
        /// <summary>
        /// __0 binds the first argument of GrantPickup by position.
        /// </summary>
        static void AfterCoinAward(LunarCoinDef __instance, ref PickupDef.GrantContext __0)
        {
            // Sharing is skipped on clients, when the setting is off, when a shared wallet is
            // active, when the grant context is not marked shouldDestroy, when there is no
            // collecting body, or for zero-value coins.
            if (!NetworkServer.active || !SharesPickups || Tweaks.RoRArtifacts.TemporaryLunarCoins.SharedWalletActive || __instance == null
                || !__0.shouldDestroy || __0.body == null || __instance.coinValue == 0) return;
            // A body with no network user has no owner to exclude, so nothing is shared.
            NetworkUser owner = Util.LookUpBodyNetworkUser(__0.body); if (owner == null) return;
            try
            {
                foreach (NetworkUser u in NetworkUser.readOnlyInstancesList)
                {
                    // Only isParticipating is checked, so players whose bodies are dead still
                    // receive coins.
                    if (u == null || u == owner || !u.isParticipating) continue;
                    u.AwardLunarCoins(__instance.coinValue);
                }
            }
            catch (Exception e) { if (!warned) { warned = true; RaldaLio.Log.Warning("Shared Lunar Coins: sharing failed: " + e); } }
        }
    }
    /// <summary>
    /// Shield gating, recharge delay and rate, curse, fall-damage and percentage-healing changes,
    /// applied by rewriting game IL to call the helpers below.
    /// </summary>
    static class ShieldMechanics
    {
        const string Section = "Other - Shield Mechanics";
        static ConfigEntry<bool> enabled, gate, limitGate, transcendenceOSP, fall, curse, healing;
        static ConfigEntry<float> gateLimit, delay, replenish;
        /// <summary>
        /// Read by reflection because the recharge delay is compared against this private stopwatch
        /// directly.
        /// </summary>
        static readonly System.Reflection.FieldInfo dangerTimer = RaldaLio.ReflectionTools.Field(typeof(CharacterBody), "outOfDangerStopwatch");
        /// <summary>
        /// When Init has not run or the feature is off, this reports the game's default, where the
        /// curse does reduce shield.
        /// </summary>
        internal static bool ShieldIsCurseReduced => enabled == null || !Config.ConfigManager.Get(enabled) || Config.ConfigManager.Get(curse);
        /// <summary>
        /// 7 seconds is the game's default delay, reported when the feature is off.
        /// </summary>
        internal static float RechargeDelay => Active ? Config.ConfigManager.Get(delay) : 7;
        internal static bool TranscendenceDisablesOSP => Active && Config.ConfigManager.Get(gate) && Config.ConfigManager.Get(transcendenceOSP);
        /// <summary>
        /// The body must hold at least one ShieldOnly item, and both gating and the
        /// one-shot-protection option must be on.
        /// </summary>
        internal static bool DisablesOneShotProtection(CharacterBody body) =>
            TranscendenceDisablesOSP && body && body.inventory && body.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.ShieldOnly) > 0;
        static bool Active => enabled != null && Config.ConfigManager.Get(enabled);
        internal static void Init()
        {
            enabled = Config.ConfigManager.BindStartupBool(Section, "Enabled", true, "Enable general shield changes. Restart to apply.");
            gate = Config.ConfigManager.BindBool(Section, "Shield Gates HP", true,
                "A hit that breaks an existing shield cannot spill into health. Barrier is absorbed first. The next hit can damage health normally. Vanilla: False.", false);
            limitGate = Config.ConfigManager.BindBool(Section, "Limit Shield Gating Damage", true,
                "Hits exceeding the configured multiple of current shield bypass its gate. Vanilla: no shield gate.", false);
            gateLimit = Config.ConfigManager.Bind(Section, "Shield Gate Maximum Damage Multiplier", 3f,
                new ConfigDescription("Gate only when damage reaching shield is at most this multiple of its current amount. Exactly this amount still gates.", new AcceptableValueRange<float>(1, 1e6f)), false);
            transcendenceOSP = Config.ConfigManager.BindBool(Section, "Transcendence Disables One-Shot Protection", true,
                "While holding Transcendence and shield gating is enabled, normal one-shot protection is disabled even with an empty shield or a hit that bypasses the gate.", false);
            delay = Config.ConfigManager.Bind(Section, "Shield Regeneration Delay", 7f, new ConfigDescription(
                "Seconds without taking damage before natural shield recharge begins. Does not change other out-of-danger effects. Vanilla: 7 seconds.", new AcceptableValueRange<float>(0, 600)), false);
            replenish = Config.ConfigManager.Bind(Section, "Shield Replenish Time", 3f, new ConfigDescription(
                "Seconds to naturally restore an empty shield to full once recharge starts. Forced recharge and instant shield restores retain their normal effects. Vanilla: 2 seconds.",
                new AcceptableValueRange<float>(0.01f, 600)), false);
            fall = Config.ConfigManager.BindBool(Section, "Shield Is Used To Calculate Fall Damage", true, "Calculate fall damage from maximum health plus maximum shield. Vanilla: False.", false);
            curse = Config.ConfigManager.BindBool(Section, "Shield Is Reduced By HP Curse", true, "HP curse reduces maximum shield as well as maximum health. Vanilla: True.", false);
            healing = Config.ConfigManager.BindBool(Section, "Percentage Healing Includes Shield", true,
                "Use maximum health plus shield for percentage-based healing amounts. Healing still restores health, not shield; flat healing is unchanged. Supports vanilla healing and this mod's healing changes. Vanilla: False.", false);
            // All settings are bound first so the config file lists them even when the feature is
            // off.
            if (!enabled.Value) return;
            if (dangerTimer == null) throw new MissingFieldException(typeof(CharacterBody).FullName, "outOfDangerStopwatch");
            var harmony = new Harmony("quameTia.sybeVia.ShieldMechanics");
            // These four methods are required; Patch throws if one is missing, failing Init.
            Patch(harmony, typeof(HealthComponent), "TakeDamageProcess", nameof(DamageIL));
            Patch(harmony, typeof(HealthComponent), "ServerFixedUpdate", nameof(RechargeIL));
            Patch(harmony, typeof(CharacterBody), "RecalculateStats", nameof(StatsIL));
            Patch(harmony, typeof(GlobalEventManager), "OnCharacterHitGroundServer", nameof(FallIL));
            int healingPatches = 0;
            // Each row is a type name followed by one or more method names on that type.
            string[][] nativeHealers = [
                ["RoR2.HealthComponent", "HealFraction"],
                ["RoR2.HealthComponent+RepeatHealComponent", "FixedUpdate", "AddReserve"],
                ["RoR2.HealingWard", "HealOccupants"], ["RoR2.HealthPickup", "OnTriggerStay"], ["RoR2.Projectile.ProjectileHealOwnerPercentage", "OnDamageInflictedServer"], ["RoR2.SeekerCycloneController", "FireReprieveAllyHealing"],
                ["PalmBlastProjectileController", "ApplyHealingToAlly"], ["EntityStates.Seeker.Meditate", "OnEnter"], ["EntityStates.VoidSurvivor.Vent.VentCorruption", "OnEnter"],
                ["EntityStates.Treebot.Weapon.FirePlantSonicBoom", "AddDebuff"], ["EntityStates.Treebot.ProliferationTeleport", "HandleHealingServer"], ["EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile", "HealPulse"],
                ["EntityStates.Toolbot.DroneProjectileHoverHeal", "HealOccupants"], ["EntityStates.Drone.Command.CommandHealShot+HealShotOrb", "Begin"], ["RoR2.DroneRepairMaster", "TickHealthRepairServer"]];
            foreach (var pair in nativeHealers)
            {
                // Healers are optional: a missing type or method is skipped and not counted.
                var type = typeof(CharacterBody).Assembly.GetType(pair[0]); if (type == null) continue;
                foreach (string name in pair.Skip(1))
                {
                    var method = RaldaLio.ReflectionTools.Method(type, name); if (method == null) continue;
                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ShieldMechanics), nameof(HealingIL))); healingPatches++;
                }
            }
            // ProcessHitEnemy and the mod's own survivor handlers are patched with the variant
            // that rewrites only fullHealth reads.
            Patch(harmony, typeof(GlobalEventManager), "ProcessHitEnemy", nameof(FullHealthHealingIL));
            // These types are looked up in this mod's assembly, not the game's.
            string[][] mainSurvivorHealers = [["Tweaks.Survivors.Acrid", "BeforeRegenerativeBuff"],
                                                                ["Tweaks.Survivors.REX", "BeforeHealOrb", "AfterRoot"],
                                                                ["Tweaks.Survivors.Captain", "UpdateSupport", "UpdateBeaconDaisy"]];
            foreach (var pair in mainSurvivorHealers)
            {
                var type = typeof(ShieldMechanics).Assembly.GetType(pair[0]); if (type == null) continue;
                foreach (string name in pair.Skip(1))
                {
                    var method = RaldaLio.ReflectionTools.Method(type, name); if (method == null) continue;
                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ShieldMechanics), nameof(FullHealthHealingIL))); healingPatches++;
                }
            }
            // Stats are recalculated so settings folded into them, such as curse and regeneration,
            // apply at once.
            Config.ConfigManager.EffectiveSettingsChanged += () =>
            {
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) if (body) body.RecalculateStats();
            };
            RaldaLio.Log.Info("Shield mechanics: shield gate, recharge, fall damage and curse hooks installed; " + healingPatches + " percentage-healing handlers patched.");
        }
        /// <summary>
        /// Throws MissingMethodException rather than skipping, unlike the optional healing patches.
        /// </summary>
        static void Patch(Harmony harmony, Type type, string name, string transpiler)
        {
            var method = RaldaLio.ReflectionTools.Method(type, name); if (method == null) throw new MissingMethodException(type.FullName, name);
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ShieldMechanics), transpiler));
        }
        /// <summary>
        /// Returns the damage that reaches health after shield. With gating, a hit on a positive
        /// shield spills nothing unless limiting is on and the damage exceeds shield × limit. With
        /// shield 100 and limit 3, 300 spills 0 and 301 spills 201. The negated &lt;= also treats
        /// NaN as exceeding the limit.
        /// </summary>
        internal static float SpillDamage(float damage, float shield, bool gates, bool limited = false, float limit = 3) =>
            gates && shield > 0 && !(limited && !(damage <= shield * limit)) ? 0f : damage - shield;
        internal static float HealingMaximum(float health, float shield, bool includes) => health + (includes ? shield : 0f);
        /// <summary>
        /// Gives the fraction of max shield restored per second: 3 seconds gives about 0.333, and
        /// the floor of 0.01 s caps the rate at 100.
        /// </summary>
        internal static float RechargeRate(float seconds) => 1f / Math.Max(0.01f, seconds);
        /// <summary>
        /// Takes the place of the damage-minus-shield subtraction, with the same two values on the
        /// stack; settings are read on every hit.
        /// </summary>
        static float GateSpill(float damage, float shield) => SpillDamage(damage, shield, Active && Config.ConfigManager.Get(gate), Config.ConfigManager.Get(limitGate), Config.ConfigManager.Get(gateLimit));
        /// <summary>
        /// Consumes the eligibility result already on the stack plus this HealthComponent, dropping
        /// protection for bodies that DisablesOneShotProtection flags.
        /// </summary>
        static bool GateBeforeOSP(bool eligible, HealthComponent health) => eligible && !DisablesOneShotProtection(health.body);
        /// <summary>
        /// Replaces the outOfDanger check with the configured delay; when inactive it keeps the
        /// original check.
        /// </summary>
        static bool ShieldReady(CharacterBody body) => !Active ? body.outOfDanger : (float)dangerTimer.GetValue(body) >= Config.ConfigManager.Get(delay);
        /// <summary>
        /// Falls back to the game's constant 0.5 when inactive.
        /// </summary>
        static float Rate() => Active ? RechargeRate(Config.ConfigManager.Get(replenish)) : 0.5f;
        /// <summary>
        /// Passing 1 as the divisor leaves max shield uncursed.
        /// </summary>
        static float CurseDivisor(float value) => ShieldIsCurseReduced ? value : 1f;
        static float HealingHealth(HealthComponent health) => HealingMaximum(health.fullHealth, health.fullShield, Active && Config.ConfigManager.Get(healing));
        static float HealingBody(CharacterBody body) => HealingMaximum(body.maxHealth, body.maxShield, Active && Config.ConfigManager.Get(healing));
        static float FallHealth(CharacterBody body) => body.maxHealth + (Active && Config.ConfigManager.Get(fall) ? body.maxShield : 0);
        /// <summary>
        /// Rewrites damage processing so the shield subtraction goes through GateSpill and each
        /// one-shot-protection check passes through GateBeforeOSP.
        /// </summary>
        static IEnumerable<CodeInstruction> DamageIL(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.Select(c => new CodeInstruction(c)).ToList(); int gates = 0, osp = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var c = code[i];
                // The anchor is a sub whose second operand is the shield field, so the stack holds
                // damage then shield, matching GateSpill's parameters.
                if (c.opcode == System.Reflection.Emit.OpCodes.Sub && i >= 2 && code[i - 1].operand is System.Reflection.FieldInfo f && f.DeclaringType == typeof(HealthComponent) && f.Name == "shield")
                { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(GateSpill)); gates++; }
                yield return c;
                // The original call is yielded first so its bool result is on the stack before
                // this HealthComponent is loaded and GateBeforeOSP is called.
                if (c.operand is System.Reflection.MethodInfo m && (m.Name == "get_hasOneShotProtection" || (m.DeclaringType == typeof(OneShotProtection) && m.Name == "Eligible")))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(GateBeforeOSP)));
                    osp++;
                }
            }
            // As an iterator, this check runs only after every instruction has been read; any
            // count other than exactly one of each throws instead of applying a partial rewrite.
            if (gates != 1 || osp != 1) throw new InvalidOperationException("Shield gate anchors changed: spill=" + gates + ", OSP=" + osp);
        }
        static IEnumerable<CodeInstruction> RechargeIL(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.Select(c => new CodeInstruction(c)).ToList(); int ready = 0, rates = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var c = code[i];
                if (c.operand is System.Reflection.MethodInfo m && m.DeclaringType == typeof(CharacterBody) && m.Name == "get_outOfDanger")
                { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(ShieldReady)); ready++; }
                // Matches max shield times 0.5; the constant becomes a call to Rate, so the
                // product is the new per-second recharge.
                if (c.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && (float)c.operand == 0.5f && i > 0 && code[i - 1].operand is System.Reflection.MethodInfo getter && getter.Name == "get_maxShield")
                { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(Rate)); rates++; }
                yield return c;
            }
            if (ready != 1 || rates != 1) throw new InvalidOperationException("Shield recharge anchors changed: delay=" + ready + ", rate=" + rates);
        }
        /// <summary>
        /// Rewrites stat calculation: it scales regeneration built from max health by HealingBody
        /// and routes the shield curse divisor through CurseDivisor.
        /// </summary>
        static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.Select(c => new CodeInstruction(c)).ToList(); bool regen = false, regenDone = false; int curses = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var c = code[i];
                if (c.operand is System.Reflection.MethodInfo m)
                {
                    // The rewrite window runs from the first max-shield store to the first regen
                    // store.
                    if (m.Name == "set_maxShield" && !regenDone) regen = true;
                    if (m.Name == "set_regen") { regen = false; regenDone = true; }
                    // Only max-health reads that have a member ending in CrocoRegen or
                    // HealNovaRegen among the previous 12 instructions are replaced.
                    if (regen && m.Name == "get_maxHealth" && m.DeclaringType == typeof(CharacterBody) &&
                        code.Skip(Math.Max(0, i - 12)).Take(Math.Min(12, i)).Any(previous => previous.operand is System.Reflection.MemberInfo previousMember && (previousMember.Name.EndsWith("CrocoRegen", StringComparison.Ordinal) || previousMember.Name.EndsWith("HealNovaRegen", StringComparison.Ordinal))))
                    { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(HealingBody)); }
                }
                yield return c;
                // CurseDivisor is inserted between the penalty getter and the division, so the
                // divide uses its result.
                if (c.operand is System.Reflection.MethodInfo curseGetter && curseGetter.Name == "get_cursePenalty" && i + 2 < code.Count && code[i + 1].opcode == System.Reflection.Emit.OpCodes.Div && code[i + 2].operand is System.Reflection.MethodInfo setter && setter.Name == "set_maxShield")
                { yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(CurseDivisor))); curses++; }
            }
            // Only the curse anchor is counted; the regeneration replacements may match any number
            // of times.
            if (curses != 1) throw new InvalidOperationException("Shield curse anchor changed: " + curses);
        }
        /// <summary>
        /// Swaps the single max-health read in fall damage for FallHealth, and throws unless
        /// exactly one is found.
        /// </summary>
        static IEnumerable<CodeInstruction> FallIL(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0; foreach (var original in instructions)
            {
                var c = new CodeInstruction(original);
                if (c.operand is System.Reflection.MethodInfo m && m.DeclaringType == typeof(CharacterBody) && m.Name == "get_maxHealth")
                { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(FallHealth)); count++; }
                yield return c;
            }
            if (count != 1) throw new InvalidOperationException("Fall damage health anchor changed: " + count);
        }
        static IEnumerable<CodeInstruction> HealingIL(IEnumerable<CodeInstruction> instructions) => RewriteHealing(instructions, true);
        static IEnumerable<CodeInstruction> FullHealthHealingIL(IEnumerable<CodeInstruction> instructions) => RewriteHealing(instructions, false);
        /// <summary>
        /// Replaces fullHealth reads with HealingHealth and, when bodyHealth is true, max-health
        /// reads with HealingBody. Matches are not counted, so a method with none stays unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> RewriteHealing(IEnumerable<CodeInstruction> instructions, bool bodyHealth)
        {
            foreach (var original in instructions)
            {
                var c = new CodeInstruction(original);
                if (c.operand is System.Reflection.MethodInfo m && m.DeclaringType == typeof(HealthComponent) && m.Name == "get_fullHealth")
                { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(HealingHealth)); }
                else if (bodyHealth && c.operand is System.Reflection.MethodInfo b && b.DeclaringType == typeof(CharacterBody) && b.Name == "get_maxHealth")
                { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = RaldaLio.ReflectionTools.Method(typeof(ShieldMechanics), nameof(HealingBody)); }
                yield return c;
            }
        }
    }
}
