/*
 * Logs the sound events that a player-controlled body posts during a set number of seconds after
 * it activates a skill. Init binds the settings and installs two Harmony postfixes. The hook on
 * CharacterBody.OnSkillActivated opens a numbered window keyed by the body's GameObject. The hook
 * on AkSoundEngine.PostEvent(string, GameObject) finds the emitting body's window and logs the
 * event with its offset from the window's start. The two hooks share only the recent dictionary
 * and the window counter, and both do nothing unless debug options and the main toggle are on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Config;

namespace Tweaks.DebugStuff {
    internal static class SkillSounds {
        /// <summary>
        /// These are read through ConfigManager.Get inside each hook call rather than cached.
        /// </summary>
        private static ConfigEntry<bool> enabled, includeMovement, includeInvalid;
        private static ConfigEntry<int> captureSeconds;
        /// <summary>
        /// Pre-incremented before use, so the first window is #1; it is never reset, so the numbers
        /// keep rising for the life of the process.
        /// </summary>
        private static int nextWindow;
        /// <summary>
        /// Holds one window per body; a new activation replaces the previous one, so sounds are
        /// credited to the latest skill. Entries are never removed, and an expired window simply
        /// stops matching on elapsed time.
        /// </summary>
        private static readonly Dictionary<GameObject, SkillWindow> recent = new Dictionary<GameObject, SkillWindow>();

        internal static void Init() {
            enabled = ConfigManager.BindBool("Debug - Skill Sounds", "Log Player Skill Sounds", true,
                "Log sound events played by the player around each skill activation. Requires Debug Options.", true);
            includeMovement = ConfigManager.BindBool("Debug - Skill Sounds", "Include Movement Sounds", true,
                "Also log footsteps, landings and other movement sounds.", true);
            includeInvalid = ConfigManager.BindBool("Debug - Skill Sounds", "Include Failed Sound Events", true,
                "Include empty sound names and events with playing ID 0. Useful for diagnosing missing sounds.", true);
            captureSeconds = ConfigManager.Bind(
                "Debug - Skill Sounds", "Skill Sound Capture Seconds", 20,
                "Record sound events for this many seconds after a player skill activation (default 20). Longer windows can include unrelated sounds.",
                true);

            Harmony harmony = new Harmony("quameTia.sybeVia.Debug.SkillSounds");
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.OnSkillActivated)), null,
                new HarmonyMethod(typeof(SkillSounds), nameof(Activated)));

            // Looks up this exact overload; if it is not found, only the sound hook is skipped and
            // a warning is logged, while the skill hook above stays installed.
            var post = AccessTools.Method(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
                new[] { typeof(string), typeof(GameObject) });
            if (post != null)
                harmony.Patch(post, null, new HarmonyMethod(typeof(SkillSounds), nameof(Posted)));
            else
                RaldaLio.Log.Warning("[Skill Sounds] Could not hook AkSoundEngine.PostEvent(string, GameObject).");
        }

        private static bool Active { get => ConfigManager.DebugOptionsEnabled && ConfigManager.Get(enabled); }

        /// <summary>
        /// Postfix that runs after the original, so it ignores non-player bodies and null skills
        /// instead of affecting activation.
        /// </summary>
        private static void Activated(CharacterBody __instance, GenericSkill skill) {
            if (!Active || !__instance || !__instance.isPlayerControlled || !skill) return;
            SkillDef def = skill.skillDef;
            string name = def ? def.skillName : "<unknown>";
            string state = def && def.activationState.stateType != null ? def.activationState.stateType.FullName : "<unknown>";
            // realtimeSinceStartup is unaffected by Time.timeScale, so offsets stay in wall-clock
            // seconds even when the game is slowed or paused.
            SkillWindow window = new SkillWindow { Name = name, State = state, Start = Time.realtimeSinceStartup, Number = ++nextWindow };
            recent[__instance.gameObject] = window;
            RaldaLio.Log.Info(
                $"[Skill Sounds] #{window.Number} START t={window.Start:F2}s body={__instance.name} skill={name} state={state}");
        }

        /// <summary>
        /// __result is the playing ID returned by PostEvent; an ID of 0 is treated here as a failed
        /// post.
        /// </summary>
        private static void Posted(string in_pszEventName, GameObject in_gameObjectID, uint __result) {
            if (!Active || !in_gameObjectID) return;
            string sound = in_pszEventName;
            if (!ConfigManager.Get(includeInvalid) && (string.IsNullOrEmpty(sound) || __result == 0)) return;
            if (!ConfigManager.Get(includeMovement) && IsMovement(sound)) return;
            // The sound may be posted on a child object, so the search falls back to the nearest
            // parent with a CharacterBody.
            CharacterBody body = in_gameObjectID.GetComponent<CharacterBody>() ?? in_gameObjectID.GetComponentInParent<CharacterBody>();
            if (!body || !body.isPlayerControlled || !recent.TryGetValue(body.gameObject, out SkillWindow window)) return;
            float elapsed = Time.realtimeSinceStartup - window.Start;
            // The limit is at least 1 second, even if the setting is 0 or negative. With the
            // default of 20, a sound 20.5 s after the start is dropped. Negative offsets are also
            // rejected.
            if (elapsed < 0f || elapsed > Mathf.Max(1, ConfigManager.Get(captureSeconds))) return;
            RaldaLio.Log.Info(
                $"[Skill Sounds] #{window.Number} +{elapsed:F2}s skill={window.Name} " +
                $"event={sound ?? "<null>"} playingId={__result} source={in_gameObjectID.name}");
        }

        private sealed class SkillWindow { internal string Name, State; internal float Start; internal int Number; }

        /// <summary>
        /// Uses a case-insensitive substring match anywhere in the name, so "Play_footstep" matches
        /// on both "step" and "foot". Null or empty names return false and are never hidden as
        /// movement.
        /// </summary>
        private static bool IsMovement(string sound) {
            if (string.IsNullOrEmpty(sound)) return false;
            return sound.IndexOf("step", System.StringComparison.OrdinalIgnoreCase) >= 0
                || sound.IndexOf("land", System.StringComparison.OrdinalIgnoreCase) >= 0
                || sound.IndexOf("foot", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
