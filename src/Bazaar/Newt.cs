/*
 * Reworks the Bazaar shopkeeper. Init binds config entries and uses Harmony to patch stat
 * recalculation, damage processing, health fixed updates, portal exits and the KickFromShop state,
 * plus the karma manager's trigger flip when reflection finds it. The stat patches override Newt's
 * base health, per-level health and armor, then set regen as a percentage of max health. The
 * damage and fixed-update patches work as a pair to suppress that regen for a delay after any hit
 * that lowered durability. A death seen after damage marks the stage as defeated and tries to
 * complete the Bazaar karma trigger directly. Meanwhile the flip prefix blocks the game's own flip
 * of that trigger unless the grantingKarma flag marks this class's call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Bazaar
{
    internal static class Newt
    {
        private const string Section = "Bazaar - 01 Newt";
        private const string HarmonyId = "quameTia.sybeVia.Bazaar.Newt";
        private const string DialogueColor = "#c6d5ff";
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> enableDialogue;
        private static ConfigEntry<bool> preventKick;
        private static ConfigEntry<float> health, healthPerLevel, regenerationPercent, armor, regenerationDelay;
        private static ConfigEntry<bool> karmaOnKill, karmaOncePerVisit;
        /// <summary>
        /// Identifies the visit the karma flags below belong to. RefreshVisit resets the flags
        /// whenever Stage.instance is no longer this stage.
        /// </summary>
        private static Stage karmaVisitStage;
        /// <summary>
        /// grantingKarma is true only while TryAwardKarmaOnDeath invokes MarkAsCompleted, which is
        /// how BeforeKarmaFlipped tells this class's own completion from the game's.
        /// </summary>
        private static bool karmaAwardedThisVisit, grantingKarma;
        /// <summary>
        /// Limits the "expected exactly one trigger" warning to one per visit, because the lookup
        /// repeats on every death.
        /// </summary>
        private static bool loggedMissingTrigger;
        /// <summary>
        /// Set on Newt's first death in a stage. From then on CanSpeak is false for the rest of
        /// that stage, so Newt stays silent after being killed.
        /// </summary>
        private static Stage defeatedStage;
        private static readonly System.Random dialogueRandom = new System.Random();
        private static readonly string[] arrivalLines = new[] {
            "New shapes. Good good. Come closer.",
            "Between times now. Look around. Look look.",
            "You found the blue. Good. See what grows here.",
            "Come in, come in. Blue moon has things for you."};
        private static readonly string[] departureLines = new[] {
            "Go go. See what shape comes next.",
            "Time takes you again. Good good.",
            "Back through. Bring me a strange shape next time.",
            "Away now. Door remembers your shape."};
        private static readonly string[] unlockLines = new[] {
            "Yes yes. That will grow both ways. Both ways.",
            "More growth. Good good good.",
            "Good growth. Will grow both ways. Both!",
            "Little moon. Big growth. Good good.",
            "Was shut. Now open. See how it grows."};
        private static readonly string[] lunarPurchaseLines = new[] {
            "That went badly. Badly last shape. But try again.",
            "Good choice. Good good.",
            "Shape is louder. Loud.",
            "Strange choice. Strange shape.",
            "Your shape narrow. Will be back soon.",
            "Will remember this shape.",
            "More shaped. Shaped like Nomad.",
            "Shaped like Providence. Shape?",
            "Small moon. Heavy shape. Hold it close.",
            "Fits your shape. For now. For now.",
            "Grows on you. See what grows."};
        private static readonly string[] defeatLines = new[] {
            "Again again. Everytime.",
            "Reshape. Out of forever.",
            "Bad bad. Do not bother.",
            "Bad. Will reshape into forget.",
            "Will narrow your shape. Bad.",
            "Stop stop. Bad bad."};
        private static Type karmaManagerType, karmaTriggerType;
        private static FieldInfo runTriggersField, karmaDefField, karmaIdentifierField;
        private static MethodInfo karmaEnabledMethod, karmaCompleteMethod;
        private static PropertyInfo karmaInstanceProperty, karmaActiveProperty;
        private static Harmony harmony;
        /// <summary>
        /// Keyed weakly on HealthComponent, so a tracker goes away with its component.
        /// GetOrCreateValue builds a fresh tracker on first use.
        /// </summary>
        private readonly static ConditionalWeakTable<HealthComponent, DamageTracker> damageTrackers = new ConditionalWeakTable<HealthComponent, DamageTracker>();

        private sealed class DamageTracker
        {
            /// <summary>
            /// Negative infinity makes fixedTime minus this value infinite, so a Newt that has
            /// never been hit always passes the regen delay check.
            /// </summary>
            internal float lastDamageTime = float.NegativeInfinity;
        }

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section, "Enabled", true, "Enable Newt Tweaks.");
            enableDialogue = ConfigManager.BindBool(Section, "Enable Newt Dialogue", true, "Let Newt speak in chat on arrival, purchases, unlocks, defeat, and portal departures. Vanilla: off.");
            preventKick = ConfigManager.BindBool(Section, "Newt Never Kicks Players Out", true, "Prevents Newt from expelling players after taking damage.");
            karmaOnKill = ConfigManager.BindBool(Section, "Award Bazaar Karma When Newt Dies", true, "Changed the Bazaar expulsion karma trigger from angering Newt to killing him.");
            karmaOncePerVisit = ConfigManager.BindBool(Section, "Karma Once Per Bazaar Visit", true, "When enabled, Newt can award the karma trigger only once per Bazaar visit.");
            health = ConfigManager.Bind(Section, "Base Health", 2000000f, "Maximum health at level 1. Default: 2000000 (4x vanilla). Vanilla: 500000.");
            healthPerLevel = ConfigManager.Bind(Section, "Health Per Level", 500000f, "Additional maximum health per level. Default: 500000. Vanilla: 150000.");
            regenerationPercent = ConfigManager.Bind(Section, "Max Health Regeneration Per Second (%)", 10f, "Percentage of Newt's calculated maximum health restored each second. Default: 10. Set to 0 to disable regeneration.");
            regenerationDelay = ConfigManager.Bind(Section, "Regeneration Delay After Damage (Seconds)", 3f, "Newt only regenerates after this many seconds without taking damage. Further hits reset the delay. Default: 3. Set to 0 for immediate regeneration.");
            armor = ConfigManager.Bind(Section, "Armor", 0f, "Newt's base armour. Default: 0. Vanilla: 100.");
            // The greeting is driven by the stage-start event rather than a patch. DialogueEnabled
            // is still checked per stage, so config changes take effect at the next stage.
            Stage.onStageStartGlobal += OnStageStart;

            var hookStopwatch = System.Diagnostics.Stopwatch.StartNew();
            harmony = new Harmony(HarmonyId);
            harmony.Patch(ReflectionTools.Method(typeof(SceneExitController), "Begin"),
                prefix: new HarmonyMethod(typeof(Newt), nameof(BeforePortalBegin)),
                postfix: new HarmonyMethod(typeof(Newt), nameof(AfterPortalBegin)));
            // Throws and aborts the rest of Init when RecalculateStats is missing, so none of the
            // later patches get installed.
            var recalculate = ReflectionTools.Method(typeof(CharacterBody), "RecalculateStats") ?? throw new MissingMethodException("CharacterBody.RecalculateStats");
            harmony.Patch(recalculate, prefix: new HarmonyMethod(typeof(Newt), nameof(BeforeRecalculateStats)), postfix: new HarmonyMethod(typeof(Newt), nameof(AfterRecalculateStats)));
            var takeDamageProcess = ReflectionTools.Method(typeof(HealthComponent), "TakeDamageProcess");
            var serverFixedUpdate = ReflectionTools.Method(typeof(HealthComponent), "ServerFixedUpdate");
            // Both methods are needed because regen suppression records hits in one and zeroes
            // regen around the other. Patching only one would either never suppress regen or never
            // see damage.
            if (takeDamageProcess == null || serverFixedUpdate == null)
                throw new MissingMethodException("Newt regen delay requires HealthComponent.TakeDamageProcess and ServerFixedUpdate.");
            harmony.Patch(takeDamageProcess, prefix: new HarmonyMethod(typeof(Newt), nameof(BeforeDamage)),
                postfix: new HarmonyMethod(typeof(Newt), nameof(AfterDamage)));
            harmony.Patch(serverFixedUpdate, prefix: new HarmonyMethod(typeof(Newt), nameof(BeforeHealthUpdate)),
                postfix: new HarmonyMethod(typeof(Newt), nameof(AfterHealthUpdate)));
            // Runs after harmony is created, because the karma flip prefix is patched through the
            // same instance.
            InstallKarmaHook();
            Log.Info($"[Startup] Newt stat, damage and karma hooks: {hookStopwatch.Elapsed.TotalMilliseconds:F0} ms.");

            var kickStopwatch = System.Diagnostics.Stopwatch.StartNew();
            int kickHooks = 0;
            var entityStatesAssembly = typeof(EntityState).Assembly;
            // Looks the state up by full name first. The full assembly scan below runs only when
            // that lookup fails.
            var kickState = entityStatesAssembly.GetType("EntityStates.NewtMonster.KickFromShop", throwOnError: false);
            IEnumerable<Type> exactKickStates;
            if (kickState != null)
                exactKickStates = new[] { kickState };
            else
            {
                try { exactKickStates = entityStatesAssembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { exactKickStates = ex.Types.Where(t => t != null); }
            }
            foreach (var candidateState in exactKickStates)
            {
                // Any namespace is accepted, but the name must match exactly, the type must derive
                // from EntityState, and the type must declare OnEnter itself, so inherited OnEnter
                // methods are not patched.
                if (candidateState == null ||
                    !candidateState.Name.Equals("KickFromShop", StringComparison.Ordinal))
                    continue;
                if (!typeof(EntityState).IsAssignableFrom(candidateState)) continue;
                var onEnter = ReflectionTools.DeclaredMethod(candidateState, "OnEnter");
                if (onEnter == null) continue;
                harmony.Patch(onEnter, prefix: new HarmonyMethod(typeof(Newt), nameof(BeforeKickFromShop)));
                kickHooks++;
            }
            Log.Info($"[Startup] Newt kick-state discovery and patch: {kickStopwatch.Elapsed.TotalMilliseconds:F0} ms.");
            // A zero count only disables kick prevention. The stat, damage and karma hooks above
            // are already installed.
            if (kickHooks == 0)
                Log.Warning("Newt: KickFromShop state not found; kick prevention is not active on this build.");
            else
                Log.Info($"Newt: hooked {kickHooks} KickFromShop state(s).");
        }

        private static bool IsNewt(CharacterBody body)
        {
            if (body == null) return false;
            // Matching is a case-insensitive prefix on the GameObject name. For example,
            // "ShopkeeperBody(Clone)" counts as Newt.
            string name = body.name;
            return name != null && name.StartsWith("ShopkeeperBody", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The null check on enabled keeps this false if it is read before Init has bound the
        /// config.
        /// </summary>
        private static bool DialogueEnabled => NetworkServer.active &&
            enabled != null && ConfigManager.Get(enabled) && ConfigManager.Get(enableDialogue) && BazaarSpawnHelper.InBazaar();
        private static bool CanSpeak => DialogueEnabled && Stage.instance && defeatedStage != Stage.instance;
        /// <summary>
        /// Whether to speak is captured before Begin runs, because Begin can change isRunning. Only
        /// an exit that was not already running, and that comes from a controller under a
        /// GenericInteraction, qualifies.
        /// </summary>
        private static void BeforePortalBegin(SceneExitController __instance, out bool __state) =>
            __state = CanSpeak && !SceneExitController.isRunning && __instance.GetComponentInParent<GenericInteraction>();
        private static void AfterPortalBegin(bool __state)
        {
            // The postfix speaks only if Begin actually started the exit. A Begin call that leaves
            // isRunning false produces no departure line.
            if (__state && SceneExitController.isRunning) Speak(departureLines);
        }
        private static void OnStageStart(Stage stage) { if (stage && DialogueEnabled) stage.StartCoroutine(GreetOnArrival(stage)); }
        /// <summary>
        /// Polls every 0.25 real-time seconds until a living Newt and a living player-controlled
        /// body are both in this stage's scene, then speaks once. It gives up quietly if the stage
        /// is replaced or speaking is switched off.
        /// </summary>
        private static IEnumerator GreetOnArrival(Stage stage)
        {
            var wait = new WaitForSecondsRealtime(0.25f);
            Scene scene = stage.gameObject.scene;
            while (stage && Stage.instance == stage && CanSpeak)
            {
                bool newtReady = false, playerReady = false;
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                {
                    // Bodies from other scenes or with dead or missing health components are
                    // ignored, so a corpse or a body from a leftover scene cannot trigger the
                    // greeting.
                    if (!body || body.gameObject.scene != scene || !body.healthComponent || !body.healthComponent.alive) continue;
                    newtReady |= IsNewt(body);
                    playerReady |= body.isPlayerControlled;
                }
                if (newtReady && playerReady) { Speak(arrivalLines); yield break; }
                yield return wait;
            }
        }
        internal static void CommentOnUnlock() { if (CanSpeak) Speak(unlockLines); }
        internal static void CommentOnLunarPurchase(int? purchasesUntilRerollsStop = null)
        {
            // The rerolls countdown below is sent even when Newt cannot speak. In that case it is
            // labelled "[Lunar Shop]" instead of "Newt:".
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar()) return;
            bool speaking = CanSpeak;
            if (speaking) Speak(lunarPurchaseLines);
            if (purchasesUntilRerollsStop.HasValue)
            {
                int remaining = purchasesUntilRerollsStop.Value;
                // Examples: remaining 0 gives "No more rerolls this visit.", remaining 1 gives "1
                // lunar purchase remaining…", and remaining 3 gives "3 lunar purchases
                // remaining…".
                string text = remaining == 0
                    ? "No more rerolls this visit."
                    : $"{remaining} lunar purchase{(remaining == 1 ? "" : "s")} remaining before rerolls stop.";
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"<color={DialogueColor}>{(speaking ? "Newt:" : "[Lunar Shop]")} {text}</color>"
                });
            }
        }
        /// <summary>
        /// Picks a line uniformly at random and broadcasts it without checks of its own, so each
        /// caller must gate it with CanSpeak. An empty array would make Next throw.
        /// </summary>
        private static void Speak(string[] lines)
        {
            string text = lines[dialogueRandom.Next(lines.Length)];
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color={DialogueColor}><size=120%>Newt: {text}</size></color>"
            });
        }

        /// <summary>
        /// Writes Newt's base fields before the game recalculates, so the computed max health and
        /// armor use them. Base health is floored at 1 and per-level health at 0, while armor is
        /// taken as configured, negatives included.
        /// </summary>
        private static void BeforeRecalculateStats(CharacterBody __instance)
        {
            if (!ConfigManager.Get(enabled) || !IsNewt(__instance)) return;
            __instance.baseMaxHealth = Mathf.Max(1f, ConfigManager.Get(health));
            __instance.levelMaxHealth = Mathf.Max(0f, ConfigManager.Get(healthPerLevel));
            __instance.baseArmor = ConfigManager.Get(armor);
        }

        /// <summary>
        /// Runs after maxHealth is known. For example, a maxHealth of 2,500,000 at 10% gives a
        /// regen of 250,000 per second. Negative rates clamp to 0, which leaves Newt with no regen.
        /// </summary>
        private static void AfterRecalculateStats(CharacterBody __instance)
        {
            if (!ConfigManager.Get(enabled) || !IsNewt(__instance)) return;
            float rate = Mathf.Max(0f, ConfigManager.Get(regenerationPercent));
            __instance.regen = Mathf.Max(0f, __instance.maxHealth) * (rate / 100f);
        }

        /// <summary>
        /// Shield and barrier are counted too, so a hit that only removes barrier still counts as
        /// damage for the regen delay.
        /// </summary>
        private static float RemainingDurability(HealthComponent hc)
        {
            return hc.health + hc.shield + hc.barrier;
        }

        /// <summary>
        /// A value of -1 marks a call that is not being tracked: a client, tweaks disabled, or a
        /// body that is not Newt. AfterDamage relies on this sentinel in place of its own IsNewt
        /// check.
        /// </summary>
        private static void BeforeDamage(HealthComponent __instance, out float __state)
        {
            __state = NetworkServer.active && ConfigManager.Get(enabled) && IsNewt(__instance.body)
                ? RemainingDurability(__instance)
                : -1f;
        }

        private static void AfterDamage(HealthComponent __instance, float __state)
        {
            if (__state < 0f || !NetworkServer.active || !ConfigManager.Get(enabled)) return;
            // The 0.001 tolerance ignores float noise. For example, a drop from 1000 to 999.9995
            // does not reset the timer, while a drop to 999 does.
            if (RemainingDurability(__instance) < __state - 0.001f)
                damageTrackers.GetOrCreateValue(__instance).lastDamageTime = Time.fixedTime;
            // Only the first death on a stage speaks and sets defeatedStage. Karma is attempted on
            // every death, and the once-per-visit rule inside TryAwardKarmaOnDeath limits repeats.
            if (__instance.health <= 0f)
            {
                if (Stage.instance && BazaarSpawnHelper.InBazaar() && defeatedStage != Stage.instance)
                {
                    if (CanSpeak) Speak(defeatLines);
                    defeatedStage = Stage.instance;
                }
                TryAwardKarmaOnDeath();
            }
        }

        /// <summary>
        /// NaN means regen was left alone, which tells AfterHealthUpdate there is nothing to
        /// restore.
        /// </summary>
        private static void BeforeHealthUpdate(HealthComponent __instance, out float __state)
        {
            __state = float.NaN;
            if (!NetworkServer.active || !ConfigManager.Get(enabled) || !IsNewt(__instance.body)) return;
            float delay = Mathf.Max(0f, ConfigManager.Get(regenerationDelay));
            if (delay <= 0f) return;
            DamageTracker tracker = damageTrackers.GetOrCreateValue(__instance);
            // For example, with a delay of 3 and a last hit at fixedTime 10, an update at 12
            // zeroes regen because 2 is less than 3. An update at 13 lets it through.
            if (Time.fixedTime - tracker.lastDamageTime >= delay) return;
            CharacterBody body = __instance.body;
            // Regen is zeroed only for the duration of ServerFixedUpdate and restored in the
            // postfix, so stat readers outside this call still see the full value.
            __state = body.regen;
            body.regen = 0f;
        }

        private static void AfterHealthUpdate(HealthComponent __instance, float __state)
        {
            if (!float.IsNaN(__state) && __instance.body != null) __instance.body.regen = __state;
        }

        private static bool BeforeKickFromShop(EntityState __instance)
        {
            if (!NetworkServer.active || !ConfigManager.Get(enabled) || !ConfigManager.Get(preventKick)) return true;
            // Returning false skips the original OnEnter. Queuing the machine's main state keeps
            // Newt from staying in the kick state without running it.
            if (__instance.outer != null) __instance.outer.SetNextStateToMain();
            return false;
        }

        /// <summary>
        /// A visit is identified by the current Stage object. Calls within the same stage keep the
        /// awarded flag and the logged-warning flag.
        /// </summary>
        private static void RefreshVisit()
        {
            Stage stage = Stage.instance;
            if (stage == karmaVisitStage) return;
            karmaVisitStage = stage;
            karmaAwardedThisVisit = false;
            loggedMissingTrigger = false;
        }

        /// <summary>
        /// Every karma member is found by name through reflection. If any required one is missing,
        /// only karma relocation is skipped. IsKarmaEnabled and active are optional and are
        /// null-checked where they are used.
        /// </summary>
        private static void InstallKarmaHook()
        {
            karmaManagerType = ReflectionTools.TypeByName("RoR2.KarmaManager");
            karmaTriggerType = ReflectionTools.TypeByName("RoR2.Karma.BaseKarmaTrigger");
            var defType = ReflectionTools.TypeByName("RoR2.KarmaTriggerDef");
            if (karmaManagerType == null || karmaTriggerType == null || defType == null)
            {
                Log.Warning("Newt: karma types not present at runtime; karma relocation disabled (other Newt tweaks remain active).");
                return;
            }

            runTriggersField = ReflectionTools.Field(karmaManagerType, "runTriggers");
            karmaInstanceProperty = ReflectionTools.Property(karmaManagerType, "instance");
            karmaEnabledMethod = ReflectionTools.Method(karmaManagerType, "IsKarmaEnabled");
            karmaCompleteMethod = ReflectionTools.Method(karmaTriggerType, "MarkAsCompleted");
            karmaActiveProperty = ReflectionTools.Property(karmaTriggerType, "active");
            karmaDefField = ReflectionTools.Field(karmaTriggerType, "karmaTriggerDef");
            karmaIdentifierField = ReflectionTools.Field(defType, "identifier");
            var onFlip = ReflectionTools.Method(karmaManagerType, "OnKarmaTriggerFlipped");
            if (onFlip == null || runTriggersField == null || karmaCompleteMethod == null ||
                karmaInstanceProperty == null || karmaDefField == null || karmaIdentifierField == null)
            {
                Log.Warning("Newt: some karma members are unavailable; karma relocation disabled.");
                return;
            }
            harmony.Patch(onFlip, prefix: new HarmonyMethod(typeof(Newt), nameof(BeforeKarmaFlipped)));
            Log.Info("Newt: karma trigger interception installed.");
        }

        /// <summary>
        /// Reads the trigger's karmaTriggerDef.identifier, and returns null if the def, the field
        /// or the identifier is missing.
        /// </summary>
        private static string KarmaId(object trigger)
        {
            if (trigger == null || karmaDefField == null || karmaIdentifierField == null) return null;
            object def = karmaDefField.GetValue(trigger);
            return def == null ? null : karmaIdentifierField.GetValue(def) as string;
        }

        private static bool IsBazaarKarmaTrigger(object trigger)
        {
            if (trigger == null) return false;
            return HasBazaarName(KarmaId(trigger)) || HasBazaarName(trigger.GetType().Name);
        }

        /// <summary>
        /// Case-insensitive substring match. For example, an identifier or class name containing
        /// "Bazaar", "Newt" or "Shopkeeper" counts.
        /// </summary>
        private static bool HasBazaarName(string value)
        {
            return !string.IsNullOrEmpty(value) && (value.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("newt", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("shopkeeper", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// __0 is the flipped trigger, which is the first argument of OnKarmaTriggerFlipped. Bazaar
        /// triggers are always blocked unless this class is completing them itself, and even then a
        /// second award in the same visit is blocked when once-per-visit is on.
        /// </summary>
        private static bool BeforeKarmaFlipped(object __0)
        {
            if (!NetworkServer.active || !ConfigManager.Get(enabled) || !ConfigManager.Get(karmaOnKill)) return true;
            if (!IsBazaarKarmaTrigger(__0)) return true; // unrelated karma: unchanged
            RefreshVisit();
            // karmaAwardedThisVisit is set only after MarkAsCompleted returns, so during the first
            // grant it is still false and the flip passes.
            if (grantingKarma) return !ConfigManager.Get(karmaOncePerVisit) || !karmaAwardedThisVisit;
            return false;
        }

        private static void TryAwardKarmaOnDeath()
        {
            if (!NetworkServer.active || !ConfigManager.Get(enabled) || !ConfigManager.Get(karmaOnKill)) return;
            RefreshVisit();
            // This is checked before touching the karma manager, so repeat deaths within one visit
            // cost nothing.
            if (ConfigManager.Get(karmaOncePerVisit) && karmaAwardedThisVisit) return;
            if (karmaInstanceProperty == null || runTriggersField == null ||
                karmaCompleteMethod == null) return;
            try
            {
                object manager = karmaInstanceProperty.GetValue(null, null);
                if (manager == null) return;
                if (karmaEnabledMethod != null && !(bool)karmaEnabledMethod.Invoke(manager, null)) return;
                var triggers = runTriggersField.GetValue(manager) as System.Collections.IEnumerable;
                if (triggers == null) return;
                object found = null;
                int count = 0;
                var candidates = new System.Collections.Generic.List<string>();
                foreach (var trigger in triggers)
                {
                    if (trigger == null) continue;
                    candidates.Add((KarmaId(trigger) ?? "(none)") + " [" + trigger.GetType().Name + "]");
                    if (!IsBazaarKarmaTrigger(trigger)) continue;
                    found = trigger;
                    count++;
                }
                // Zero matches or several matches both award nothing. Guessing between multiple
                // Bazaar-like triggers could complete the wrong one.
                if (count != 1)
                {
                    if (!loggedMissingTrigger)
                    {
                        loggedMissingTrigger = true;
                        Log.Warning("Newt: expected exactly one Bazaar karma trigger, found " + count +
                            ". No karma awarded. Available triggers: " + string.Join(", ", candidates.ToArray()));
                    }
                    return;
                }
                // Inactive triggers are left alone. When the active property could not be found,
                // the trigger is treated as active.
                if (karmaActiveProperty != null && !(bool)karmaActiveProperty.GetValue(found, null)) return;
                grantingKarma = true;
                try { karmaCompleteMethod.Invoke(found, null); karmaAwardedThisVisit = true; Log.Info("Newt: completed the existing Bazaar karma trigger on defeat."); }
                finally { grantingKarma = false; }
            }
            catch (Exception ex) { Log.Warning("Newt: karma completion failed: " + ex); }
        }
    }
}
