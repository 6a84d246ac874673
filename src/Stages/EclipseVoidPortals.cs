/*
 * Lets void portal routes appear in Eclipse runs by clearing event-flag bans before the game uses
 * them. Init binds a startup setting and installs two Harmony prefixes only when that setting is
 * on. Each prefix also checks Active, so nothing changes outside Eclipse, without the DLC1
 * expansion, or when the setting reads false at runtime.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;

namespace Tweaks.Stages
{
    internal static class EclipseVoidPortals
    {
        private static ConfigEntry<bool> enabled;
        internal static void Init()
        {
            enabled = ConfigManager.BindStartupBool("Stages - Eclipse - Void Route", "Enabled", true,
                "Allow Void Locus and Planetarium portal routes in Eclipse. Removes the Eclipse event-flag restriction from void " +
                "portals and the Void Locus lunar-seer override; normal spawn chances, stage requirements and DLC checks remain. " +
                "Restart to apply.");
            if (!enabled.Value) return;
            Harmony harmony = new Harmony("quameTia.sybeVia.EclipseVoidPortals");
            // Both prefixes return void, so the original methods always run afterwards with the
            // edited data.
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(PortalSpawner), "Start"), prefix: new HarmonyMethod(typeof(EclipseVoidPortals), "BeforePortalStart"));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(BazaarController), "SetUpSeerStations"), prefix: new HarmonyMethod(typeof(EclipseVoidPortals), "BeforeSeers"));
        }
        private static bool Active => enabled != null && ConfigManager.Get(enabled) && Run.instance &&
            Run.instance.gameModeIndex == GameModeCatalog.FindGameModeIndex("EclipseRun") && SpawnRequirements.ExpansionEnabled("DLC1");
        private static void BeforePortalStart(PortalSpawner __instance)
        {
            if (!Active || !__instance.PortalSpawnCard) return;
            string card = __instance.PortalSpawnCard.name;
            // Only the two void portal cards are touched. Their ban field is cleared through
            // reflection before the original Start body runs, so other portals keep their
            // restrictions.
            if (card == "iscVoidPortal" || card == "iscDeepVoidPortal") RaldaLio.ReflectionTools.Field(typeof(PortalSpawner), "bannedEventFlag").SetValue(__instance, string.Empty);
        }
        private static void BeforeSeers(BazaarController __instance)
        {
            if (!Active || __instance.seerSceneOverrides == null) return;
            for (int index = 0; index < __instance.seerSceneOverrides.Length; index++)
            {
                BazaarController.SeerSceneOverride entry = __instance.seerSceneOverrides[index];
                if (entry.sceneDef && (entry.sceneDef.baseSceneName == "voidstage" || entry.sceneDef.baseSceneName == "voidraid"))
                {
                    entry.bannedEventFlag = string.Empty;
                    // The entry is written back into the array so the cleared flag holds even if
                    // the element type is a copied value type.
                    __instance.seerSceneOverrides[index] = entry;
                }
            }
        }
    }
}
