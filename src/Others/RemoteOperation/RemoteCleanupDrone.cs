/*
 * Turns a remotely operated Cleanup Drone into a four-ability craft. The native vacuum primary is
 * retuned through Harmony patches, and three abilities are added on their own state machines: a
 * scrap-firing secondary, a cone blast with backward recoil, and an execute-and-process special.
 * Bind must run first; Register builds the skill definitions and Refresh their text,
 * RegisterProjectiles clones a projectile into the content pack, and Install does nothing unless
 * Register has built the skills. Each drone carries a CleanupResources component that the states
 * and patches share: it holds the vacuuming and processing flags read by the stat and
 * skill-availability patches, queues deferred kill processing, and turns recycled kills into stock
 * refunds, since the secondary and utility have no recharge of their own. Pickups and damage are
 * created only on the server, while timers, movement and firing run on the authority.
 */
using System; using System.Collections.Generic; using RoR2; using RoR2.Projectile; using RoR2.Skills; using UnityEngine; using UnityEngine.Networking;
namespace Tweaks.Others.RemoteOperation {
    internal static class RemoteCleanupDrone {
        /// <summary>
        /// Names of the entity state machines each skill runs on. Vacuum and Cancel Vacuum share
        /// one, so activating the cancel skill replaces the running Vacuum state and triggers its
        /// exit logic.
        /// </summary>
        const string VacuumMachine = "MELREVEXRemoteCleanupVacuum";
        const string CannonMachine = "MELREVEXRemoteCleanupCannon";
        const string BoostMachine = "MELREVEXRemoteCleanupBoost";
        const string MassMachine = "MELREVEXRemoteCleanupMass";
        /// <summary>
        /// Bound by Bind. Every method that reads .Value on these assumes Bind has already run, and
        /// the master switch gates Register, RegisterProjectiles and Install.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<bool> enabled, vacuumOn, cannonOn, boostOn, massOn;
        /// <summary>
        /// Float settings are read through F, which clamps negatives to zero; percentage settings
        /// are divided by 100 where they are used.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<float> vacuumDps, vacuumRadius, vacuumPull, vacuumSlow, vacuumSpeedPenalty, vacuumMaxDuration, vacuumMinCooldown, vacuumMaxCooldown, vacuumProc, vacuumTrashRecovery, vacuumBoostRecovery;
        static BepInEx.Configuration.ConfigEntry<float> cannonDirect, cannonBlast, cannonRadius, cannonSpeed, cannonInterval, cannonSpread, cannonDirectProc, cannonBlastProc, boostLaunchSpeed, boostKnockback, boostDamage, boostRange, boostHalfAngle, boostProc;
        static BepInEx.Configuration.ConfigEntry<float> massThreshold, massRange, massCapture, massFailedCooldown, massCooldown, massBaseProcess, massHealthDivisor, massMaxProcess, massSpeedPenalty, smallThreshold, mediumThreshold, largeThreshold;
        /// <summary>
        /// Integer settings are read through I, which also clamps negatives to zero, so a negative
        /// stock or pickup count behaves as zero.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<int> cannonCount, cannonStarting, boostStarting, smallGold, smallHeal, smallAmmo, mediumGold, mediumHeal, mediumAmmo, largeGold, largeHeal, largeAmmo, hugeGold, hugeHeal, hugeAmmo;
        static BepInEx.Configuration.ConfigEntry<float> smallBoost, mediumBoost, largeBoost, hugeBoost;
        /// <summary>
        /// Skill definitions created by Register; Refresh and Install treat a null primary as a
        /// sign that Register did not run.
        /// </summary>
        static SkillDef primary, vacuumCancel, secondary, utility, special;
        /// <summary>
        /// Projectile clone built by RegisterProjectiles and added to the content pack.
        /// </summary>
        static GameObject cannonPrefab;
        /// <summary>
        /// Slow debuff created in Register; the speed change it causes is applied in AfterStats,
        /// not by the buff definition itself.
        /// </summary>
        static BuffDef vacuumSlowBuff;
        /// <summary>
        /// Suck effect taken from the first native Cleanup state seen, by either NativeVacuumEnter
        /// or MassRecycling.OnEnter, and reused for the capture effect.
        /// </summary>
        static GameObject nativeRecyclingSuckEffect;
        /// <summary>
        /// Set once the Harmony patches are applied. The patches are process-wide, so later Install
        /// calls for other prefabs must not patch again.
        /// </summary>
        static bool hooked;
        /// <summary>
        /// Impact effect of the Drifter projectile, cached by DrifterTrashVisual or by the first
        /// explosion that resolves it.
        /// </summary>
        static GameObject drifterImpactVisual;
        /// <summary>
        /// Cached procedurally drawn sprites; each Make method returns the cached one after the
        /// first build.
        /// </summary>
        static Sprite trashCannonIcon, recyclingIcon;
        /// <summary>
        /// Handle to the native Cleanup state's private processTimer. It is null if that member is
        /// absent, in which case the regular progress bar falls back to a full bar.
        /// </summary>
        static System.Reflection.FieldInfo nativeProcessTimerField = HarmonyLib.AccessTools.Field(typeof(EntityStates.Drone.Cleanup), "processTimer");
        /// <summary>
        /// HUD colours: the lockout pair draws the Mass Recycling bar and the shared bar backing,
        /// and the regular fill draws the queued-kill processing bar.
        /// </summary>
        static readonly Color lockoutFillColour = new Color(0.39f, 0.77f, 0.95f, 0.94f), lockoutBackColour = new Color(0.05f, 0.10f, 0.13f, 0.78f), regularFillColour = new Color(0.98f, 0.69f, 0.27f, 0.95f);
        /// <summary>
        /// Swaps a projectile's own visuals for a copy of the Drifter projectile's Ring child and
        /// Light, retrying until the Drifter prefab can be found.
        /// </summary>
        sealed class DrifterTrashVisual : MonoBehaviour {
            bool installed; float nextAttempt;
            void Start() { InstallIfReady(); }
            /// <summary>
            /// Stops polling once installed; otherwise it waits for nextAttempt, so the prefab
            /// lookup runs at most four times a second.
            /// </summary>
            void Update() { if (installed || Time.time < nextAttempt) return; InstallIfReady(); }
            void InstallIfReady() {
                // Set before any early return, so a failed lookup also waits a quarter second
                // before the next try.
                nextAttempt = Time.time + 0.25f;
                GameObject donor = FindDrifterJunkProjectile();
                if (!donor) return;
                Transform ring = donor.transform.Find("Ring");
                // Without a Ring child nothing is changed and the install is tried again later.
                if (!ring) { RaldaLio.Log.Warning("Cleanup Trash Cannon: Drifter prefab has no Ring child; visual installation deferred."); return; }
                // Everything already on this object is hidden and cleared before the ring is
                // added, so the inherited visuals are not drawn alongside it.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) if (r) r.enabled = false;
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) if (p) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Parented without keeping world position, then the local transform is copied, so
                // the ring sits relative to this projectile as it did on the donor.
                GameObject ringInstance = Instantiate(ring.gameObject, transform, false);
                ringInstance.name = "DrifterJunkBalletteRing"; ringInstance.transform.localPosition = ring.localPosition; ringInstance.transform.localRotation = ring.localRotation; ringInstance.transform.localScale = ring.localScale;
                // The clone's renderers and particles are switched on explicitly, so they show
                // even if the source ones were disabled.
                foreach (Renderer r in ringInstance.GetComponentsInChildren<Renderer>(true)) if (r) r.enabled = true;
                foreach (ParticleSystem p in ringInstance.GetComponentsInChildren<ParticleSystem>(true)) if (p) p.Play(true);
                // Copies the donor's light setting by setting onto this object; when the donor has
                // no light, none is added.
                Light sourceLight = donor.GetComponent<Light>();
                if (sourceLight) {
                    Light copy = gameObject.AddComponent<Light>();
                    copy.type = sourceLight.type; copy.color = sourceLight.color; copy.intensity = sourceLight.intensity; copy.range = sourceLight.range; copy.spotAngle = sourceLight.spotAngle; copy.shadows = sourceLight.shadows; copy.renderMode = sourceLight.renderMode; copy.enabled = sourceLight.enabled;
                }
                ProjectileImpactExplosion impact = donor.GetComponent<ProjectileImpactExplosion>();
                // Stores the impact effect in the static cache, so TrashProjectileImpact.Explode
                // can use it without its own lookup.
                if (impact && impact.impactEffect) drifterImpactVisual = impact.impactEffect;
                installed = true;
                RaldaLio.Log.Info("Cleanup Trash Cannon: installed Drifter Junk Ballette Ring + Light visuals; impact=" + (drifterImpactVisual ? drifterImpactVisual.name : "<unavailable>"));
            }
        }
        /// <summary>
        /// Per-drone component shared by the custom states, the Harmony patches and the HUD. It
        /// holds the vacuum and processing flags, a server-side queue of kills still to be turned
        /// into pickups, the starting-stock setup and the stock refund logic.
        /// </summary>
        public sealed class CleanupResources: MonoBehaviour {
            CharacterBody body;
            bool initialised;
            /// <summary>
            /// vacuuming and processing feed the movement penalties in AfterStats, and processing
            /// also blocks every skill in AfterAvailability. requestVacuumStop asks the native
            /// vacuum to end on its next FixedUpdate.
            /// </summary>
            internal bool vacuuming, processing, requestVacuumStop;
            /// <summary>
            /// Fraction from 1 to 0 shown in the lockout bar. MassRecycling drains it over capture
            /// and then over processing, and resets it to 1 on exit.
            /// </summary>
            internal float recyclingLockoutRemaining = 1f;
            /// <summary>
            /// Draws only on the instance the local player controls. A right-hand lockout bar
            /// appears while Mass Recycling runs, and a left-hand bar with a kill counter appears
            /// while vacuum kills are being processed.
            /// </summary>
            void OnGUI() {
                if (!body || !body.hasEffectiveAuthority) return;
                // Both bars are 8 by 76 pixels, vertically centred and placed 30 pixels either
                // side of screen centre.
                float height = 76f, width = 8f, y = Screen.height * 0.5f - height * 0.5f;
                if (processing) DrawProcessingBar(Screen.width * 0.5f + 30f, y, width, height, recyclingLockoutRemaining, lockoutFillColour);
                // Nothing is drawn on the left when no kill processing is active.
                if (!TryGetRegularProcessingProgress(out float regularProgress, out int regularCount)) return;
                float x = Screen.width * 0.5f - 30f - width;
                DrawProcessingBar(x, y, width, height, regularProgress, regularFillColour);
                // A new style is built on each GUI call; it sets only the counter label's
                // alignment, size and boldness.
                GUIStyle countStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
                // Places a 32 by 30 box whose right edge is 7 pixels left of the bar, centred on
                // the bar's middle.
                Rect labelRect = new Rect(x - 23f - 16f, y + height * 0.5f - 15f, 32f, 30f);
                Color oldColour = GUI.color;
                GUI.color = new Color(0.05f, 0.07f, 0.09f, 0.85f);
                GUI.DrawTexture(labelRect, Texture2D.whiteTexture);
                // The count is drawn first in black, offset by one pixel, as a shadow, and then
                // again in the fill colour on top.
                GUI.color = Color.black;
                GUI.Label(new Rect(labelRect.x + 1f, labelRect.y + 1f, labelRect.width, labelRect.height), regularCount.ToString(), countStyle);
                GUI.color = regularFillColour;
                GUI.Label(labelRect, regularCount.ToString(), countStyle);
                // Restores the GUI colour so other OnGUI code is not tinted.
                GUI.color = oldColour;
            }
            /// <summary>
            /// Reports progress and remaining count for whichever kill processing is running. The
            /// queue held here takes priority over the native vacuum state's own processing.
            /// </summary>
            bool TryGetRegularProcessingProgress(out float progress, out int processCount) {
                progress = 0f; processCount = 0;
                if (queuedKills > 0) {
                    CleanupDroneController controller = GetComponent<CleanupDroneController>();
                    // The count adds kills the native controller still holds to those queued here;
                    // for example, 2 queued plus 1 pending shows 3.
                    processCount = queuedKills + (controller ? Mathf.Max(0, controller.killsToProcess) : 0);
                    // processTimer counts down, so the bar empties as the next drop approaches:
                    // with a 1 s interval and 0.25 s left, the fill is 0.25.
                    progress = Mathf.Clamp01(processTimer / Mathf.Max(0.1f, processInterval));
                    return true;
                }
                CleanupDroneController killController = GetComponent<CleanupDroneController>();
                // With nothing queued, a bar is shown only if the controller still has kills
                // pending and a remote-operation vacuum state is running.
                if (!killController || killController.killsToProcess <= 0) return false;
                foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>()) {
                    EntityStates.Drone.Cleanup state = machine ? machine.state as EntityStates.Drone.Cleanup : null;
                    if (state == null || !NativeVacuumActive(state)) continue;
                    // Defaults to a full bar when the private timer cannot be read.
                    float timer = Mathf.Max(0.1f, state.processDuration);
                    if (nativeProcessTimerField != null && nativeProcessTimerField.GetValue(state) is float nativeTimer) timer = nativeTimer;
                    processCount = killController.killsToProcess;
                    // processDuration is floored at 0.1 s in both places, so a zero duration
                    // cannot divide by zero.
                    progress = Mathf.Clamp01(timer / Mathf.Max(0.1f, state.processDuration));
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Draws a 2-pixel black border, then the dark backing, then a fill that rises from the
            /// bottom.
            /// </summary>
            static void DrawProcessingBar(float x, float y, float w, float h, float fraction, Color fill) {
                Color oldColour = GUI.color;
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(x - 2f, y - 2f, w + 4f, h + 4f), Texture2D.whiteTexture);
                GUI.color = lockoutBackColour;
                GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
                fraction = Mathf.Clamp01(fraction);
                GUI.color = fill;
                // The fill's top is pushed down by the empty part: height 76 at fraction 0.25
                // gives a 19-pixel fill starting 57 pixels below y.
                GUI.DrawTexture(new Rect(x, y + h * (1f - fraction), w, h * fraction), Texture2D.whiteTexture);
                GUI.color = oldColour;
            }
            /// <summary>
            /// Server-side processing queue. queuedKills drop events remain, each producing
            /// dropsPerKill pickups every processInterval seconds; boostRefundFraction keeps
            /// partial Suction Boost refunds between recoveries.
            /// </summary>
            int queuedKills, dropsPerKill = 1;
            float processInterval = 1f, processTimer, boostRefundFraction;
            /// <summary>
            /// Tracks whether the scrapping sound and effect were started for the queue, so each is
            /// started and stopped once.
            /// </summary>
            bool deferredProcessingAudio;
            Transform deferredProcessingEffect;
            /// <summary>
            /// Starts the native processing sound and shows the model's ScrappingEffect child for
            /// queued kills. It does nothing when they are already started or the queue is empty.
            /// </summary>
            internal void StartDeferredProcessingAudio() {
                if (deferredProcessingAudio || queuedKills <= 0) return;
                deferredProcessingAudio = true;
                // The sound event is optional; an empty one is skipped.
                if (!string.IsNullOrEmpty(EntityStates.Drone.Cleanup.processSoundString)) Util.PlaySound(EntityStates.Drone.Cleanup.processSoundString, gameObject);
                ModelLocator locator = body ? body.modelLocator : null;
                Transform model = locator ? locator.modelTransform : null;
                ChildLocator childLocator = model ? model.GetComponent<ChildLocator>() : null;
                // The effect transform is kept so the stop path hides the same object it showed.
                deferredProcessingEffect = childLocator ? childLocator.FindChild("ScrappingEffect") : null;
                if (deferredProcessingEffect) deferredProcessingEffect.gameObject.SetActive(true);
            }
            /// <summary>
            /// Ends the deferred sound and effect. If Mass Recycling is processing, its effect is
            /// left on and the end sound skipped, because MassRecycling stops them itself.
            /// </summary>
            void StopDeferredProcessingAudio() {
                if (!deferredProcessingAudio) return;
                deferredProcessingAudio = false;
                if (!processing) {
                    if (!string.IsNullOrEmpty(EntityStates.Drone.Cleanup.endProcessSoundString)) Util.PlaySound(EntityStates.Drone.Cleanup.endProcessSoundString, gameObject);
                    if (deferredProcessingEffect) deferredProcessingEffect.gameObject.SetActive(false);
                }
                // The reference is cleared either way, so a later start looks the child up again.
                deferredProcessingEffect = null;
            }
            /// <summary>
            /// Read by MassRecycling to hand the scrapping effect back to the queue rather than
            /// stopping it.
            /// </summary>
            internal bool HasDeferredProcessing => queuedKills > 0;
            internal bool DeferredProcessingAudioActive => deferredProcessingAudio;
            /// <summary>
            /// Stops the processing sound if the drone is disabled or destroyed while kills are
            /// still queued.
            /// </summary>
            void OnDisable() { StopDeferredProcessingAudio(); }
            void OnDestroy() { StopDeferredProcessingAudio(); }
            /// <summary>
            /// Adds to any existing queue. The interval and drop count are replaced by the latest
            /// call, and the timer is set only when it is at or below zero. Example: queueing 3
            /// kills at 1.2 s with 2 drops from idle gives one drop event every 1.2 s, 6 pickups in
            /// all.
            /// </summary>
            internal void QueueProcessing(int count, float interval, int drops) { queuedKills += Mathf.Max(0, count); processInterval = Mathf.Max(0.1f, interval); dropsPerKill = Mathf.Max(1, drops); if (processTimer <= 0f) processTimer = processInterval; }
            void Awake() { body = GetComponent<CharacterBody>(); }
            /// <summary>
            /// Runs only on the server. It counts down the queue, spawns pickups and refunds
            /// stocks, then on its first pass sets the starting stocks of the secondary and
            /// utility.
            /// </summary>
            void FixedUpdate() {
                if (!NetworkServer.active || !body || !body.skillLocator) return;
                if (queuedKills > 0) {
                    processTimer -= Time.fixedDeltaTime;
                    if (processTimer <= 0f) {
                        // Adding the interval rather than resetting keeps leftover time, so the
                        // step timing does not drift.
                        processTimer += processInterval; queuedKills--;
                        bool spawned = false;
                        // Each pickup is a coin flip between healing and money. One refund, using
                        // the vacuum per-recycle settings, is granted per drop event when at least
                        // one pickup spawned, not per pickup.
                        for (int i = 0; i < dropsPerKill; i++) spawned |= SpawnNativePickup(body, UnityEngine.Random.value < 0.5f);
                        if (spawned) Recover(F(vacuumTrashRecovery), F(vacuumBoostRecovery));
                        Util.PlaySound("Play_GG_CleanupDrone_DropHealingOrb", gameObject);
                        // The sound and effect end when the last queued kill is processed.
                        if (queuedKills == 0) StopDeferredProcessingAudio();
                    }
                }
                // Starting stocks are applied once, and only when the slot still holds this
                // class's skill definition.
                if (initialised) return;
                initialised = true;
                GenericSkill secondarySkill = body.skillLocator.secondary;
                // Capped at the slot's maximum stock; for example, 10 starting stocks on a slot
                // whose maximum is 4 gives 4.
                if (secondarySkill && secondarySkill.skillDef == secondary) secondarySkill.stock = Mathf.Min(secondarySkill.maxStock, I(cannonStarting));
                GenericSkill utilitySkill = body.skillLocator.utility;
                if (utilitySkill && utilitySkill.skillDef == utility) utilitySkill.stock = Mathf.Min(utilitySkill.maxStock, Mathf.Max(0, I(boostStarting)));
            }
            /// <summary>
            /// Adds whole stocks only: amounts below 1 do nothing and fractions are dropped, so 1.7
            /// adds 1. The total is capped at the maximum.
            /// </summary>
            static void RefundAmmo(GenericSkill skill, SkillDef expected, float amount) { if (skill && skill.skillDef == expected && amount >= 1f) skill.stock = Mathf.Min(skill.maxStock, skill.stock + Mathf.FloorToInt(amount)); }
            /// <summary>
            /// Grants Trash Cannon stocks directly and Suction Boost stocks through a running
            /// fraction, so fractional boost refunds add up over several recoveries.
            /// </summary>
            internal void Recover(float ammo, float boost) {
                if (!body || !body.skillLocator) return;
                RefundAmmo(body.skillLocator.secondary, secondary, ammo);
                GenericSkill utilitySkill = body.skillLocator.utility;
                if (!utilitySkill || utilitySkill.skillDef != utility || boost <= 0f) return;
                // A full slot discards any banked fraction instead of carrying it past the cap.
                if (utilitySkill.stock >= utilitySkill.maxStock) { boostRefundFraction = 0f; return; }
                boostRefundFraction += boost;
                // The tiny epsilon keeps a sum that should be whole but lands just below it from
                // flooring one stock short. With 0.5 per recovery, the second call reaches 1 and
                // adds a stock.
                int whole = Mathf.FloorToInt(boostRefundFraction + 0.0001f);
                if (whole <= 0) return;
                int added = Mathf.Min(whole, utilitySkill.maxStock - utilitySkill.stock);
                utilitySkill.stock += added;
                // Subtracts only what was added, and keeps the remainder unless the slot is now
                // full. Example: maximum 5, stock 2 and fraction 2.5 adds 2, leaving stock 4 and
                // fraction 0.5.
                boostRefundFraction = utilitySkill.stock >= utilitySkill.maxStock ? 0f : boostRefundFraction - added;
            }
        }
        internal static void Bind() {
            string s = "Remote Operation - Cleanup Drone";
            enabled = Config.ConfigManager.BindStartupBool(s, "Changes Enabled", true, "Add Cleanup Drone remote-operation abilities. AI Cleanup Drones are unchanged.");
            vacuumOn = Config.ConfigManager.BindStartupBool(s + " - Vacuum", "Changes Enabled", true, "Apply Changes to primary attack.");
            cannonOn = Config.ConfigManager.BindStartupBool(s + " - Trash Cannon", "Changes Enabled", true, "Add Trash Cannon.");
            boostOn = Config.ConfigManager.BindStartupBool(s + " - Suction Boost", "Changes Enabled", true, "Add Suction Boost.");
            massOn = Config.ConfigManager.BindStartupBool(s + " - Mass Recycling", "Changes Enabled", true, "Add Mass Recycling.");
            // Section names for the per-ability settings.
            string vs = s + " - Vacuum", cs = s + " - Trash Cannon", bs = s + " - Suction Boost", ms = s + " - Mass Recycling";
            // Percent of the drone's damage per second, dealt as five ticks a second.
            vacuumDps = N(vs, "Damage Per Second (%)", 80, "Total damage each second while enemies remain in Vacuum.");
            vacuumRadius = N(vs, "Radius (m)", 24, "Radius of the circular vacuum beneath the drone.");
            vacuumPull = N(vs, "Pull Speed (m/s)", 10, "Maximum additional movement applied towards the vacuum centre each second.");
            vacuumSlow = N(vs, "Enemy Slow (%)", 50, "Slow strength of enemies in the vacuum.");
            vacuumSpeedPenalty = N(vs, "Movement Speed Penalty (%)", 30, "Movement speed reduction while using Vacuum.");
            vacuumMaxDuration = N(vs, "Maximum Duration (s)", 20, "Maximum time Vacuum can be held continuously.");
            vacuumMinCooldown = N(vs, "Minimum Cooldown (s)", 2, "Cooldown after releasing Vacuum immediately.");
            vacuumMaxCooldown = N(vs, "Maximum Cooldown (s)", 15, "Cooldown after using Vacuum for its full duration.");
            // Applied to each 0.2 s tick, not once per second.
            vacuumProc = N(vs, "Proc Coefficient Per Tick", .2f, "Proc coefficient of each of five Vacuum damage ticks per second.");
            vacuumTrashRecovery = N(vs, "Trash Cannon Recharge Refunded (Stocks)", 1, "Refund this many full Trash Cannon stocks for each successful recycling event.");
            // Partial values bank in CleanupResources.Recover until they add up to a whole charge.
            vacuumBoostRecovery = N(vs, "Suction Boost Recharge Refunded (Stocks)", .5f, "Refund this fraction of a Suction Boost stock for each successful recycling event (two 0.5 refunds grant one charge).");
            // Integer entries go straight through RemoteDroneSkills.Number; N is the float
            // shorthand for the same call.
            cannonCount = RemoteDroneSkills.Number(cs, "Scraps Per Shot", 5, "Number of scrap projectiles launched per Trash Cannon stock.");
            cannonSpread = N(cs, "Spread Angle (degrees)", 1.5f, "Angle from the centre of the shot to the outer scrap projectiles.");
            cannonDirect = N(cs, "Direct Damage Per Scrap (%)", 100, "Damage of each individual scrap on a direct hit.");
            cannonBlast = N(cs, "Explosion Damage Per Scrap (%)", 50, "Maximum area explosion damage from each scrap projectile near its centre; damage falls off towards the edge (SweetSpot). The direct target can also take this damage.");
            cannonRadius = N(cs, "Explosion Radius (m)", 6, "Radius of the Trash Cannon explosion.");
            cannonSpeed = N(cs, "Projectile Speed (m/s)", 120, "Travel speed of the compressed debris projectile.");
            cannonInterval = N(cs, "Minimum Shot Interval (s)", .5f, "Shortest time between consecutive shots while holding Secondary.");
            cannonDirectProc = N(cs, "Direct Hit Proc Coefficient", .5f, "Proc coefficient of the direct hit.");
            cannonBlastProc = N(cs, "Explosion Proc Coefficient", .5f, "Proc coefficient of the explosion.");
            cannonStarting = RemoteDroneSkills.Number(cs, "Starting Stocks", 10, "Initial Trash Cannon ammunition upon spawning.");
            // Refunds come through CleanupResources.Recover; Refresh gives the utility no recharge
            // interval.
            boostStarting = RemoteDroneSkills.Number(bs, "Starting Stocks", 3, "Sonic Boom charges available when the Cleanup Drone first spawns. Charges are only restored by recycling enemies.");
            boostLaunchSpeed = N(bs, "Recoil Launch Speed (m/s)", 65, "Initial backwards velocity from Sonic Boom. Momentum is preserved by the drone's normal flight physics; Vacuum's movement penalty reduces the launch speed.");
            boostKnockback = N(bs, "Enemy Knockback Force", 3000, "Knockback force against enemies inside the cone; vanilla-style force units.");
            boostDamage = N(bs, "Damage (%)", 800, "Damage dealt once to each enemy in the sonic blast cone.");
            boostRange = N(bs, "Cone Range (m)", 18, "How far the blast reaches from the drone.");
            boostHalfAngle = N(bs, "Cone Half-Angle (degrees)", 45, "Half the cone width (45 degrees produces a 90-degree-wide cone).");
            boostProc = N(bs, "Proc Coefficient", .5f, "Proc coefficient of each enemy hit by the sonic blast.");
            // Compared against current health divided by full health in ValidTarget.
            massThreshold = N(ms, "Execution Threshold (%)", 50, "Maximum health percentage for a non-boss enemy to be targeted.");
            massRange = N(ms, "Target Range (m)", 60, "Maximum distance to an enemy being recycled.");
            massCapture = N(ms, "Capture Timeout (s)", 3, "Maximum time to pull the target into contact with the drone before the execution fails.");
            massFailedCooldown = N(ms, "Failed Capture Cooldown (s)", 6.5f, "Cooldown if the target cannot be captured within the timeout.");
            massCooldown = N(ms, "Cooldown (s)", 15, "Cooldown after processing has completed.");
            massBaseProcess = N(ms, "Base Processing Time (s)", 1.5f, "Minimum processing time before accounting for enemy health.");
            // MassRecycling sets processing time to the base plus elite-adjusted base health
            // divided by this value, capped by the maximum below.
            massHealthDivisor = N(ms, "Processing Health Divisor", 200, "Level-1 enemy health (including elite health modifiers) is divided by this amount and added to processing time.");
            massMaxProcess = N(ms, "Maximum Processing Time (s)", 10, "Maximum processing time.");
            massSpeedPenalty = N(ms, "Processing Movement Speed Penalty (%)", 40, "Movement speed reduction while processing.");
            // These three thresholds split base health into four tiers in Tier: below 200 is
            // small, below 450 medium, below 900 large, and anything else very large.
            smallThreshold = N(ms, "Medium Size Minimum Base Health", 200, "Small enemies have less base health than this.");
            mediumThreshold = N(ms, "Large Size Minimum Base Health", 450, "Medium enemies have less base health than this.");
            largeThreshold = N(ms, "Very Large Size Minimum Base Health", 900, "Large enemies have less base health than this.");
            smallGold = RemoteDroneSkills.Number(ms, "Small Gold Nuggets", 1, "Gold nuggets from processing a Small enemy.");
            mediumGold = RemoteDroneSkills.Number(ms, "Medium Gold Nuggets", 2, "Gold nuggets from processing a Medium enemy.");
            largeGold = RemoteDroneSkills.Number(ms, "Large Gold Nuggets", 3, "Gold nuggets from processing a Large enemy.");
            hugeGold = RemoteDroneSkills.Number(ms, "Very Large Gold Nuggets", 5, "Gold nuggets from processing a Very Large enemy.");
            smallHeal = RemoteDroneSkills.Number(ms, "Small Healing Pickups", 2, "Healing pickups from processing a Small enemy.");
            mediumHeal = RemoteDroneSkills.Number(ms, "Medium Healing Pickups", 3, "Healing pickups from processing a Medium enemy.");
            largeHeal = RemoteDroneSkills.Number(ms, "Large Healing Pickups", 5, "Healing pickups from processing a Large enemy.");
            hugeHeal = RemoteDroneSkills.Number(ms, "Very Large Healing Pickups", 8, "Healing pickups from processing a Very Large enemy.");
            // Ammo refunds are whole stocks; the boost refunds below are floats, so fractional
            // values bank through Recover.
            smallAmmo = RemoteDroneSkills.Number(ms, "Small Trash Cannon Recharge Refunded (Stocks)", 3, "Trash Cannon recharge intervals refunded by processing a Small enemy.");
            mediumAmmo = RemoteDroneSkills.Number(ms, "Medium Trash Cannon Recharge Refunded (Stocks)", 6, "Trash Cannon recharge intervals refunded by processing a Medium enemy.");
            largeAmmo = RemoteDroneSkills.Number(ms, "Large Trash Cannon Recharge Refunded (Stocks)", 9, "Trash Cannon recharge intervals refunded by processing a Large enemy.");
            hugeAmmo = RemoteDroneSkills.Number(ms, "Very Large Trash Cannon Recharge Refunded (Stocks)", 12, "Trash Cannon recharge intervals refunded by processing a Very Large enemy.");
            smallBoost = N(ms, "Small Suction Boost Recharge Refunded (Stocks)", 1, "Suction Boost recharge intervals refunded by processing a Small enemy.");
            mediumBoost = N(ms, "Medium Suction Boost Recharge Refunded (Stocks)", 2, "Suction Boost recharge intervals refunded by processing a Medium enemy.");
            largeBoost = N(ms, "Large Suction Boost Recharge Refunded (Stocks)", 3, "Suction Boost recharge intervals refunded by processing a Large enemy.");
            hugeBoost = N(ms, "Very Large Suction Boost Recharge Refunded (Stocks)", 5, "Suction Boost recharge intervals refunded by processing a Very Large enemy.");
        }
        static BepInEx.Configuration.ConfigEntry<float> N(string s, string n, float v, string d) => RemoteDroneSkills.Number(s, n, v, d);
        /// <summary>
        /// Reads through the config manager and clamps negatives to zero, so callers need not guard
        /// against negative settings.
        /// </summary>
        static float F(BepInEx.Configuration.ConfigEntry<float> e) => Mathf.Max(0, Config.ConfigManager.Get(e));
        /// <summary>
        /// Integer counterpart of F, also clamping negatives to zero.
        /// </summary>
        static int I(BepInEx.Configuration.ConfigEntry<int> e) => Mathf.Max(0, Config.ConfigManager.Get(e));
        /// <summary>
        /// Builds the slow debuff and the five skill definitions, then applies the tunable values
        /// through Refresh; skipped entirely when the master switch is off.
        /// </summary>
        internal static void Register() {
            if (!enabled.Value) return;
            vacuumSlowBuff = ScriptableObject.CreateInstance<BuffDef>();
            vacuumSlowBuff.name = "MELREVEXRemoteCleanupVacuumSlow";
            vacuumSlowBuff.buffColor = new Color(.6f, .55f, .4f);
            vacuumSlowBuff.isDebuff = true;
            vacuumSlowBuff.canStack = false;
            // Borrows the vanilla 50% slow icon when it is available.
            vacuumSlowBuff.iconSprite = RoR2Content.Buffs.Slow50 ? RoR2Content.Buffs.Slow50.iconSprite : null;
            // Vacuum's base cooldown is the maximum; the remaining cooldown is rewritten at exit
            // through VacuumCooldownAdjust.
            primary = RemoteDroneSkills.MakeSkill("CleanupVacuum", "Vacuum", "Draw enemies beneath you into a damaging vacuum.", typeof(Vacuum), VacuumMachine, F(vacuumMaxCooldown), null, true);
            // Cancel Vacuum runs on the vacuum machine and is swapped onto the primary slot while
            // Vacuum is active.
            vacuumCancel = RemoteDroneSkills.MakeSkill("CleanupCancelVacuum", "Cancel Vacuum", "Deactivate the vacuum and begin its cooldown.", typeof(CancelVacuum), VacuumMachine, 0f, null, false, ScriptableObject.CreateInstance<SkillDef>());
            // It never costs or needs stock, so it is always usable while shown, and it requires a
            // new key press rather than a held button.
            vacuumCancel.baseRechargeInterval = 0f; vacuumCancel.baseMaxStock = 1; vacuumCancel.rechargeStock = 0; vacuumCancel.stockToConsume = 0; vacuumCancel.requiredStock = 0; vacuumCancel.mustKeyPress = true;
            // The placeholder interval is overwritten by Refresh with no interval and no recharge,
            // so stock comes only from starting stock and refunds.
            secondary = RemoteDroneSkills.MakeSkill("CleanupTrashCannon", "Trash Cannon", "Fire a spread of explosive scrap projectiles.", typeof(TrashCannon), CannonMachine, 999999f, null, false);
            utility = RemoteDroneSkills.MakeSkill("CleanupSuctionBoost", "Suction Boost", "Release a damaging sonic blast ahead, launching the drone backwards.", typeof(SuctionBoost), BoostMachine, 0f, null, false);
            special = RemoteDroneSkills.MakeSkill("CleanupMassRecycling", "Mass Recycling", "Execute and process a weakened enemy for rewards.", typeof(MassRecycling), MassMachine, F(massCooldown), null, true);
            // Activating these skills does not stop sprinting.
            primary.cancelSprintingOnActivation = false;
            utility.cancelSprintingOnActivation = false;
            // The utility needs a fresh press for each blast.
            utility.mustKeyPress = true;
            special.cancelSprintingOnActivation = false;
            Refresh();
        }
        /// <summary>
        /// Reapplies values that can change at runtime and registers description and stat text as
        /// lambdas, so the text reads the current settings when shown.
        /// </summary>
        internal static void Refresh() {
            if (!primary) return;
            primary.baseRechargeInterval = F(vacuumMaxCooldown);
            // The secondary consumes one stock per shot and never refills on a timer.
            secondary.baseRechargeInterval = 0f; secondary.rechargeStock = 0; secondary.stockToConsume = 1;
            if (vacuumCancel) { vacuumCancel.baseRechargeInterval = 0f; vacuumCancel.rechargeStock = 0; vacuumCancel.stockToConsume = 0; vacuumCancel.requiredStock = 0; }
            // A dash-style limited stock does not self-recharge; slot recovery refunds are used instead.
            utility.baseRechargeInterval = 0f; utility.rechargeStock = 0; utility.stockToConsume = 1;
            // The special's base cooldown is the full cooldown; a failed capture shortens it
            // through VacuumCooldownAdjust.
            special.baseRechargeInterval = F(massCooldown);
            // The cancel skill shows the same icon as Vacuum, copied from the primary as it is at
            // the time of this call.
            if (vacuumCancel) vacuumCancel.icon = primary.icon;
            // The lambda is evaluated when the text is needed, so later config changes show up.
            Survivors.SurvivorSettings.SetSkillText(primary, () => $"<style=cIsDamage>Slayer.</style> Vacuum nearby enemies, pulling them towards you and dealing <style=cIsDamage>{Config.ConfigManager.Get(vacuumDps):0.##}% damage per second</style> while <style=cIsUtility>Slowing</style> them by <style=cIsUtility>{Config.ConfigManager.Get(vacuumSlow):0.##}%</style>. Movement speed is reduced by {Config.ConfigManager.Get(vacuumSpeedPenalty):0.##}% while active. Enemies defeated in the Vacuum are <style=cIsDamage>Recycled</style> and processed into gold, health and ammunition for your other abilities.");
            Survivors.SurvivorSettings.SetSkillText(secondary, () => $"Fire a cluster of <style=cIsDamage>{I(cannonCount)} pieces of scrap</style>, that each deal <style=cIsDamage>{Config.ConfigManager.Get(cannonDirect):0.##}% damage</style> on a direct hit and explode for up to <style=cIsDamage>{Config.ConfigManager.Get(cannonBlast):0.##}% damage</style>. Direct hits <style=cIsUtility>Stun</style> enemies for <style=cIsUtility>1 second</style>. <style=cIsDamage>Recycle</style> enemies to replenish ammunition.");
            Survivors.SurvivorSettings.SetSkillText(utility, () => $"Release a powerful sonic blast in a cone, dealing <style=cIsDamage>{Config.ConfigManager.Get(boostDamage):0.##}% damage</style> and <style=cIsUtility>knocking back</style> enemies. The recoil launches you backwards. <style=cIsDamage>Recycle</style> enemies to replenish charges.");
            Survivors.SurvivorSettings.SetSkillText(special, () => $"<style=cIsDamage>Execute</style> a non-boss enemy below <style=cIsDamage>{Config.ConfigManager.Get(massThreshold):0.##}% health</style>, pulling it into your recycling system to process. While processing, your movement speed is reduced by {Config.ConfigManager.Get(massSpeedPenalty):0.##}% and other abilities are unusable. Once <style=cIsDamage>Recycled</style>, the enemy produces gold, healing pickups and ability charges based on its health.");
            // The second lambda supplies the proc coefficient shown for each skill; Mass Recycling
            // reports 0.
            ModCompatibility.LookingGlassSkillStats.Register(primary, () => $"\nDamage Per Second: {F(vacuumDps):0.##}%\nRadius: {F(vacuumRadius):0.##}m\nPull Speed: {F(vacuumPull):0.##}m/s\nSlow: {F(vacuumSlow):0.##}%\nMovement Speed Penalty: {F(vacuumSpeedPenalty):0.##}%\nMaximum Duration: {F(vacuumMaxDuration):0.##}s\nCooldown: {F(vacuumMinCooldown):0.##}–{F(vacuumMaxCooldown):0.##}s\nDamage Ticks: 5/s\nTrash Cannon Refund: {F(vacuumTrashRecovery):0.##} stock(s) per recycled enemy\nSuction Boost Refund: {F(vacuumBoostRecovery):0.##} stock(s) per recycled enemy", () => F(vacuumProc));
            ModCompatibility.LookingGlassSkillStats.Register(secondary, () => $"\nScraps Per Shot: {I(cannonCount)}\nDirect Damage: {F(cannonDirect):0.##}% per scrap\nExplosion Damage: Up to {F(cannonBlast):0.##}% per scrap\nSpread: {F(cannonSpread):0.##}°\nExplosion Radius: {F(cannonRadius):0.##}m\nProjectile Speed: {F(cannonSpeed):0.##}m/s\nDirect Hit Stun: 1s\nFire Interval: {F(cannonInterval):0.##}s\nExplosion Proc: {F(cannonBlastProc):0.##}\nNatural Recharge: None", () => F(cannonDirectProc));
            ModCompatibility.LookingGlassSkillStats.Register(utility, () => $"\nDamage: {F(boostDamage):0.##}%\nCone Range: {F(boostRange):0.##}m\nCone Angle: {F(boostHalfAngle) * 2f:0.##}°\nRecoil Launch Speed: {F(boostLaunchSpeed):0.##}m/s\nEnemy Knockback Force: {F(boostKnockback):0.##}\nNatural Recharge: None", () => F(boostProc));
            ModCompatibility.LookingGlassSkillStats.Register(special, () => $"\nExecution Threshold: {F(massThreshold):0.##}% health\nTarget Range: {F(massRange):0.##}m\nCapture Timeout: {F(massCapture):0.##}s\nMovement Speed Penalty: {F(massSpeedPenalty):0.##}%\nProcessing Time: {F(massBaseProcess):0.##}s + Adjusted Base Health/{F(massHealthDivisor):0.##}\nMaximum Processing Time: {F(massMaxProcess):0.##}s\nCooldown: {F(massCooldown):0.##}s\nFailed Capture Cooldown: {F(massFailedCooldown):0.##}s", () => 0f);
        }
        /// <summary>
        /// Builds and registers a projectile cloned from the Drifter projectile, or from Commando's
        /// FMJ when that cannot be found, with its impact handling replaced by
        /// TrashProjectileImpact.
        /// </summary>
        internal static void RegisterProjectiles(RoR2.ContentManagement.ContentPack content) {
            if (!enabled.Value) return;
            // Prefer Drifter's shotgun projectile as the donor; fall back to Commando's FMJ only if
            // the Drifter assets are absent.
            GameObject donor = FindDrifterJunkProjectile();
            if (!donor) {
                RaldaLio.Log.Warning("Cleanup Trash Cannon: Drifter projectile family was unavailable; retaining the original FMJ fallback.");
                donor = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FMJRamping");
            }
            if (!donor) { RaldaLio.Log.Warning("Cleanup Trash Cannon: no projectile donor available."); return; }
            // The clone gets its own name, so it is a separate prefab from the donor.
            cannonPrefab = R2API.PrefabAPI.InstantiateClone(donor, "MELREVEXRemoteCleanupTrashCannonProjectile");
            ProjectileController donorController = cannonPrefab.GetComponent<ProjectileController>();
            // Both the address and the reflected ghostPrefab field are cleared, so the clone does
            // not spawn the donor's ghost by either route.
            if (donorController) {
                // Clear the ghost copied from the donor.
                donorController.ghostPrefabAddress = null;
                System.Reflection.FieldInfo f = typeof(ProjectileController).GetField("ghostPrefab", System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance);
                if (f != null) f.SetValue(donorController, null);
            }
            // Strip the donor's visuals and disable its impact scripts; the scrap handles its own impact.
            RemoveCommandoProjectileVisuals(cannonPrefab);
            // The ring and light are added back at runtime by DrifterTrashVisual.
            if (!cannonPrefab.GetComponent<DrifterTrashVisual>()) cannonPrefab.AddComponent<DrifterTrashVisual>();
            // Matched by type name, so any of these components left on the clone is disabled and
            // cannot also explode or deal damage.
            foreach (MonoBehaviour behaviour in cannonPrefab.GetComponents<MonoBehaviour>())
                if (behaviour && (behaviour.GetType().Name == "ProjectileImpactExplosion" || behaviour.GetType().Name == "ProjectileSingleTargetImpact" || behaviour.GetType().Name == "ProjectileOverlapAttack" || behaviour.GetType().Name == "ProjectileStickOnImpact" || behaviour.GetType().Name == "ProjectileImpactDamage")) behaviour.enabled = false;
            ProjectileSimple simple = cannonPrefab.GetComponent<ProjectileSimple>();
            // A lifetime of at least 6 s matches TrashProjectileImpact's own 6-second timeout.
            if (simple) simple.lifetime = Mathf.Max(6f, simple.lifetime);
            // TrashProjectileImpact reads damage and crit from ProjectileDamage and does nothing
            // without it.
            if (!cannonPrefab.GetComponent<ProjectileDamage>()) cannonPrefab.AddComponent<ProjectileDamage>();
            cannonPrefab.AddComponent<TrashProjectileImpact>();
            // The clone becomes a registered projectile only through this content pack entry.
            content.projectilePrefabs.Add(new[] { cannonPrefab });
        }
        // Destroys the donor's child hierarchy so no FMJ visual is inherited by the registered projectile.
        static void RemoveCommandoProjectileVisuals(GameObject prefab) {
            // Counts destroyed children for the log line.
            int destroyed = 0;
            // Walks children from last to first, because destroying one shifts the indices of
            // those after it.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--) {
                Transform child = prefab.transform.GetChild(i);
                if (!child) continue;
                // DestroyImmediate removes the object now, so the clone is bare before the new
                // components are added; Destroy would defer the removal.
                UnityEngine.Object.DestroyImmediate(child.gameObject);
                destroyed++;
            }
            // The projectile root may also carry donor renderers, particles or lights.
            foreach (Renderer renderer in prefab.GetComponents<Renderer>()) if (renderer) UnityEngine.Object.DestroyImmediate(renderer);
            foreach (ParticleSystem system in prefab.GetComponents<ParticleSystem>()) if (system) UnityEngine.Object.DestroyImmediate(system);
            foreach (Light light in prefab.GetComponents<Light>()) if (light) UnityEngine.Object.DestroyImmediate(light);
            RaldaLio.Log.Info("Cleanup Trash Cannon: removed FMJ visual hierarchy (" + destroyed + " child objects) from registered projectile.");
        }
        static GameObject cachedDrifterShotgun;
        /// <summary>
        /// Resolves Drifter's shotgun projectile, first from the AimMagicBag state configuration
        /// and then by a name search over all loaded objects. Only a found prefab is cached.
        /// </summary>
        static GameObject FindDrifterShotgunPrefab() {
            if (cachedDrifterShotgun) return cachedDrifterShotgun;
            // Drifter's native shotgun projectile is owned by its AimMagicBag state. Reading
            // that state's initializer is more deterministic than guessing resource names.
            EntityStateConfiguration state = LegacyResourcesAPI.Load<EntityStateConfiguration>("EntityStateConfigurations/EntityStates.Drifter.AimMagicBag");
            // If the named configuration cannot be loaded, the first loaded configuration whose
            // name contains the state name is used.
            if (!state) foreach (EntityStateConfiguration candidate in Resources.FindObjectsOfTypeAll<EntityStateConfiguration>()) if (candidate && candidate.name.IndexOf("AimMagicBag", StringComparison.OrdinalIgnoreCase) >= 0) { state = candidate; break; }
            if (state) {
                // A throwaway state instance receives the configured field values, which is how
                // the prefab reference is read.
                EntityStates.Drifter.AimMagicBag temporary = new EntityStates.Drifter.AimMagicBag();
                state.BuildInstanceInitializer()?.Invoke(temporary);
                GameObject configured = temporary.shotgunShotPrefab != null ? temporary.shotgunShotPrefab.gameObject : null;
                // The prefab is accepted only if it carries a ProjectileController.
                if (configured && configured.GetComponent<ProjectileController>()) { cachedDrifterShotgun = configured; RaldaLio.Log.Info("Cleanup Trash Cannon: resolved Drifter shotgun from state configuration: " + configured.name); return configured; }
                RaldaLio.Log.Warning("Cleanup Trash Cannon: AimMagicBag configuration loaded, but shotgunShotPrefab was null.");
            } else RaldaLio.Log.Warning("Cleanup Trash Cannon: AimMagicBag state configuration unavailable during projectile registration.");
            // Last resort: a loaded object with this exact name that is a projectile.
            foreach (GameObject candidate in Resources.FindObjectsOfTypeAll<GameObject>())
                if (candidate && candidate.name == "DrifterJunkBallette, Classic" && candidate.GetComponent<ProjectileController>()) return cachedDrifterShotgun = candidate;
            // Nothing is cached on failure, so every later call repeats the full search.
            return null;
        }
        /// <summary>
        /// Reads a named field or parameterless property from an object, searching its type and
        /// then each base type. It returns null for a null owner or when no level declares the
        /// member.
        /// </summary>
        static object ReadStateConfigMember(object owner, string member) {
            if (owner == null) return null;
            for (Type t = owner.GetType(); t != null; t = t.BaseType) {
                // DeclaredOnly limits each lookup to one level of the hierarchy, and the loop
                // supplies the base types; at each level a field is preferred over a property.
                System.Reflection.FieldInfo field = t.GetField(member, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                if (field != null) return field.GetValue(owner);
                System.Reflection.PropertyInfo property = t.GetProperty(member, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(owner, null);
            }
            return null;
        }
        static GameObject FindDrifterJunkProjectile() {
            // Any exception during the lookup is logged and reported as null, so callers only
            // handle the not-found case.
            try { return FindDrifterShotgunPrefab(); }
            catch (Exception e) { RaldaLio.Log.Warning("Cleanup Trash Cannon: shotgun lookup failed: " + e.Message); return null; }
        }
        /// <summary>
        /// Server-side hit detection for the registered projectile. Each physics step it
        /// sphere-casts along the path moved since the last step, deals a stunning direct hit to an
        /// enemy, then explodes; with no hit it explodes after 6 s.
        /// </summary>
        sealed class TrashProjectileImpact: MonoBehaviour {
            ProjectileController controller; ProjectileDamage damage; Vector3 last; float lived; bool finished;
            void Awake() { controller=GetComponent<ProjectileController>(); damage=GetComponent<ProjectileDamage>(); last=transform.position; }
            void FixedUpdate() {
                // Clients do nothing, and finished stops further processing after the first
                // explosion.
                if (!NetworkServer.active || finished || !controller || !damage) return;
                lived += Time.fixedDeltaTime;
                Vector3 current=transform.position; Vector3 delta=current-last;
                // A 0.4 m sphere swept from the previous to the current position catches both
                // hurtboxes and world geometry, and steps shorter than 0.01 m skip the cast. The
                // start point advances only on steps without a hit.
                if (delta.sqrMagnitude>.0001f && Physics.SphereCast(last, .4f, delta.normalized, out RaycastHit hit, delta.magnitude, LayerIndex.entityPrecise.mask|LayerIndex.world.mask, QueryTriggerInteraction.Collide)) {
                    HurtBox h=hit.collider.GetComponent<HurtBox>(); HealthComponent victim=h?h.healthComponent:null;
                    // A direct hit needs a living victim and an owner; world hits and friendly
                    // hits go straight to the explosion.
                    if (victim && victim.alive && controller.owner) {
                        CharacterBody owner=controller.owner.GetComponent<CharacterBody>();
                        // Only bodies on a different team take the direct hit.
                        if (owner && victim.body && owner.teamComponent && victim.body.teamComponent && owner.teamComponent.teamIndex!=victim.body.teamComponent.teamIndex) {
                            // The direct hit uses the projectile's full damage with the direct-hit
                            // proc coefficient.
                            DamageInfo info=new DamageInfo { attacker=controller.owner, inflictor=gameObject, damage=damage.damage, crit=damage.crit, procCoefficient=F(cannonDirectProc), position=hit.point, damageType=new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary) };
                            // The direct hit also runs on-hit item effects and a 1-second stun
                            // where the victim supports stuns.
                            victim.TakeDamage(info); GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject); SetStateOnHurt stun=victim.GetComponent<SetStateOnHurt>(); if (stun) stun.SetStun(1f);
                        }
                    }
                    // Any hit, enemy or world, ends the flight here.
                    Explode(hit.point);
                } else { last=current; if (lived>6f) Explode(current); }
            }
            /// <summary>
            /// Fires the area blast once, spawns an explosion effect and the launch sound, and
            /// destroys the projectile on all clients.
            /// </summary>
            void Explode(Vector3 point) {
                if (finished) return; finished=true;
                CharacterBody owner=controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
                // Blast damage is based on the owner's current damage stat, not the projectile's:
                // owner damage 12 at 50% gives 6 at the centre, less toward the edge. No blast is
                // fired when the owner is gone.
                if (owner && owner.teamComponent) new BlastAttack { attacker=controller.owner, inflictor=gameObject, teamIndex=owner.teamComponent.teamIndex, position=point, radius=F(cannonRadius), baseDamage=owner.damage*F(cannonBlast)/100f, crit=damage && damage.crit, procCoefficient=F(cannonBlastProc), falloffModel=BlastAttack.FalloffModel.SweetSpot }.Fire();
                // Prefer the Drifter ball's own impact effect.
                GameObject explosionVfx=drifterImpactVisual;
                // Falls back to looking up the Drifter impact effect and stores it for later
                // explosions.
                if (!explosionVfx) { GameObject donor=FindDrifterJunkProjectile(); ProjectileImpactExplosion impact=donor?donor.GetComponent<ProjectileImpactExplosion>():null; if (impact && impact.impactEffect) explosionVfx=drifterImpactVisual=impact.impactEffect; }
                // The generic explosion effects are used only when no Drifter effect can be found.
                if (!explosionVfx) explosionVfx=LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/OmniExplosionVFX") ?? LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/EngiGrenadeExplosion");
                // The Drifter effect is spawned at its own size, and the generic ones are scaled
                // to the blast diameter, for example 12 for a 6 m radius.
                if (explosionVfx) EffectManager.SpawnEffect(explosionVfx, new EffectData { origin=point, scale=explosionVfx==drifterImpactVisual?1f:2f*F(cannonRadius) }, true);
                else RaldaLio.Log.Warning("Cleanup Trash Cannon: no explosion visual was resolved.");
                Util.PlaySound("Play_drifter_cleanup_throw_launch", gameObject);
                // NetworkServer.Destroy removes the projectile for all clients.
                NetworkServer.Destroy(gameObject);
            }
        }
        /// <summary>
        /// Cancel toggle for the custom Vacuum, which ends at once on the authority. Entering it on
        /// the shared vacuum machine replaces Vacuum, which runs Vacuum's exit and cooldown logic.
        /// </summary>
        public sealed class CancelVacuum: EntityStates.BaseState {
            public override void OnEnter() { base.OnEnter(); if (isAuthority) outer.SetNextStateToMain(); }
        }
        /// <summary>
        /// Overrides a skill's remaining cooldown a few physics steps after it is scheduled. One
        /// component per body is reused by Vacuum, the native vacuum exit and a failed Mass
        /// Recycling, and a new Schedule replaces any pending one.
        /// </summary>
        public sealed class VacuumCooldownAdjust: MonoBehaviour {
            GenericSkill skill; float desiredCooldown; int pendingFrames;
            /// <summary>
            /// Three physics steps pass before the write, and the count restarts on every call.
            /// </summary>
            internal void Schedule(GenericSkill slot, float value) { skill = slot; desiredCooldown = value; pendingFrames = 3; }
            /// <summary>
            /// Sets the stopwatch so that the interval minus the stopwatch equals the wanted
            /// cooldown: interval 15 and desired 5.25 gives 9.75. A desired value above the
            /// interval clamps to 0, leaving the full interval.
            /// </summary>
            void FixedUpdate() { if (pendingFrames <= 0 || --pendingFrames != 0 || !skill) return; skill.rechargeStopwatch = Mathf.Max(0f, skill.finalRechargeInterval - desiredCooldown); }
        }
        /// <summary>
        /// Marks Drifter projectiles fired by this drone, so that NativeTrashDirectHit applies
        /// their direct hit only once.
        /// </summary>
        sealed class NativeTrashProjectileMarker: MonoBehaviour { internal bool dealtDirectHit; }
        /// <summary>
        /// Overlap buffer shared by both vacuum tick paths; an overlap that finds more than 128
        /// colliders returns only the first 128.
        /// </summary>
        static readonly Collider[] targets = new Collider[128];
        static readonly Collider[] sonicTargets = new Collider[1024];
        /// <summary>
        /// Per native state instance: time since the last damage tick and total time active.
        /// Entries are created on enter and removed on exit.
        /// </summary>
        static readonly Dictionary<EntityStates.Drone.Cleanup, float> nativeVacuumTicks = new(), nativeVacuumAge = new();
        /// <summary>
        /// Reused set, so each health component is damaged once per tick even when several of its
        /// hurtboxes overlap.
        /// </summary>
        static readonly HashSet<HealthComponent> nativeVacuumHits = new();
        /// <summary>
        /// Native states whose replaced drop spawned a pickup; filled by the SpawnDrop prefix and
        /// consumed by its postfix.
        /// </summary>
        static readonly HashSet<EntityStates.Drone.Cleanup> successfulNativeDrops = new();
        /// <summary>
        /// The five custom entity state types defined in this class.
        /// </summary>
        internal static readonly Type[] States = { typeof(Vacuum),typeof(CancelVacuum),typeof(TrashCannon),typeof(SuctionBoost),typeof(MassRecycling) };
        /// <summary>
        /// Custom held vacuum. It enables the body's BuffWard and RadialForce at the configured
        /// radius, swaps the primary to Cancel Vacuum, damages enemies in range five times a
        /// second, and turns enemy deaths near the drone into pickups at one per second. On exit
        /// its cooldown scales with how long it was held.
        /// </summary>
        public sealed class Vacuum: EntityStates.BaseState {
            CleanupResources resources; GenericSkill primarySkill; readonly HashSet<HealthComponent> hit = new(); BuffWard ward; RadialForce radialForce; Transform processingVisual; bool processingVisualActive;
            float tick, processClock; int queued;
            /// <summary>
            /// Marking stats dirty makes RecalculateStats run again, so AfterStats applies the
            /// vacuum movement penalty.
            /// </summary>
            public override void OnEnter() { base.OnEnter(); resources=GetComponent<CleanupResources>(); primarySkill=skillLocator?skillLocator.primary:null; if (resources) resources.vacuuming=true; if (characterBody) characterBody.MarkAllStatsDirty();
                // On the server the TeamFilter is set to the drone's team, so team-based
                // components on the body match it.
                ward=GetComponent<BuffWard>(); if (ward) { ward.Networkradius=F(vacuumRadius); ward.enabled=true; } if (NetworkServer.active && teamComponent) { TeamFilter team=GetComponent<TeamFilter>(); if (team) team.teamIndex=teamComponent.teamIndex; }
                // The force's radius matches the damage radius, and its magnitude is the
                // configured pull.
                radialForce=GetComponent<RadialForce>(); if (radialForce) { radialForce.radius=F(vacuumRadius); radialForce.forceMagnitude=F(vacuumPull); radialForce.enabled=true; }
                // The scrapping child starts hidden and is shown only while kills are being
                // processed.
                processingVisual=FindModelChild("ScrappingEffect"); if (processingVisual) processingVisual.gameObject.SetActive(false);
                // While active, the primary slot becomes the cancel toggle.
                if (primarySkill) primarySkill.SetSkillOverride(this, vacuumCancel, GenericSkill.SkillOverridePriority.Contextual);
                // Death events are global, so this subscribes only on the server and unsubscribes
                // in OnExit.
                if (NetworkServer.active) GlobalEventManager.onDeathProcServer += OnDeath; Util.PlaySound("Play_cleanUpDrone_vacuum_start", gameObject); Util.PlaySound("Play_cleanUpDrone_vacuum_loop", gameObject);
            }
            /// <summary>
            /// Counts enemy deaths whose body centre lies within the vacuum radius of the drone,
            /// whoever killed them.
            /// </summary>
            void OnDeath(DamageReport report) { if (!NetworkServer.active || !characterBody || report == null || !report.victimBody) return; CharacterBody victim=report.victimBody; if (!victim.teamComponent || !teamComponent || victim.teamComponent.teamIndex==teamComponent.teamIndex) return;
                // Squared distances avoid a square root: a radius of 24 compares against 576.
                if ((victim.corePosition-characterBody.corePosition).sqrMagnitude>F(vacuumRadius)*F(vacuumRadius)) return;
                // Marks the victim's model to be destroyed on death.
                queued++; if (report.victim) report.victim.NetworkdestroyModelOnDeath=true; }
            public override void FixedUpdate() { base.FixedUpdate();
                // The authority ends the vacuum once the maximum duration passes; the 0.1 s floor
                // keeps a zero setting from ending it on the first step.
                if (isAuthority && fixedAge >= Mathf.Max(.1f, F(vacuumMaxDuration))) { outer.SetNextStateToMain(); return; }
                tick+=Time.fixedDeltaTime;
                // One queued death is turned into a single pickup each second, and the refund is
                // granted only when that pickup actually spawned.
                if (NetworkServer.active) { processClock += Time.fixedDeltaTime;
                    if (queued>0 && processClock>=1f) { processClock--; queued--; bool spawned=UnityEngine.Random.value<.5f ? SpawnNativePickup(characterBody, true) : SpawnNativePickup(characterBody, false); if (spawned && resources) resources.Recover(F(vacuumTrashRecovery), F(vacuumBoostRecovery)); Util.PlaySound("Play_GG_CleanupDrone_DropHealingOrb", gameObject); }
                    // The scrapping effect and process sounds switch only when the queue changes
                    // between empty and non-empty.
                    bool processing=queued>0; if (processing!=processingVisualActive) { processingVisualActive=processing; if (processingVisual) processingVisual.gameObject.SetActive(processing); Util.PlaySound(processing ? "Play_cleanUpDrone_vacuum_process" : "Play_cleanUpDrone_vacuum_process_end", gameObject); }
                }
                // Damage ticks every 0.2 s. Subtracting rather than zeroing keeps the leftover
                // time, and clients keep the timer but deal no damage.
                if (tick<.2f) return; tick-=.2f; if (!NetworkServer.active) return;
                Vector3 origin=characterBody ? characterBody.corePosition : transform.position;
                // The overlap is centred on the drone's core and fills the shared targets buffer.
                int count=Physics.OverlapSphereNonAlloc(origin,F(vacuumRadius),targets,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
                hit.Clear();
                // Skips dead victims, repeats of the same health component, and bodies on the
                // drone's team.
                for (int i=0;i<count;i++) { HurtBox h=targets[i]?targets[i].GetComponent<HurtBox>():null; HealthComponent victim=h?h.healthComponent:null; if (!victim || !victim.alive || !hit.Add(victim)) continue; CharacterBody body=victim.body; if (!body || !body.teamComponent || !teamComponent || body.teamComponent.teamIndex==teamComponent.teamIndex) continue;
                    // The custom slow buff is skipped at exactly 50%, where AfterStats' factor 2 ×
                    // (1 − 0.5) would leave speed unchanged.
                    if (vacuumSlowBuff && !Mathf.Approximately(F(vacuumSlow),50f)) body.AddTimedBuff(vacuumSlowBuff, .4f);
                    // Each tick deals a fifth of the per-second percentage: damage 12 at 80% gives
                    // 12 × 80 / 500 = 1.92 per tick, or 9.6 per second.
                    DamageInfo damage=new DamageInfo { attacker=gameObject, inflictor=gameObject, damage=damageStat*F(vacuumDps)/500f, procCoefficient=F(vacuumProc), crit=RollCrit(), position=body.corePosition, damageType=new DamageTypeCombo(DamageType.Generic,DamageTypeExtended.Generic,DamageSource.Primary) }; victim.TakeDamage(damage); GlobalEventManager.instance.OnHitEnemy(damage, victim.gameObject); }
            }
            /// <summary>
            /// Reverses everything OnEnter set, then schedules the held-time cooldown and stops the
            /// loop sound.
            /// </summary>
            public override void OnExit() {
                // The handler must be removed here, or the global event would keep calling into a
                // finished state.
                if (NetworkServer.active) GlobalEventManager.onDeathProcServer -= OnDeath;
                if (primarySkill) primarySkill.UnsetSkillOverride(this, vacuumCancel, GenericSkill.SkillOverridePriority.Contextual);
                // Clearing vacuuming and dirtying stats removes the movement penalty.
                if (ward) ward.enabled=false; if (radialForce) radialForce.enabled=false; if (processingVisual) processingVisual.gameObject.SetActive(false); if (resources) resources.vacuuming=false; if (characterBody) characterBody.MarkAllStatsDirty();
                if (primarySkill) {
                    // Scale the cooldown between its minimum and maximum by how long the vacuum was held.
                    float usedFraction=Mathf.Clamp01(fixedAge/Mathf.Max(.1f,F(vacuumMaxDuration)));
                    // Example: held 5 s of a 20 s maximum with cooldowns 2 and 15 gives 2 + 13 ×
                    // 0.25 = 5.25 s.
                    float desired=Mathf.Lerp(F(vacuumMinCooldown),F(vacuumMaxCooldown),usedFraction);
                    // Reuses an existing adjuster rather than adding a second one.
                    VacuumCooldownAdjust adjust=GetComponent<VacuumCooldownAdjust>() ?? gameObject.AddComponent<VacuumCooldownAdjust>();
                    adjust.Schedule(primarySkill, desired);
                }
                Util.PlaySound("Stop_cleanUpDrone_vacuum_loop", gameObject); Util.PlaySound("Play_cleanUpDrone_vacuum_end", gameObject);
                base.OnExit(); }
            /// <summary>
            /// Any interrupt can replace the vacuum, including Cancel Vacuum.
            /// </summary>
            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Any;
        }
        /// <summary>
        /// True only for the remote-operation variant of the native Cleanup state on a body
        /// carrying CleanupResources, while the Vacuum changes are enabled. The native patches use
        /// this to leave other Cleanup states untouched.
        /// </summary>
        static bool NativeVacuumActive(EntityStates.Drone.Cleanup state) => state is EntityStates.Drone.CleanupRemoteOp && state.gameObject && state.GetComponent<CleanupResources>() && vacuumOn != null && vacuumOn.Value;
        /// <summary>
        /// Prefix on the native OnEnter, so the radius, pull force and duration written here are in
        /// place before the native enter code runs.
        /// </summary>
        static void NativeVacuumEnter(EntityStates.Drone.Cleanup __instance) {
            if (!NativeVacuumActive(__instance)) return;
            // Caches the native suck effect for Mass Recycling's capture effect.
            if (__instance.suckEffectPrefab && __instance.suckEffectPrefab.gameObject) nativeRecyclingSuckEffect = __instance.suckEffectPrefab.gameObject;
            __instance.radius = F(vacuumRadius); __instance.force = F(vacuumPull); __instance.duration = Mathf.Max(.1f,F(vacuumMaxDuration));
            // Setting vacuuming and dirtying stats makes AfterStats apply the vacuum movement
            // penalty.
            __instance.GetComponent<CleanupResources>().vacuuming = true; if (__instance.characterBody) __instance.characterBody.MarkAllStatsDirty();
            // Resets this instance's tick timer and the age used by NativeVacuumTick and
            // NativeVacuumExit.
            nativeVacuumTicks[__instance]=0f; nativeVacuumAge[__instance]=0f;
        }
        /// <summary>
        /// Prefix on the native FixedUpdate. When Mass Recycling has asked the vacuum to stop, the
        /// flag is consumed, the authority returns the machine to its main state, and the native
        /// FixedUpdate is skipped for that step; otherwise the native step runs.
        /// </summary>
        static bool NativeVacuumCancelOnMass(EntityStates.Drone.Cleanup __instance) {
            CleanupResources resources=__instance.GetComponent<CleanupResources>();
            if (!resources || !resources.requestVacuumStop) return true;
            resources.requestVacuumStop=false; if (__instance.isAuthority) __instance.outer.SetNextStateToMain(); return false;
        }
        /// <summary>
        /// Postfix on the native FixedUpdate that adds this class's damage ticks and slow on top of
        /// the native vacuum.
        /// </summary>
        static void NativeVacuumTick(EntityStates.Drone.Cleanup __instance) {
            if (!NativeVacuumActive(__instance) || !__instance.characterBody) return;
            // Age advances on every peer, including the authority client, so the exit cooldown can
            // be scaled there.
            nativeVacuumAge.TryGetValue(__instance,out float age); nativeVacuumAge[__instance]=age+Time.fixedDeltaTime;
            if (!NetworkServer.active) return;
            nativeVacuumTicks.TryGetValue(__instance,out float next); next+=Time.fixedDeltaTime;
            // Tick timing matches the custom Vacuum: one damage pass each 0.2 s, with leftover
            // time carried over.
            if (next < .2f) { nativeVacuumTicks[__instance]=next; return; }
            next-=.2f; nativeVacuumTicks[__instance]=next;
            Vector3 origin=__instance.characterBody.corePosition;
            int count=Physics.OverlapSphereNonAlloc(origin,F(vacuumRadius),targets,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
            nativeVacuumHits.Clear();
            for (int i=0;i<count;i++) {
                HurtBox hurt=targets[i]?targets[i].GetComponent<HurtBox>():null; HealthComponent victim=hurt?hurt.healthComponent:null;
                if (!victim || !victim.alive || !nativeVacuumHits.Add(victim)) continue;
                CharacterBody body=victim.body; if (!body || !body.teamComponent || !__instance.characterBody.teamComponent || body.teamComponent.teamIndex==__instance.characterBody.teamComponent.teamIndex) continue;
                if (vacuumSlowBuff && !Mathf.Approximately(F(vacuumSlow),50f)) body.AddTimedBuff(vacuumSlowBuff,.4f);
                // Damage grows as the victim weakens: full combined health gives ×1, half gives ×2
                // and none gives ×3.
                float missingHealthScale=3f-2f*Mathf.Clamp01(victim.combinedHealth/Mathf.Max(1f,victim.fullCombinedHealth));
                // Crit is rolled against the drone's crit stat through Util.CheckRoll with its
                // master.
                DamageInfo info=new DamageInfo { attacker=__instance.gameObject, inflictor=__instance.gameObject, damage=__instance.characterBody.damage*F(vacuumDps)/500f*missingHealthScale, procCoefficient=F(vacuumProc), crit=Util.CheckRoll(__instance.characterBody.crit,__instance.characterBody.master), position=body.corePosition, damageType=new DamageTypeCombo(DamageType.Generic,DamageTypeExtended.Generic,DamageSource.Primary) };
                victim.TakeDamage(info); GlobalEventManager.instance.OnHitEnemy(info,victim.gameObject);
            }
        }
        // Replace the native pickups with team-aware spawns; successful drops refund ability charges.
        static bool NativeVacuumCustomDrop(EntityStates.Drone.Cleanup __instance) {
            // Prefix on the native SpawnDrop. Returning false replaces the native drop with
            // dropsPerKill team-aware pickups; other states fall through to the native method.
            if (!NetworkServer.active || !NativeVacuumActive(__instance)) return true;
            int drops=Mathf.Max(1,__instance.dropsPerKill);
            bool any=false; for (int i=0;i<drops;i++) any |= SpawnNativePickup(__instance.characterBody, UnityEngine.Random.value<.5f);
            // A success is recorded for the postfix rather than refunded here.
            if (any) successfulNativeDrops.Add(__instance); return false;
        }
        /// <summary>
        /// Postfix on SpawnDrop that refunds stocks once per drop event that spawned at least one
        /// pickup, then clears the record.
        /// </summary>
        static void NativeVacuumReward(EntityStates.Drone.Cleanup __instance) {
            if (NetworkServer.active && successfulNativeDrops.Remove(__instance)) __instance.GetComponent<CleanupResources>()?.Recover(F(vacuumTrashRecovery),F(vacuumBoostRecovery));
        }
        /// <summary>
        /// Prefix on the native OnExit. It hands the native controller's pending kills to
        /// CleanupResources so processing continues after the vacuum ends, schedules the held-time
        /// cooldown, and clears the vacuum penalty.
        /// </summary>
        static void NativeVacuumExit(EntityStates.Drone.Cleanup __instance) {
            if (!NativeVacuumActive(__instance)) return;
            if (NetworkServer.active) {
                CleanupDroneController controller=__instance.GetComponent<CleanupDroneController>();
                CleanupResources resources=__instance.GetComponent<CleanupResources>();
                // Copies the native interval and drop count, so the queued pickups keep the native
                // pacing.
                if (resources && controller && controller.killsToProcess>0) resources.QueueProcessing(controller.killsToProcess, Mathf.Max(.1f,__instance.processDuration), Mathf.Max(1,__instance.dropsPerKill));
            }
            // Reads the age before removing it; an instance with no recorded age counts as 0 and
            // gets the minimum cooldown.
            nativeVacuumTicks.Remove(__instance); nativeVacuumAge.TryGetValue(__instance,out float age); nativeVacuumAge.Remove(__instance);
            GenericSkill primary=__instance.skillLocator?__instance.skillLocator.primary:null;
            if (primary) {
                // Uses the same scaling as Vacuum.OnExit, from the age kept by NativeVacuumTick.
                float usedFraction=Mathf.Clamp01(age/Mathf.Max(.1f,F(vacuumMaxDuration)));
                float desired=Mathf.Lerp(F(vacuumMinCooldown),F(vacuumMaxCooldown),usedFraction);
                VacuumCooldownAdjust adjust=__instance.GetComponent<VacuumCooldownAdjust>() ?? __instance.gameObject.AddComponent<VacuumCooldownAdjust>();
                adjust.Schedule(primary,desired);
            }
            CleanupResources native=__instance.GetComponent<CleanupResources>(); if (native) native.vacuuming=false; if (__instance.characterBody) __instance.characterBody.MarkAllStatsDirty();
        }
        /// <summary>
        /// Postfix on the native OnExit, so the deferred processing sound and effect start after
        /// the native exit code has run. It does nothing when no kills were queued.
        /// </summary>
        static void NativeVacuumExitAudio(EntityStates.Drone.Cleanup __instance) {
            if (!NativeVacuumActive(__instance) || !NetworkServer.active) return;
            CleanupResources resources=__instance.GetComponent<CleanupResources>();
            if (resources) resources.StartDeferredProcessingAudio();
        }
        /// <summary>
        /// Prepares a Cleanup Drone body prefab. It sets icons, retunes the native vacuum primary,
        /// adds a state machine and skill for each enabled ability, adds CleanupResources and the
        /// target indicator, and applies the Harmony patches once.
        /// </summary>
        internal static void Install(GameObject prefab) {
            if (!enabled.Value || !primary || !prefab) return;
            SkillLocator locator=prefab.GetComponent<SkillLocator>();
            // The primary keeps the Cleanup Drone's own icon; the other skills use recoloured vanilla icons.
            Sprite primaryIcon=RemoteDroneSkills.VanillaIcon("CleanupDroneBody", "Primary", null);
            primary.icon=primaryIcon;
            secondary.icon=MakeMechanicalIcon(RemoteDroneSkills.VanillaIcon("DrifterBody", "Secondary", primaryIcon));
            utility.icon=MakeMechanicalIcon(RemoteDroneSkills.VanillaIcon("TreebotBody", "Utility", primaryIcon));
            // Resolves the REX sonic boom effect and sound ahead of the first Suction Boost.
            LoadRexSonicBoomEffect();
            special.icon=MakeMechanicalIcon(RemoteDroneSkills.VanillaIcon("DrifterBody", "Special", primaryIcon));
            // The native primary stays in place. Its definition gets the maximum vacuum cooldown
            // and starts counting only when the skill ends, and the exit patch then shortens it.
            if (vacuumOn.Value && locator && locator.primary && locator.primary.skillDef) {
                locator.primary.skillDef.baseRechargeInterval=F(vacuumMaxCooldown);
                locator.primary.skillDef.beginSkillCooldownOnSkillEnd=true;
                RaldaLio.Log.Info("Cleanup Drone: using native Vacuum primary and cancel toggle.");
            }
            // Added only when Mass Recycling is enabled.
            if (massOn.Value && !prefab.GetComponent<CleanupTargetIndicator>()) prefab.AddComponent<CleanupTargetIndicator>();
            if (cannonOn.Value) { RemoteDroneSkills.AddMachine(prefab, CannonMachine); RemoteDroneSkills.SetSkill(prefab, "Secondary", secondary); }
            if (boostOn.Value) { RemoteDroneSkills.AddMachine(prefab, BoostMachine); RemoteDroneSkills.SetSkill(prefab, "Utility", utility); }
            if (massOn.Value) { RemoteDroneSkills.AddMachine(prefab, MassMachine); RemoteDroneSkills.SetSkill(prefab, "Special", special); }
            // The patches look for this component to recognise the bodies they affect.
            if (!prefab.GetComponent<CleanupResources>()) prefab.AddComponent<CleanupResources>();
            // The patches are global, which is why each patch method checks the instance for
            // CleanupResources or the remote-operation state before acting.
            if (!hooked) {
                hooked=true;
                var harmony = new HarmonyLib.Harmony("quameTia.sybeVia.CleanupSkills");
                // Movement penalties and the vacuum slow are applied after every stat
                // recalculation.
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), postfix: new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone), nameof(AfterStats)));
                // IsReady and CanExecute both go through AfterAvailability, so they report false
                // under the same conditions.
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.IsReady)), postfix: new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone), nameof(AfterAvailability)));
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.CanExecute)), postfix: new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone), nameof(AfterAvailability)));
                // Adjusts Drifter projectiles as they are initialised for this drone.
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(RoR2.Projectile.ProjectileManager), nameof(RoR2.Projectile.ProjectileManager.InitializeProjectile)), postfix: new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone), nameof(ConfigureNativeTrashProjectile)));
                // Adds the direct-hit damage before a marked projectile's impact is processed.
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(RoR2.Projectile.ProjectileController), nameof(RoR2.Projectile.ProjectileController.PerformImpact)), prefix: new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone), nameof(NativeTrashDirectHit)));
                Type native=typeof(EntityStates.Drone.Cleanup);
                harmony.Patch(HarmonyLib.AccessTools.Method(native,"OnEnter"), prefix:new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone),nameof(NativeVacuumEnter)));
                // The cancel-on-request check runs before the native step, and the extra damage
                // ticks run after it.
                harmony.Patch(HarmonyLib.AccessTools.Method(native,"FixedUpdate"), prefix:new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone),nameof(NativeVacuumCancelOnMass)), postfix:new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone),nameof(NativeVacuumTick)));
                // The prefix replaces the drop and the postfix grants the refund it recorded.
                harmony.Patch(HarmonyLib.AccessTools.Method(native,"SpawnDrop"), prefix:new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone),nameof(NativeVacuumCustomDrop)), postfix:new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone),nameof(NativeVacuumReward)));
                // The prefix queues kills and sets the cooldown before the native exit; the
                // postfix starts deferred audio after it.
                harmony.Patch(HarmonyLib.AccessTools.Method(native,"OnExit"), prefix:new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone),nameof(NativeVacuumExit)), postfix:new HarmonyLib.HarmonyMethod(typeof(RemoteCleanupDrone),nameof(NativeVacuumExitAudio)));
            }
        }
        /// <summary>
        /// Postfix on RecalculateStats that multiplies move speed by the active penalties and the
        /// slow factor, after the native calculation sets it.
        /// </summary>
        static void AfterStats(CharacterBody __instance) {
            CleanupResources resources=__instance ? __instance.GetComponent<CleanupResources>() : null;
            // Penalties stack multiplicatively: vacuuming at 30% and processing at 40% give 0.7 ×
            // 0.6 = 0.42 of normal speed.
            if (resources) { if (resources.vacuuming) __instance.moveSpeed *= 1f-Mathf.Clamp01(F(vacuumSpeedPenalty)/100f); if (resources.processing) __instance.moveSpeed*=1f-Mathf.Clamp01(F(massSpeedPenalty)/100f);}
            // The slow factor is 2 × (1 − slow): 80% slow gives 0.4 and 50% gives exactly 1. The
            // clamp keeps the factor between 0 and 2.
            if (vacuumSlowBuff && __instance && __instance.HasBuff(vacuumSlowBuff)) __instance.moveSpeed *= 2f*(1f-Mathf.Clamp01(F(vacuumSlow)/100f));
        }
        /// <summary>
        /// Returns the slow debuff for content registration only when the feature is enabled and
        /// Register created it.
        /// </summary>
        internal static BuffDef[] Buffs => enabled != null && enabled.Value && vacuumSlowBuff ? new[]{vacuumSlowBuff} : Array.Empty<BuffDef>();
        /// <summary>
        /// Postfix on IsReady and CanExecute. It only ever turns a true result to false, and only
        /// for drones carrying CleanupResources.
        /// </summary>
        static void AfterAvailability(GenericSkill __instance, ref bool __result) {
            if (!__result || !__instance) return; CharacterBody body=__instance.GetComponent<CharacterBody>(); CleanupResources resources=body?body.GetComponent<CleanupResources>():null; if (!resources) return;
            // While Mass Recycling is processing, every skill on the drone is unavailable.
            if (resources.processing) { __result=false; return; }
            if (__instance.skillDef != special) return;
            InputBankTest input=body.GetComponent<InputBankTest>(); if (!input) { __result=false; return; }
            // The special is also unavailable unless an enemy under the execution threshold lies
            // within range near the aim ray. This is the same search the target indicator and
            // MassRecycling use.
            __result=FindEnemy(input.GetAimRay(), body, F(massRange), F(massThreshold)/100f) != null;
        }
        /// <summary>
        /// A target must be a living, non-boss enemy with positive full health and health at or
        /// below the threshold fraction: 100 of 250 is 0.4, which passes at a threshold of 0.5.
        /// </summary>
        static bool ValidTarget(CharacterBody source, CharacterBody target, float threshold) => source && target && source!=target && target.healthComponent && target.healthComponent.alive && !target.isBoss && target.teamComponent && source.teamComponent && target.teamComponent.teamIndex != source.teamComponent.teamIndex && target.healthComponent.fullHealth>0f && target.healthComponent.health/target.healthComponent.fullHealth <= threshold;
        static CharacterBody AimEnemy(EntityStates.BaseState state, float range, float threshold) {
            Ray ray=state.GetAimRay(); return FindEnemy(ray, state.characterBody, range, threshold);
        }
        /// <summary>
        /// Picks the valid enemy whose core lies at the smallest angle from the aim direction,
        /// within range of the ray origin and under 25 degrees. It returns null when none
        /// qualifies, and it scans every body on each call.
        /// </summary>
        static CharacterBody FindEnemy(Ray ray, CharacterBody source, float range, float threshold) {
            CharacterBody best=null; float bestAngle=25f; float maxRange=Math.Max(0f,range);
            foreach (CharacterBody target in CharacterBody.readOnlyInstancesList) {
                if (!ValidTarget(source,target,threshold)) continue;
                // Range is tested on squared distance from the ray origin to the body centre.
                Vector3 direction=target.corePosition-ray.origin; if (direction.sqrMagnitude>maxRange*maxRange) continue;
                // A strictly smaller angle wins, so on a tie the first body in the list is kept.
                float angle=Vector3.Angle(ray.direction, direction); if (angle<bestAngle) { best=target; bestAngle=angle; }
            }
            return best;
        }
        /// <summary>
        /// Level-independent base maximum health, floored at 1.
        /// </summary>
        static float BaseHealth(CharacterBody enemy) => enemy ? Mathf.Max(1f, enemy.baseMaxHealth) : 1f;
        /// <summary>
        /// Multiplies base health by the health boost of the first elite definition whose passive
        /// buff the enemy has. Non-elites, lookups that find nothing, and any reflection failure
        /// all return the input unchanged.
        /// </summary>
        static float EliteAdjustedBaseHealth(CharacterBody enemy, float baseHealth) {
            if (!enemy || !enemy.isElite) return baseHealth;
            // Elite health multipliers are represented by EliteDef.healthBoostCoefficient; reflection
            // avoids a hard compile dependency on the members' layout.
            try {
                Type catalogType=typeof(EliteCatalog);
                // The elite list is read as a static field or property by name, so either layout
                // works.
                object raw=catalogType.GetField("eliteDefs",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)?.GetValue(null) ??
                           catalogType.GetProperty("eliteDefs",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)?.GetValue(null,null);
                if (!(raw is System.Collections.IEnumerable defEnumerable)) return baseHealth;
                foreach (object eliteDef in defEnumerable) {
                    if (eliteDef == null) continue;
                    Type eliteType=eliteDef.GetType();
                    object eliteEquipment=eliteType.GetField("eliteEquipmentDef",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)?.GetValue(eliteDef) ??
                              eliteType.GetProperty("eliteEquipmentDef",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)?.GetValue(eliteDef,null);
                    if (eliteEquipment == null) continue;
                    Type eliteEquipmentType=eliteEquipment.GetType();
                    object rawBuff=eliteEquipmentType.GetField("passiveBuffDef",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)?.GetValue(eliteEquipment) ??
                                   eliteEquipmentType.GetProperty("passiveBuffDef",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)?.GetValue(eliteEquipment,null);
                    // An elite type counts only if its equipment's passive buff is on the enemy.
                    if (!(rawBuff is BuffDef passiveBuff) || !passiveBuff || !enemy.HasBuff(passiveBuff)) continue;
                    object rawHealth=eliteType.GetField("healthBoostCoefficient",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)?.GetValue(eliteDef) ??
                                      eliteType.GetProperty("healthBoostCoefficient",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)?.GetValue(eliteDef,null);
                    // Multipliers below 1 are raised to 1; base 300 with a coefficient of 4 gives
                    // 1200.
                    if (rawHealth != null) return baseHealth * Mathf.Max(1f, Convert.ToSingle(rawHealth));
                }
            } catch (Exception e) { RaldaLio.Log.Warning("Cleanup Mass Recycling: could not resolve elite health multiplier: "+e.Message); }
            return baseHealth;
        }
        /// <summary>
        /// Maps health to tiers 0 to 3 with strict less-than tests: with the defaults, 199 is tier
        /// 0, 200 is tier 1 and 900 is tier 3.
        /// </summary>
        static int Tier(float hp) => hp<F(smallThreshold)?0:hp<F(mediumThreshold)?1:hp<F(largeThreshold)?2:3;
        // Spawns the same health or money pack that the native Cleanup state drops.
        static bool SpawnNativePickup(CharacterBody source, bool healing) {
            // Server only. It returns true only when a pickup was actually spawned, which is what
            // gates the stock refunds elsewhere.
            if (!NetworkServer.active || !source || !source.teamComponent) return false;
            // Uses the native Cleanup state's static health or money pack assets.
            RoR2.AsyncManagement.EntityStateGameObject asset=healing ? EntityStates.Drone.Cleanup.healthPackPrefab : EntityStates.Drone.Cleanup.moneyPackPrefab;
            if (!asset || !asset.gameObject) return false;
            Transform directPoint=null; Transform model=source.modelLocator ? source.modelLocator.modelTransform : null; ChildLocator childLocator=model?model.GetComponent<ChildLocator>():null;
            // Spawns at the model's drop child when it exists, otherwise at the body centre.
            if (childLocator!=null && !String.IsNullOrEmpty(EntityStates.Drone.Cleanup.healthDropTransformString)) directPoint=childLocator.FindChild(EntityStates.Drone.Cleanup.healthDropTransformString);
            Vector3 pos=directPoint?directPoint.position:source.corePosition;
            GameObject pickup=UnityEngine.Object.Instantiate(asset.gameObject,pos,UnityEngine.Random.rotation); if (!pickup) return false;
            // Unless the multiplayer option allows it, the pickup ignores collision with the
            // drone's own collider.
            if (!MultiplayerDrones.CanCollectOwnDronePickups) { Collider own=source.GetComponent<Collider>(), created=pickup.GetComponent<Collider>(); if (own && created) Physics.IgnoreCollision(own,created); }
            // The pickup is put on the drone's team.
            TeamFilter tf=pickup.GetComponent<TeamFilter>(); if (tf) tf.teamIndex=source.teamComponent.teamIndex;
            // Healing and gold values and the scale are copied from the native Cleanup state's
            // static settings.
            if (healing) { RoR2.HealthPickup native=pickup.GetComponentInChildren<RoR2.HealthPickup>(); if (native) { native.flatHealing=EntityStates.Drone.Cleanup.healthOrbFlatHealing; native.fractionalHealing=EntityStates.Drone.Cleanup.healthOrbFractionalHealing; } pickup.transform.localScale=Vector3.one*EntityStates.Drone.Cleanup.healthOrbScale; }
            else { MoneyPickup native=pickup.GetComponentInChildren<MoneyPickup>(); if (native) native.baseGoldReward=EntityStates.Drone.Cleanup.goldPackValue; pickup.transform.localScale=Vector3.one*EntityStates.Drone.Cleanup.goldPackScale; }
            // NetworkServer.Spawn makes the pickup exist on clients.
            NetworkServer.Spawn(pickup); return true;
        }
        /// <summary>
        /// Spawns Mass Recycling rewards for a tier chosen from base health, then refunds stocks.
        /// </summary>
        static void ProcessRewards(CharacterBody source,float hp) {
            if (!NetworkServer.active || !source) return;
            // Gold, healing, ammo and boost amounts come from the tier's settings. For example,
            // 300 base health with the defaults is tier 1: 2 gold, 3 healing, 6 ammo and 2 boost.
            int t=Tier(hp); int gold=Mathf.Max(0, t==0?I(smallGold):t==1?I(mediumGold):t==2?I(largeGold):I(hugeGold));
            int heal=Mathf.Max(0, t==0?I(smallHeal):t==1?I(mediumHeal):t==2?I(largeHeal):I(hugeHeal));
            int ammo=t==0?I(smallAmmo):t==1?I(mediumAmmo):t==2?I(largeAmmo):I(hugeAmmo);
            float boost=t==0?F(smallBoost):t==1?F(mediumBoost):t==2?F(largeBoost):F(hugeBoost);
            int goldSpawned=0, healSpawned=0;
            // Each pickup is spawned separately, and only successes are counted, for the debug
            // log.
            for (int i=0;i<gold;i++) if (SpawnNativePickup(source,false)) goldSpawned++;
            for (int i=0;i<heal;i++) if (SpawnNativePickup(source,true)) healSpawned++;
            // Rewards are granted for the attempted pickup budget, regardless of how many spawns succeeded.
            source.GetComponent<CleanupResources>()?.Recover(ammo,boost);
            if (Config.ConfigManager.DebugOptionsEnabled) RaldaLio.Log.Info($"Cleanup Mass Recycling: tier {t}, gold {goldSpawned}/{gold}, healing {healSpawned}/{heal}, ammo {ammo}, boost {boost}.");
        }
        /// <summary>
        /// Postfix on ProjectileManager.InitializeProjectile. Harmony binds the two parameters by
        /// name, so they must keep the patched method's parameter names.
        /// </summary>
        static void ConfigureNativeTrashProjectile(RoR2.Projectile.ProjectileController projectileController, RoR2.Projectile.FireProjectileInfo fireProjectileInfo) {
            // Patch the native Drifter projectile when it is fired by a remotely operated Cleanup Drone.
            if (!projectileController || !fireProjectileInfo.owner || !fireProjectileInfo.owner.GetComponent<CleanupResources>()) return;
            // Only the Drifter prefab fired by a drone carrying CleanupResources is changed.
            GameObject donor = FindDrifterJunkProjectile();
            if (!donor || fireProjectileInfo.projectilePrefab != donor) return;
            ProjectileImpactExplosion explosion = projectileController.GetComponent<ProjectileImpactExplosion>();
            ProjectileDamage damage = projectileController.GetComponent<ProjectileDamage>();
            if (!explosion || !damage) { RaldaLio.Log.Warning("Cleanup Trash Cannon: native projectile lacks ProjectileImpactExplosion or ProjectileDamage."); return; }
            // The marker lets NativeTrashDirectHit apply the direct damage once.
            projectileController.gameObject.AddComponent<NativeTrashProjectileMarker>();
            // Fired damage is the larger of the direct and blast values; scale the blast relative to it.
            float direct = Mathf.Max(0f, F(cannonDirect));
            float blast = Mathf.Max(0f, F(cannonBlast));
            // The floor keeps the division below defined when both settings are zero.
            float fired = Mathf.Max(.0001f, Mathf.Max(direct, blast));
            projectileController.procCoefficient = 1f;
            explosion.blastRadius = F(cannonRadius);
            // Example: direct 100 and blast 50 fire at 100%, so the blast coefficient is 0.5; with
            // blast 150 the shot fires at 150% and the blast coefficient is 1.
            explosion.blastDamageCoefficient = blast / fired;
            explosion.blastProcCoefficient = F(cannonBlastProc);
            explosion.falloffModel = BlastAttack.FalloffModel.SweetSpot;
        }
        /// <summary>
        /// Prefix on PerformImpact. Before a marked projectile's native impact runs, it applies the
        /// direct hit to an enemy it struck and stuns that enemy for 1 s.
        /// </summary>
        static void NativeTrashDirectHit(RoR2.Projectile.ProjectileController __instance, RoR2.Projectile.ProjectileImpactInfo impactInfo) {
            NativeTrashProjectileMarker marker = __instance ? __instance.GetComponent<NativeTrashProjectileMarker>() : null;
            // Direct hits are skipped when the direct percentage is 0 or the hit has already
            // happened.
            if (!marker || marker.dealtDirectHit || !NetworkServer.active || F(cannonDirect) <= 0f) return;
            HurtBox hurtBox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
            // The owner itself is never hit.
            if (!victim || !victim.alive || !__instance.owner || victim.gameObject == __instance.owner) return;
            CharacterBody owner = __instance.owner.GetComponent<CharacterBody>();
            if (!owner || !owner.teamComponent || !victim.body || !victim.body.teamComponent || owner.teamComponent.teamIndex == victim.body.teamComponent.teamIndex) return;
            // Set before the damage lookup, so the direct hit is spent even when ProjectileDamage
            // is absent.
            marker.dealtDirectHit = true;
            ProjectileDamage damage = __instance.GetComponent<ProjectileDamage>();
            if (!damage) return;
            // The projectile was fired at the larger percentage, so its damage is scaled back:
            // damage fired at the 150% level is multiplied by 100 / 150 to give 100%.
            DamageInfo info = new DamageInfo { attacker=__instance.owner, inflictor=__instance.gameObject, damage=damage.damage * F(cannonDirect) / Mathf.Max(.0001f, Mathf.Max(F(cannonDirect), F(cannonBlast))), crit=damage.crit, procCoefficient=F(cannonDirectProc), position=impactInfo.estimatedPointOfImpact, damageType=new DamageTypeCombo(DamageType.Generic,DamageTypeExtended.Generic,DamageSource.Secondary) };
            victim.TakeDamage(info); GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject); SetStateOnHurt stun = victim.GetComponent<SetStateOnHurt>(); if (stun) stun.SetStun(1f);
        }
        /// <summary>
        /// Draws a 96 by 96 icon pixel by pixel from rectangle, circle and diagonal-cut tests.
        /// Later tests overwrite earlier ones, so their order decides which shape is on top.
        /// </summary>
        static Sprite MakeTrashCannonIcon() {
            if (trashCannonIcon) return trashCannonIcon;
            const int SIZE=96; Texture2D texture=new Texture2D(SIZE,SIZE,TextureFormat.RGBA32,false); texture.name="MELREVEX_TrashCannonIconTexture";
            Color32[] pixels=new Color32[SIZE*SIZE];
            Color32 dark=new Color32(31,53,69,255), inner=new Color32(16,35,49,255), trim=new Color32(117,167,188,255), bright=new Color32(200,233,240,255), muzzle=new Color32(79,123,145,255);
            for (int y=0;y<SIZE;y++) for (int x=0;x<SIZE;x++) {
                // Offsets from the centre pixel, used by the circle tests.
                float px=x-48f, py=y-48f;
                bool beam=x>=19 && x<=35 && y>=32 && y<=60, body=x>=35 && x<=54 && y>=37 && y<=55;
                bool groove=x>=23 && x<=30 && y>=37 && y<=55;
                // Squared radii: 196 and 81 give circles of radius 14 and 9 around a point offset
                // from the centre.
                bool cap=(px-17f)*(px-17f)+(py+1f)*(py+1f)<196f;
                bool innerCap=(px-17f)*(px-17f)+(py+1f)*(py+1f)<81f;
                // These three blocks are cut along a diagonal by the x−y or x+y test, giving
                // triangles.
                bool rearVent=x>=69 && x<=80 && y>=64 && y<=76 && x-y>=0;
                bool topVent=x>=74 && x<=86 && y>=19 && y<=33 && x+y>=103;
                bool frontGrille=x>=53 && x<=64 && y>=70 && y<=82 && x+y>=130;
                Color32 c=dark;
                if (beam||body) c=trim; if (groove) c=inner; if (cap) c=muzzle; if (innerCap) c=bright;
                if (rearVent||topVent||frontGrille) c=bright;
                bool stroke=x>=57 && x<=62 && y>=22 && y<=27, strokeB=x>=78 && x<=83 && y>=45 && y<=50, chevron=x>=57 && x<=62 && y>=62 && y<=67;
                if (stroke||strokeB||chevron) c=trim;
                pixels[y*SIZE+x]=c; }
            // Uploads the pixels without updating mip maps.
            texture.SetPixels32(pixels); texture.Apply(false,false);
            trashCannonIcon=Sprite.Create(texture,new Rect(0,0,SIZE,SIZE),new Vector2(.5f,.5f),100f); trashCannonIcon.name="MELREVEX_TrashCannonIcon"; return trashCannonIcon;
        }
        /// <summary>
        /// Draws a 96 by 96 icon: a segmented ring over a solid guide ring, a dark core, and a
        /// light stem with a crossbar. Untouched pixels stay fully transparent.
        /// </summary>
        static Sprite MakeRecyclingIcon() {
            if (recyclingIcon) return recyclingIcon;
            const int size=96; Texture2D texture=new Texture2D(size,size,TextureFormat.RGBA32,false); texture.name="MELREVEX_MassRecyclingIconTexture";
            Color32[] pixels=new Color32[size*size];
            Color32 teal=new Color32(116,160,184,255), highlight=new Color32(197,235,246,255), shadow=new Color32(42,92,125,255);
            for (int y=0;y<size;y++) for (int x=0;x<size;x++) {
                // The half-pixel offset puts the centre between the middle pixels of the
                // even-sized grid.
                float px=x-47.5f, py=y-47.5f;
                float distance=Mathf.Sqrt(px*px+py*py), angle=Mathf.Atan2(py,px);
                // |sin(6θ)| repeats every 30 degrees, so the threshold splits the ring into 12
                // segments.
                bool ring=distance>=30f && distance<38f && Mathf.Abs(Mathf.Sin(angle*6f))>.72f;
                bool guide=distance>=26f && distance<32f;
                bool core=distance<15f;
                bool stem=Mathf.Abs(px)<5f && py>-15f && py<15f;
                bool crossbar=Mathf.Abs(py+8f)<3f && Mathf.Abs(px)<18f;
                if (guide||ring) pixels[y*size+x]=teal;
                if (core) pixels[y*size+x]=shadow;
                if (stem||crossbar) pixels[y*size+x]=highlight;
            }
            texture.SetPixels32(pixels); texture.Apply(false,false);
            recyclingIcon=Sprite.Create(texture,new Rect(0,0,size,size),new Vector2(.5f,.5f),100f); recyclingIcon.name="MELREVEX_MassRecyclingIcon"; return recyclingIcon;
        }
        /// <summary>
        /// Returns a tinted, opaque copy of a sprite. Each pixel's brightness becomes a blue-grey
        /// tone laid over a dark backing by its alpha; on failure the original sprite is returned.
        /// </summary>
        static Sprite MakeMechanicalIcon(Sprite original) {
            if (!original || !original.texture) return original;
            RenderTexture temporary = null, previous = RenderTexture.active;
            Texture2D normalised = null;
            try {
                // A sprite's rectangle can extend beyond a small atlas-derived icon, causing ReadPixels()
                // to reject the copy. Blit the real source texture at scale 1, then crop to the sprite rectangle.
                Rect source=original.textureRect;
                // Sizes come from the sprite's rectangle within its texture, at least 1 pixel
                // each.
                int width=Mathf.Max(1,Mathf.RoundToInt(source.width)), height=Mathf.Max(1,Mathf.RoundToInt(source.height));
                // The whole source texture is copied into a temporary render texture, because
                // ReadPixels reads from the active render target.
                temporary=RenderTexture.GetTemporary(original.texture.width,original.texture.height,0,RenderTextureFormat.ARGB32);
                Graphics.Blit(original.texture,temporary);
                RenderTexture.active=temporary;
                normalised=new Texture2D(width,height,TextureFormat.RGBA32,false);
                // Reads just the sprite's rectangle.
                normalised.ReadPixels(new Rect(source.x,source.y,width,height),0,0);
                Color[] pixels=normalised.GetPixels();
                for (int i=0;i<pixels.Length;i++) {
                    Color p=pixels[i];
                    // Rec. 709 luminance weights.
                    float shade=0.2126f*p.r+0.7152f*p.g+0.0722f*p.b;
                    // Scaling red down and blue up gives the blue-grey tint: mid grey 0.5 becomes
                    // 0.35, 0.44, 0.565.
                    Color mechanical=new Color(Mathf.Clamp01(shade*0.70f),Mathf.Clamp01(shade*0.88f),Mathf.Clamp01(shade*1.13f),1f);
                    Color backing=new Color(0.12f,0.20f,0.26f,1f);
                    // Transparent pixels become the backing colour, so the output has no
                    // transparency.
                    pixels[i]=Color.Lerp(backing,mechanical,p.a);
                }
                normalised.SetPixels(pixels);
                normalised.Apply(false,false);
                // Keeps the source's pixels-per-unit, so the icon displays at the same size.
                return Sprite.Create(normalised,new Rect(0,0,width,height),new Vector2(.5f,.5f),original.pixelsPerUnit);
            } catch (Exception e) {
                RaldaLio.Log.Warning("Cleanup Sonic Boom: icon recolour failed: "+e.Message);
                if (normalised) UnityEngine.Object.Destroy(normalised);
                return original;
            } finally {
                // Always restores the previous active render texture and releases the temporary
                // one, even after a failure.
                RenderTexture.active=previous;
                if (temporary!=null) RenderTexture.ReleaseTemporary(temporary);
            }
        }
        /// <summary>
        /// Cached REX sonic boom effect and sound, read from the FireSonicBoom state configuration.
        /// </summary>
        static RoR2.AsyncManagement.EntityStateGameObject rexSonicBoomEffect;
        static string rexSonicBoomSound;
        static void LoadRexSonicBoomEffect() {
            // Returns early once the effect is known; while it stays null, the lookup runs again
            // on the next call.
            if (rexSonicBoomEffect != null) return;
            // Resolve REX's sonic boom effect and sound from its state configuration.
            try {
                // A throwaway state instance receives the configuration's field values, which is
                // how the effect and sound are read.
                EntityStates.Treebot.Weapon.FireSonicBoom fireState = new EntityStates.Treebot.Weapon.FireSonicBoom();
                EntityStateConfiguration fireConfiguration=LegacyResourcesAPI.Load<EntityStateConfiguration>("EntityStateConfigurations/EntityStates.Treebot.Weapon.FireSonicBoom");
                if (!fireConfiguration) foreach (EntityStateConfiguration candidate in Resources.FindObjectsOfTypeAll<EntityStateConfiguration>()) if (candidate && candidate.name.IndexOf("FireSonicBoom", StringComparison.OrdinalIgnoreCase)>=0) { fireConfiguration=candidate; break; }
                if (fireConfiguration) fireConfiguration.BuildInstanceInitializer()?.Invoke(fireState);
                rexSonicBoomEffect = fireState.fireEffectPrefab;
                rexSonicBoomSound = fireState.sound;
                if (rexSonicBoomEffect == null) RaldaLio.Log.Warning("Cleanup Sonic Boom: REX fireEffectPrefab was not resolved from its state configuration."); else RaldaLio.Log.Info("Cleanup Sonic Boom: REX effect resolved from state configuration.");
                if (string.IsNullOrEmpty(rexSonicBoomSound)) RaldaLio.Log.Warning("Cleanup Sonic Boom: REX state sound was not configured; using fallback events.");
            } catch (Exception e) { RaldaLio.Log.Warning("Cleanup Sonic Boom: REX state-configuration lookup failed: " + e.Message); }
        }
        /// <summary>
        /// True when the type has any instance method named SetPosition, whatever its parameters.
        /// </summary>
        static bool HasMotorSetPosition(Type motorType) { foreach (System.Reflection.MethodInfo method in motorType.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) if (method.Name=="SetPosition") return true; return false; }
        /// <summary>
        /// Spawns the REX effect at the drone, facing the blast direction; without a resolved
        /// effect nothing is shown.
        /// </summary>
        static void PlaySonicBoomEffect(Vector3 origin, Vector3 direction) {
            if (rexSonicBoomEffect == null) LoadRexSonicBoomEffect();
            if (rexSonicBoomEffect == null) return;
            // The final false means the effect is spawned locally on each peer that calls this.
            try { EffectManager.SpawnEffect(rexSonicBoomEffect, new EffectData { origin=origin, rotation=Util.QuaternionSafeLookRotation(direction) }, false); }
            catch (Exception e) { RaldaLio.Log.Warning("Cleanup Sonic Boom: native effect failed: "+e.Message); }
        }
        /// <summary>
        /// Fires a fan of Drifter projectiles from the aim ray on the authority, then holds the
        /// state for the shot interval.
        /// </summary>
        public sealed class TrashCannon: EntityStates.BaseState {
            /// <summary>
            /// Only the authority fires; other peers return before the launch sound too.
            /// </summary>
            public override void OnEnter() { base.OnEnter(); if (!isAuthority) return;
                // The projectile must be in ProjectileCatalog to be fired; otherwise nothing is
                // fired and a warning is logged.
                GameObject projectile = FindDrifterJunkProjectile();
                // Never substitute Commando's FMJ at runtime; require the registered Drifter projectile.
                if (!projectile || ProjectileCatalog.GetProjectileIndex(projectile) < 0) RaldaLio.Log.Warning("Cleanup Trash Cannon: native Drifter projectile unavailable or not registered; no fallback projectile fired.");
                else {
                    // The count is kept between 1 and 64 and the spread between 0 and 89 degrees.
                    Ray ray=GetAimRay(); int count=Mathf.Clamp(I(cannonCount),1,64); float spread=Mathf.Clamp(F(cannonSpread),0f,89f);
                    Quaternion forward=Util.QuaternionSafeLookRotation(ray.direction);
                    // Each projectile carries the larger of the direct and blast percentages, and
                    // ConfigureNativeTrashProjectile and NativeTrashDirectHit scale both parts
                    // down from it.
                    float damage=this.damageStat*Mathf.Max(.0001f,Mathf.Max(F(cannonDirect),F(cannonBlast)))/100f;
                    // Projectile 0 flies straight. The rest are spaced evenly around a ring
                    // starting 45 degrees round, each tilted out by the spread; with 5 scraps the
                    // ring angles are 45, 135, 225 and 315.
                    for (int i=0;i<count;i++) { Quaternion rotation=forward;
                        // One forward shot plus a ring of dispersed shots; never
                        // two identical forward projectiles.
                        if (i>0) { float angle=360f*(i-1)/Mathf.Max(1,count-1)+45f; rotation=forward*Quaternion.AngleAxis(angle,Vector3.forward)*Quaternion.AngleAxis(spread,Vector3.up); }
                        // Speed is at least 1 m/s, and crit is rolled per projectile.
                        ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab=projectile, position=ray.origin, rotation=rotation, owner=gameObject, damage=damage, crit=RollCrit(), speedOverride=Mathf.Max(1f,F(cannonSpeed)) }); }
                }
                Util.PlaySound("Play_drifter_cleanup_throw_launch", gameObject); }
            /// <summary>
            /// The state lasts at least 0.05 s, which sets the fastest shot rate while the button
            /// is held.
            /// </summary>
            public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge>=Mathf.Max(.05f,F(cannonInterval)) && isAuthority) outer.SetNextStateToMain(); }
            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Skill;
        }
        /// <summary>
        /// Cone blast in the aim direction. On entry the server damages and knocks back enemies in
        /// the cone, and the authority pushes the drone backwards once on its first step, ending
        /// the state after 0.1 s.
        /// </summary>
        public sealed class SuctionBoost: EntityStates.BaseState {
            Vector3 forward; bool launched;
            /// <summary>
            /// A zero aim direction falls back to the body's forward.
            /// </summary>
            public override void OnEnter() { base.OnEnter(); forward=GetAimRay().direction.normalized; if (forward.sqrMagnitude<.01f) forward=transform.forward;
                Vector3 origin=characterBody?characterBody.corePosition:transform.position;
                // The REX sound is used when resolved, otherwise a fixed event.
                Util.PlaySound(!string.IsNullOrEmpty(rexSonicBoomSound)?rexSonicBoomSound:"Play_treeBot_shift_shoot", gameObject);
                PlaySonicBoomEffect(origin, forward);
                if (NetworkServer.active) {
                    // The range is at least 0.1 m, and every collider on every layer within it is
                    // gathered.
                    float range=Mathf.Max(.1f,F(boostRange));
                    // Knockback is applied once per struck target.
                    Collider[] targetsThisTick = Physics.OverlapSphere(origin, range, ~0, QueryTriggerInteraction.Collide);
                    // The half-angle is kept between 1 and 179 degrees and compared as a cosine:
                    // 45 degrees gives about 0.707, so targets more than 45 degrees off the aim
                    // are skipped.
                    float halfAngle=Mathf.Clamp(F(boostHalfAngle),1f,179f), coneCosine=Mathf.Cos(halfAngle*Mathf.Deg2Rad);
                    // A body can own several colliders; strike each health component once.
                    HashSet<HealthComponent> struck=new HashSet<HealthComponent>();
                    int struckCount=0;
                    foreach (Collider collider in targetsThisTick) {
                        if (!collider) continue;
                        // The hurtbox may sit on the collider or on a parent.
                        HurtBox hurtBox=collider.GetComponent<HurtBox>() ?? collider.GetComponentInParent<HurtBox>();
                        if (!hurtBox || !hurtBox.healthComponent) continue;
                        // Colliders that do not resolve to a health component were skipped above;
                        // dead bodies, self and allies are skipped next.
                        HealthComponent health=hurtBox.healthComponent;
                        // Skip dead targets, self and allies.
                        if (!health.alive || !health.body || !FriendlyFireManager.ShouldSplashHitProceed(health, GetTeam())) continue;
                        Vector3 toTarget=health.body.corePosition-origin;
                        // Distance is measured to the body centre; a target within 0.1 m of the
                        // origin is hit whatever its direction.
                        if (toTarget.sqrMagnitude>range*range || (toTarget.sqrMagnitude>.01f && Vector3.Dot(toTarget.normalized,forward)<coneCosine)) continue;
                        // A body with several colliders is struck once.
                        if (!struck.Add(health)) continue;
                        // Knockback points away from the drone, or along the aim for a target at
                        // the origin.
                        Vector3 dir=toTarget.sqrMagnitude>.01f?toTarget.normalized:forward;
                        // The damage carries no force; knockback is applied separately below.
                        DamageInfo hit=new DamageInfo { attacker=gameObject, inflictor=gameObject, damage=this.damageStat*Mathf.Max(0f,F(boostDamage))/100f, crit=RollCrit(), procCoefficient=Mathf.Max(0f,F(boostProc)), position=hurtBox.transform.position, force=Vector3.zero, inflictedHurtbox=hurtBox, damageType=new DamageTypeCombo(DamageType.Generic,DamageTypeExtended.Generic,DamageSource.Utility) };
                        // Knockback is applied before damage.
                        health.TakeDamageForce(dir*Mathf.Max(0f,F(boostKnockback)),true,true);
                        health.TakeDamage(hit);
                        struckCount++;
                        if (GlobalEventManager.instance) GlobalEventManager.instance.OnHitEnemy(hit,health.gameObject);
                    }
                    // Logs when the sweep found colliders but none qualified.
                    if (struckCount==0) RaldaLio.Log.Warning($"Cleanup Sonic Boom: physics query returned {targetsThisTick.Length} colliders, but no valid enemies inside the cone.");
                }
            }
            /// <summary>
            /// Only the authority applies recoil and ends the state.
            /// </summary>
            public override void FixedUpdate() { base.FixedUpdate(); if (!isAuthority) return;
                // Recoil is applied once and reduced by the vacuum penalty: 65 m/s with a 30%
                // penalty gives 45.5 m/s backwards.
                if (!launched) { launched=true; float backward=Mathf.Max(0f,F(boostLaunchSpeed)); CleanupResources sourceResources=gameObject.GetComponent<CleanupResources>(); if (sourceResources && sourceResources.vacuuming) backward *= 1f-Mathf.Clamp01(F(vacuumSpeedPenalty)/100f); ApplyRecoilVelocity(-forward*backward); }
                if (fixedAge>=.1f) outer.SetNextStateToMain(); }
            /// <summary>
            /// Adds velocity to the first mover found: a velocityAuthority property or field on a
            /// PseudoCharacterMotor, then the CharacterMotor, then a non-kinematic Rigidbody.
            /// </summary>
            void ApplyRecoilVelocity(Vector3 deltaVelocity) {
                if (deltaVelocity.sqrMagnitude<=0f) return;
                // Flying bodies use a PseudoCharacterMotor; add to its velocityAuthority property or field
                // before falling back to the CharacterMotor or Rigidbody.
                Component altMotor=gameObject.GetComponent("PseudoCharacterMotor");
                // Any reflection failure is logged, and the CharacterMotor or Rigidbody path is
                // tried next.
                if (altMotor) {
                    try {
                        Type type=altMotor.GetType();
                        System.Reflection.PropertyInfo property=type.GetProperty("velocityAuthority",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
                        // The property is used only if it is a readable and writable Vector3.
                        if (property!=null && property.CanRead && property.CanWrite && property.PropertyType==typeof(Vector3)) { Vector3 current=(Vector3)property.GetValue(altMotor,null); property.SetValue(altMotor,current+deltaVelocity,null); return; }
                        System.Reflection.FieldInfo field=type.GetField("velocityAuthority",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
                        if (field!=null && field.FieldType==typeof(Vector3)) { field.SetValue(altMotor,(Vector3)field.GetValue(altMotor)+deltaVelocity); return; }
                    } catch (Exception e) { RaldaLio.Log.Warning("Cleanup Sonic Boom: flight velocity impulse failed: " + e.Message); }
                }
                if (characterMotor) characterMotor.velocity += deltaVelocity;
                else { Rigidbody body=gameObject.GetComponent<Rigidbody>(); if (body && !body.isKinematic) body.velocity += deltaVelocity; }
            }

            /// <summary>
            /// Only PrioritySkill-level interrupts or higher can cut the blast short.
            /// </summary>
            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// Shows the Huntress tracking indicator on the enemy Mass Recycling would pick, only for
        /// the controlling player and only while the special has enough stock.
        /// </summary>
        sealed class CleanupTargetIndicator: MonoBehaviour {
            Indicator indicator; CharacterBody owner; InputBankTest input;
            /// <summary>
            /// Without the indicator prefab, the component does nothing.
            /// </summary>
            void Awake() { owner=GetComponent<CharacterBody>(); input=GetComponent<InputBankTest>(); GameObject prefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator"); if (prefab) indicator=new Indicator(gameObject,prefab); }
            void FixedUpdate() {
                if (indicator==null) return;
                GenericSkill special=owner && owner.skillLocator ? owner.skillLocator.special : null;
                // Ready means the slot holds this class's special and has at least its required
                // stock, minimum 1.
                bool ready=special && special.skillDef==RemoteCleanupDrone.special && special.stock>=Mathf.Max(1,special.skillDef.requiredStock);
                // Uses the same FindEnemy search and settings as AfterAvailability, so the marked
                // enemy is the one that allows the special.
                CharacterBody target=ready && owner && owner.hasEffectiveAuthority && input ? FindEnemy(input.GetAimRay(), owner, F(massRange), F(massThreshold)/100f) : null;
                // With no target the indicator is switched off.
                indicator.active=target; indicator.targetTransform=target?target.transform:null;
            }
            void OnDisable() { if (indicator!=null) indicator.active=false; }
        }

        /// <summary>
        /// Execute-and-process special. On entry it picks the aimed enemy and makes it immune and
        /// stunned, then pulls it toward the drone each step until their hurtbox surfaces touch.
        /// The server then kills it, processing runs for a health-based time with skills locked,
        /// and rewards spawn when it ends; a capture that times out or loses its target fails with
        /// a shorter cooldown.
        /// </summary>
        public sealed class MassRecycling: EntityStates.BaseState {
            /// <summary>
            /// executed latches once the target is captured, and failed makes the next FixedUpdate
            /// exit. cooldownScheduled, immunityApplied, processingEffectActive and rewarded each
            /// make their step happen once.
            /// </summary>
            CharacterBody target, protectedTarget; Transform scrappingEffect; float baseHealth, processingHealth, processingAge, processDuration; bool executed, failed, cooldownScheduled, immunityApplied, processingEffectActive, rewarded;
            CleanupResources resources;
            GenericSkill specialSkill;
            public override void OnEnter() { base.OnEnter(); resources=GetComponent<CleanupResources>(); specialSkill=skillLocator?skillLocator.special:null; target=AimEnemy(this, F(massRange), F(massThreshold)/100f);
                // A missing or god-mode target fails at once, and the exit happens on the next
                // FixedUpdate.
                if (!target || (target.healthComponent && target.healthComponent.godMode)) { Fail(); return; }
                // Caches the native suck effect from a native Cleanup state currently running on
                // the body, if there is one.
                if (!nativeRecyclingSuckEffect) foreach (var machine in gameObject.GetComponents<EntityStateMachine>()) { var native=machine.state as EntityStates.Drone.Cleanup; if (native!=null && native.suckEffectPrefab && native.suckEffectPrefab.gameObject) { nativeRecyclingSuckEffect=native.suckEffectPrefab.gameObject; break; } }
                // Base health picks the reward tier, and elite-adjusted health sets the processing
                // time.
                baseHealth=BaseHealth(target); processingHealth=EliteAdjustedBaseHealth(target,baseHealth);
                // Starts the lockout and, through the prefix patch, asks a running native vacuum
                // to stop.
                if (resources) { resources.processing=true; resources.recyclingLockoutRemaining=1f; resources.requestVacuumStop=resources.vacuuming; }
                // Refreshes stats so the processing movement penalty applies.
                if (characterBody) characterBody.MarkAllStatsDirty();
                if (NetworkServer.active) {
                    // Brief immunity keeps the target alive until capture. It is removed at execution, interrupt or timeout.
                    target.AddBuff(RoR2Content.Buffs.Immune); protectedTarget=target; immunityApplied=true;
                    // The stun lasts the capture timeout, at least 0.35 s, and is renewed at 0.35
                    // s every step while pulling.
                    SetStateOnHurt hurt=target.GetComponent<SetStateOnHurt>(); if (hurt) hurt.SetStun(Mathf.Max(.35f,F(massCapture)));
                }
                Util.PlaySound("Play_GG_CleanupDrone_Vacuum_AOE", gameObject); }
            /// <summary>
            /// Removes the immune buff once, from the body it was given to.
            /// </summary>
            void ReleaseTargetImmunity() { if (!immunityApplied) return; if (NetworkServer.active && protectedTarget) protectedTarget.RemoveBuff(RoR2Content.Buffs.Immune); immunityApplied=false; protectedTarget=null; }
            /// <summary>
            /// Shows the model's scrapping effect and plays the process sound once, unless the
            /// deferred vacuum queue already has that sound playing.
            /// </summary>
            void StartNativeProcessingEffects() {
                if (processingEffectActive) return; processingEffectActive=true;
                // Skip the process sound if the deferred vacuum processing is already playing it.
                scrappingEffect=FindModelChild("ScrappingEffect"); if (scrappingEffect) scrappingEffect.gameObject.SetActive(true);
                if ((!resources || !resources.DeferredProcessingAudioActive) && !string.IsNullOrEmpty(EntityStates.Drone.Cleanup.processSoundString)) Util.PlaySound(EntityStates.Drone.Cleanup.processSoundString, gameObject);
            }
            /// <summary>
            /// When vacuum kills are still queued, the effect and sound are handed back to
            /// CleanupResources instead of being stopped.
            /// </summary>
            void StopNativeProcessingEffects() {
                if (!processingEffectActive) return; processingEffectActive=false;
                if (resources && resources.HasDeferredProcessing) { resources.StartDeferredProcessingAudio(); return; }
                if (scrappingEffect) scrappingEffect.gameObject.SetActive(false);
                if (!string.IsNullOrEmpty(EntityStates.Drone.Cleanup.endProcessSoundString)) Util.PlaySound(EntityStates.Drone.Cleanup.endProcessSoundString, gameObject);
            }
            /// <summary>
            /// Marks failure, frees the target, stops effects and schedules the failed-capture
            /// cooldown once; the authority leaves the state on the next step.
            /// </summary>
            void Fail() { failed=true; ReleaseTargetImmunity(); StopNativeProcessingEffects(); if (specialSkill && !cooldownScheduled) { cooldownScheduled=true; VacuumCooldownAdjust adjust=GetComponent<VacuumCooldownAdjust>() ?? gameObject.AddComponent<VacuumCooldownAdjust>(); adjust.Schedule(specialSkill, F(massFailedCooldown)); } }
            public override void FixedUpdate() { base.FixedUpdate();
                if (failed) { if (isAuthority) outer.SetNextStateToMain(); return; }
                if (!executed) {
                    // During capture, the lockout bar drains over the capture timeout.
                    if (resources) resources.recyclingLockoutRemaining=1f-Mathf.Clamp01(fixedAge/Mathf.Max(.1f,F(massCapture)));
                    // Fails if the target is gone or dead, or is in god mode while this state has
                    // not made it immune.
                    if (!target || !target.healthComponent || !target.healthComponent.alive || (!immunityApplied && target.healthComponent.godMode)) { Fail(); return; }
                    Vector3 source=characterBody?characterBody.corePosition:transform.position;
                    // Determine capture/distance from the actual front surface of each body, rather than
                    // the centre offset between them, because large enemies have centre-to-surface radius.
                    Vector3 sourceFront=source;
                    // Measures between the closest points of both main hurtbox colliders, so a
                    // large enemy is captured when its surface reaches the drone rather than its
                    // centre.
                    if (characterBody && characterBody.mainHurtBox && characterBody.mainHurtBox.collider) sourceFront=characterBody.mainHurtBox.collider.ClosestPoint(target.corePosition);
                    Vector3 targetFront=target.corePosition;
                    if (target.mainHurtBox && target.mainHurtBox.collider) targetFront=target.mainHurtBox.collider.ClosestPoint(sourceFront);
                    Vector3 offset=sourceFront-targetFront; float distance=offset.magnitude;
                    // Contact means the surfaces are within 1.5 m.
                    bool capture=distance<=1.5f;
                    if (NetworkServer.active) {
                        // Only the server stuns, halts and moves the target.
                        SetStateOnHurt hurt=target.GetComponent<SetStateOnHurt>(); if (hurt) hurt.SetStun(.35f);
                        // Hold the target still while it is pulled in.
                        if (target.characterMotor) target.characterMotor.velocity=Vector3.zero;
                        Rigidbody targetRigidbody=target.GetComponent<Rigidbody>(); if (targetRigidbody && !targetRigidbody.isKinematic) { targetRigidbody.velocity=Vector3.zero; targetRigidbody.angularVelocity=Vector3.zero; }
                        // Pull speed is three times the distance, kept between 20 and 75 m/s, and
                        // the step stops 0.35 m short: at 10 m the speed is 30 m/s, or 0.6 m over
                        // a 0.02 s step.
                        if (!capture && distance>.0001f) { float movementSpeed=Mathf.Clamp(distance*3f,20f,75f); float move=Mathf.Min(movementSpeed*Time.fixedDeltaTime,Mathf.Max(0f,distance-.35f)); Vector3 delta=offset/distance*move; Vector3 goal=target.transform.position+delta;
                            bool moved=false;
                            // Prefer a motor member that exposes a SetPosition method.
                            if (target.characterMotor) {
                                object motor = null;
                                // Searches the motor's type and its base types for a field or
                                // property with motor in its name whose value has a SetPosition
                                // method; fields typed as CharacterMotor are skipped.
                                for (Type cursor = target.characterMotor.GetType(); cursor != null && motor == null; cursor = cursor.BaseType) {
                                    foreach (System.Reflection.FieldInfo field in cursor.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly))
                                        if (field.Name.IndexOf("motor", StringComparison.OrdinalIgnoreCase)>=0 && field.FieldType != typeof(CharacterMotor)) { object candidate = field.GetValue(target.characterMotor); if (candidate != null && HasMotorSetPosition(candidate.GetType())) { motor=candidate; break; } }
                                    if (motor == null) foreach (System.Reflection.PropertyInfo property in cursor.GetProperties(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly))
                                        if (property.Name.IndexOf("motor", StringComparison.OrdinalIgnoreCase)>=0 && property.CanRead) { object candidate=null; try { candidate=property.GetValue(target.characterMotor,null); } catch { } if (candidate != null && HasMotorSetPosition(candidate.GetType())) { motor=candidate; break; } }
                                }
                                if (motor != null) {
                                    try {
                                        foreach (System.Reflection.MethodInfo method in motor.GetType().GetMethods(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)) {
                                            if (method.Name != "SetPosition") continue;
                                            System.Reflection.ParameterInfo[] parameters=method.GetParameters();
                                            // Calls a SetPosition taking a position alone, or a
                                            // position and a bool, passing true for the bool.
                                            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Vector3)) { method.Invoke(motor, new object[]{goal}); moved = true; break; }
                                            if (parameters.Length == 2 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == typeof(bool)) { method.Invoke(motor, new object[]{goal,true}); moved = true; break; }
                                        }
                                    } catch (Exception e) { RaldaLio.Log.Warning("Cleanup Mass Recycling: motor pull failed: "+e.Message); }
                                }
                                // Without a usable SetPosition, the motor's velocity is set to
                                // cover the step in one physics step.
                                if (!moved) {
                                    // Otherwise drive the motor's velocity towards the goal.
                                    target.characterMotor.velocity = delta / Mathf.Max(Time.fixedDeltaTime, .001f);
                                }
                            }
                            // Bodies without a CharacterMotor are moved through their Rigidbody,
                            // or by transform when they have neither.
                            if (!moved && !target.characterMotor && targetRigidbody) { targetRigidbody.MovePosition(goal); moved=true; }
                            if (!moved && !target.characterMotor && !targetRigidbody) target.transform.position=goal;
                            if (targetRigidbody && !targetRigidbody.isKinematic) { targetRigidbody.velocity=Vector3.zero; targetRigidbody.angularVelocity=Vector3.zero; }
                            // Syncs transforms so the contact re-check below sees the moved
                            // collider.
                            Physics.SyncTransforms();
                        }
                        // Re-measures after the pull, so a step that closes the gap captures in
                        // the same frame; 2.25 is 1.5 squared.
                        if (!capture) {
                            sourceFront=source;
                            if (characterBody && characterBody.mainHurtBox && characterBody.mainHurtBox.collider) sourceFront=characterBody.mainHurtBox.collider.ClosestPoint(target.corePosition);
                            targetFront=target.corePosition;
                            if (target.mainHurtBox && target.mainHurtBox.collider) targetFront=target.mainHurtBox.collider.ClosestPoint(sourceFront);
                            capture=(targetFront-sourceFront).sqrMagnitude<=2.25f;
                        }
                    }
                    // The immunity is removed before the kill and the model set to be destroyed on
                    // death; execution counts only if the target is no longer alive afterwards.
                    if (capture) {
                        // Only the server kills the target; clients latch execution on contact.
                        if (NetworkServer.active) { ReleaseTargetImmunity(); target.healthComponent.NetworkdestroyModelOnDeath=true; target.healthComponent.Suicide(gameObject, gameObject, DamageType.Generic); executed=!target.healthComponent.alive; }
                        else executed=true;
                        // A server kill that leaves the target alive fails the capture.
                        if (!executed && NetworkServer.active) { Fail(); return; }
                        // The suck effect is attached to the drone's Muzzle child and spawned for
                        // all clients.
                        if (nativeRecyclingSuckEffect && target) { ChildLocator childLocator=GetModelChildLocator(); if (childLocator) { EffectData data=new EffectData { origin=target.corePosition, genericFloat=.33f }; data.SetChildLocatorTransformReference(gameObject, childLocator.FindChildIndex("Muzzle")); EffectManager.SpawnEffect(nativeRecyclingSuckEffect,data,true); } }
                        StartNativeProcessingEffects();
                        // Processing time is the base plus elite-adjusted health over the divisor,
                        // capped: 1.5 + 600 / 200 = 4.5 s, and a 4000-health target reaches the 10
                        // s cap.
                        processDuration=Mathf.Min(F(massMaxProcess),F(massBaseProcess)+processingHealth/Mathf.Max(1f,F(massHealthDivisor)));
                    } else if (fixedAge>=Mathf.Max(.1f,F(massCapture))) Fail();
                    // Otherwise the capture fails once the timeout passes.
                    return; }
                // After execution, the lockout bar drains over the processing time.
                processingAge+=Time.fixedDeltaTime; if (resources) resources.recyclingLockoutRemaining=1f-Mathf.Clamp01(processingAge/Mathf.Max(.1f,processDuration)); if (processingAge<processDuration) return;
                // Rewards are spawned once, on the server, from base health.
                if (NetworkServer.active && !rewarded) { rewarded=true; Util.PlaySound("Play_GG_CleanupDrone_DropHealingOrb", gameObject); ProcessRewards(characterBody, baseHealth); }
                StopNativeProcessingEffects();
                // Only the authority returns the machine to its main state.
                if (isAuthority) outer.SetNextStateToMain(); }
            /// <summary>
            /// Whatever ended the state, immunity is released, effects are stopped, and the lockout
            /// and movement penalty are cleared.
            /// </summary>
            public override void OnExit() { ReleaseTargetImmunity(); StopNativeProcessingEffects(); if (resources){resources.processing=false; resources.recyclingLockoutRemaining=1f;} if (characterBody) characterBody.MarkAllStatsDirty(); base.OnExit(); }
            /// <summary>
            /// Only interrupts of PrioritySkill or higher can replace it.
            /// </summary>
            public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
        }
    }
}
