/*
 * Returns players from Remote Operation drones to their original survivors when the current
 * teleporter finishes charging, or when a boss group is defeated in certain hidden-realm scenes.
 * Each survivor respawns on ground below its drone and can get a timed Immune buff. The revival
 * runs on the server only and checks the config toggle each time it fires.
 */
using BepInEx.Configuration;
using Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteDroneRevival
    {
        private const string Section = "Remote Operation - General";
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Seconds of Immune buff given after the respawn, limited to the range 0 to 60; 0 gives no
        /// buff.
        /// </summary>
        private static ConfigEntry<float> protection;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(
                Section,
                "Revive Drone Players On Boss Defeat", true,
                "Return players controlling Remote Operation drones to their original survivors when the Teleporter finishes charging, including overcharge, or when a supported standalone hidden-realm boss is defeated. Vanilla: False.",
                false);
            protection = ConfigManager.Bind(
                Section,
                "Boss Revival Invulnerability (s)", 3f,
                new ConfigDescription("Seconds of invulnerability after returning from a Remote Operation drone.",
                    new AcceptableValueRange<float>(0f, 60f)));
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            BossGroup.onBossGroupDefeatedServer += OnBossDefeated;
        }

        /// <summary>
        /// Excludes the teleporter's boss group, and any defeat while the teleporter is charging,
        /// so those don't also count as a hidden-realm boss. Matches goldshores and goldshoresnight
        /// exactly, or any scene name containing soulbound or soulthreshold. Names are lower-cased
        /// first, and a null name becomes empty, which matches nothing.
        /// </summary>
        private static bool IsHiddenRealmEncounter(BossGroup group)
        {
            if (!group || !Run.instance)
                return false;
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (teleporter && (teleporter.bossGroup == group || teleporter.isCharging))
                return false;
            SceneDef scene = SceneInfo.instance ? SceneInfo.instance.sceneDef : null;
            if (!scene)
                return false;
            string sceneName = (scene.baseSceneName ?? string.Empty).ToLowerInvariant();
            if (sceneName == "goldshores" || sceneName == "goldshoresnight")
                return true;
            if (sceneName.Contains("soulbound") || sceneName.Contains("soulthreshold"))
                return true;
            return false;
        }

        /// <summary>
        /// Casts down from 2 units above the drone for up to 1000 units, against world geometry and
        /// ignoring triggers. The hit is used only when its slope is at most 55°; a drone over a
        /// 60° slope, or over nothing, falls back to the master's safe respawn position.
        /// </summary>
        private static Vector3 GroundBelowDrone(CharacterBody drone, CharacterMaster master)
        {
            Vector3 origin = drone.transform.position + Vector3.up * 2f;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 1000f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                Vector3.Angle(hit.normal, Vector3.up) <= 55f)
            {
                return hit.point;
            }
            return master.CalculateSafeRespawnPosition();
        }

        private static void OnTeleporterCharged(TeleporterInteraction teleporter)
        {
            // Only the current run's teleporter triggers revival.
            if (teleporter && teleporter == TeleporterInteraction.instance)
                ReviveDronePlayers();
        }

        private static void OnBossDefeated(BossGroup group)
        {
            if (IsHiddenRealmEncounter(group))
                ReviveDronePlayers();
        }

        private static void ReviveDronePlayers()
        {
            if (!NetworkServer.active || !Run.instance || enabled == null || !ConfigManager.Get<bool>(enabled))
                return;

            // Loops over a copy of the master list, so changes to the live list during respawns do
            // not affect the loop.
            var masters = new CharacterMaster[CharacterMaster.readOnlyInstancesList.Count];
            CharacterMaster.readOnlyInstancesList.CopyTo(masters, 0);
            foreach (var master in masters)
            {
                if (!master || !master.playerCharacterMasterController)
                    continue;
                CharacterBody drone = master.GetBody();
                // Skips players who aren't in a remote-op body, or who have no original body
                // prefab to return to.
                if (!drone || !drone.isRemoteOp || !master.originalBodyPrefab)
                    continue;

                Vector3 position = GroundBelowDrone(drone, master);
                var args = new CharacterMaster.RespawnArgs
                {
                    spawnBodyArgs = new CharacterMaster.SpawnBodyArgs
                    {
                        spawnPointPosition = position,
                        spawnPointRotation = Quaternion.identity,
                        spawnPointIsFootPos = true,
                    },
                    wasRevivedMidStage = true,
                    ignoreMetamorphosis = true,
                };
                // A failed respawn is logged, and the loop goes on to the other players.
                try
                {
                    CharacterBody body = master.Respawn(args);
                    if (body && body.healthComponent)
                    {
                        if (ConfigManager.Get<float>(protection) > 0f)
                            body.AddTimedBuff(RoR2Content.Buffs.Immune, ConfigManager.Get<float>(protection));
                    }
                    else RaldaLio.Log.Warning("Remote Operation revival failed for " + master.name);
                }
                catch (System.Exception ex)
                {
                    RaldaLio.Log.Warning("Remote Operation revival failed: " + ex);
                }
            }
        }
    }
}
