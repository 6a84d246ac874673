/*
 * Changes green colossus portals in two ways: a Halcyonite shrine can be made to spawn one, and
 * destinations can be forced to Prime Meridian or along a fixed three-stage route. Four patched
 * methods and a scene-populated callback share state. BeforeShrinePortal marks which spawner
 * belongs to a shrine, and AfterPortalAttempt records success so each shrine forces at most one
 * portal. For the full path, AfterBegin records the destination when a green portal starts its
 * exit. OnSceneReady confirms the arrival on the next populated scene and sets the route progress,
 * which BeforeDestination reads. Anything off the route clears that state.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System.Reflection;
using System.Runtime.CompilerServices;
using Config;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Interactables
{
    internal static class GreenPortals
    {
        private const string Section = "Interactables - Green Portals";
        private static ConfigEntry<bool> enabled, shrinePortal, lateMeridian, fullPath;
        /// <summary>
        /// Weak tables let status entries die with their shrine or spawner. A spawner maps to its
        /// shrine's status object, so a success on the spawner marks the shrine.
        /// </summary>
        private static readonly ConditionalWeakTable<HalcyoniteShrineInteractable, ShrineStatus> shrines = new ConditionalWeakTable<HalcyoniteShrineInteractable, ShrineStatus>();
        private static readonly ConditionalWeakTable<PortalSpawner, ShrineStatus> shrineSpawners = new ConditionalWeakTable<PortalSpawner, ShrineStatus>();
        private static Run routeRun;
        /// <summary>
        /// Route step, where 1 means the route reached Reformed Altar and 2 means it reached a
        /// Treeborn Colony scene. It is only trusted while routeRun is the current run.
        /// </summary>
        private static int progress;
        private static string pendingScene;
        private static readonly MethodInfo loopedStage = RaldaLio.ReflectionTools.Method(typeof(SceneExitController),"GetLoopedStageOrDefault",new[]{typeof(SceneDef)});
        private sealed class ShrineStatus { internal bool Spawned; }

        internal static void Init()
        {
            enabled=ConfigManager.BindStartupBool(Section,"Enabled",true,"Enable green portal spawning and destination options. Restart to apply.");
            shrinePortal=ConfigManager.BindBool(Section,"Always Spawn From Halcyon Shrines",true,"Completing a Halcyon Shrine encounter guarantees a green portal while False Son is undefeated this run, including on stages 4 and 5 or later loops. Requires Seekers of the Storm.");
            lateMeridian=ConfigManager.BindBool(Section,"Late Portals Lead To Prime Meridian",true,"Green portals used after stage 3 (on stage 4 or later) lead to Prime Meridian. The full-path option takes priority. Vanilla: alternate destinations depend on the next stage tier.");
            fullPath=ConfigManager.BindBool(Section,"Require Full Path",false,"Every new green portal journey starts at Reformed Altar, then continues to Treeborn Colony (its loop variant during a loop), then Prime Meridian. Overrides stage-tier routing, including the Providence/Gilded Coast route. Leaving the path resets this sequence.");
            if(!enabled.Value) return;
            var harmony=new Harmony("quameTia.sybeVia.GreenPortals");
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(HalcyoniteShrineInteractable),"AttemptSpawnPortal"),prefix:new HarmonyMethod(typeof(GreenPortals),nameof(BeforeShrinePortal)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(PortalSpawner),"AttemptSpawnPortalServer"),postfix:new HarmonyMethod(typeof(GreenPortals),nameof(AfterPortalAttempt)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(SceneExitController),"TryDetermineDestinationScene"),prefix:new HarmonyMethod(typeof(GreenPortals),nameof(BeforeDestination)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(SceneExitController),nameof(SceneExitController.Begin)),prefix:new HarmonyMethod(typeof(GreenPortals),nameof(BeforeBegin)),postfix:new HarmonyMethod(typeof(GreenPortals),nameof(AfterBegin)));
            SceneDirector.onPostPopulateSceneServer += OnSceneReady;
        }
        private static bool Active => enabled!=null && ConfigManager.Get(enabled);
        private static bool IsGreen(PortalSpawner spawner) => spawner && spawner.PortalSpawnCard && spawner.PortalSpawnCard.prefab && spawner.PortalSpawnCard.prefab.GetComponent<SceneExitController>() is SceneExitController exit && exit && exit.isColossusPortal;
        private static bool CanForceShrine => Active && ConfigManager.Get(shrinePortal) && NetworkServer.active && Run.instance && !Run.instance.GetEventFlag("FalseSonBossComplete") && StageFeatureSpawnHelper.ExpansionEnabled("RoR2/DLC2/Common/DLC2.asset");
        private static void BeforeShrinePortal(HalcyoniteShrineInteractable __instance)
        {
            if(!CanForceShrine||shrines.GetOrCreateValue(__instance).Spawned||__instance.portalSpawners==null)return;
            var status=shrines.GetOrCreateValue(__instance); PortalSpawner selected=null;
            // Picks the first green spawner already set to spawn, or else the first green spawner.
            // The second loop then turns on only the selected one among the green spawners,
            // leaving other spawners untouched.
            foreach(var spawner in __instance.portalSpawners) if(IsGreen(spawner)&&(!selected||spawner.WillSpawn)) {selected=spawner; if(spawner.WillSpawn) break;}
            if(!selected)return; shrineSpawners.GetValue(selected,_=>status);
            foreach(var spawner in __instance.portalSpawners) if(IsGreen(spawner)) spawner.WillSpawn=spawner==selected;
        }
        private static void AfterPortalAttempt(PortalSpawner __instance, bool __result) { if(__result&&shrineSpawners.TryGetValue(__instance,out var status)) status.Spawned=true; }
        /// <summary>
        /// Full path, step by step: progress 1 on lemuriantemple gives habitatfall in a loop or
        /// habitat otherwise, and progress 2 on either habitat scene gives meridian. Every other
        /// case restarts at lemuriantemple. Without the full path, only the late option applies:
        /// tier 4 or higher gives meridian, and otherwise the result is null.
        /// </summary>
        internal static string SelectDestination(bool forceFullPath,bool forceLate,int stageTier,int pathProgress,string current,bool loop)
        {
            if(forceFullPath)
            {
                if(pathProgress==1&&current=="lemuriantemple")return loop?"habitatfall":"habitat";
                if(pathProgress==2&&(current=="habitat"||current=="habitatfall"))return "meridian"; return "lemuriantemple";
            }
            return forceLate&&stageTier>3?"meridian":null;
        }
        private static bool BeforeDestination(SceneExitController __instance, ref SceneDef result, ref bool __result)
        {
            // Returning true lets the game choose the destination normally. Returning false uses
            // the result set here.
            if(!Active||!Run.instance||!Stage.instance||!Stage.instance.sceneDef||!__instance.isColossusPortal)return true;
            var current=Stage.instance.sceneDef; int currentProgress=routeRun==Run.instance?progress:0;
            int stage=current.stageOrder; SceneDef next=Run.instance.nextStageScene; bool hidden=IsHiddenRealm(current)&&next;
            // In a hidden realm the tier comes from the next queued stage. A next stage of order 3
            // gives tier 2, and order 1 gives tier 5, the end of the previous loop.
            if(hidden)stage=next.stageOrder==1?5:next.stageOrder-1;
            // Counts as a loop only after at least one loop clear and more than five stage clears.
            string forced=SelectDestination(ConfigManager.Get(fullPath),ConfigManager.Get(lateMeridian),stage,currentProgress,current.baseSceneName,Run.instance.loopClearCount>0&&Run.instance.stageClearCount>5);
            if(forced==null)
            {
                if(!hidden||!__instance.isAlternatePath)return true; var fallback=AlternateDestination(__instance,next.stageOrder);
                // Hidden-realm alternate-path portals with no forced route use the alternate scene
                // for the next stage's tier. They pass it through the game's looped-stage lookup
                // when that method could be found.
                if(!fallback)return true; result=loopedStage!=null?(SceneDef)loopedStage.Invoke(__instance,new object[]{fallback}):fallback; __result=true; return false;
            }
            var scene=SceneCatalog.FindSceneDef(forced);
            if(!scene) {RaldaLio.Log.Warning("Green portal destination unavailable: "+forced+"; retaining the portal's original route."); return true;}
            result=scene; __result=true; return false;
        }
        private static bool IsHiddenRealm(SceneDef scene) => scene.sceneType!=SceneType.Stage||scene.stageOrder<=0;
        private static SceneDef AlternateDestination(SceneExitController exit,int tier)
        {
            switch(tier) { case 1:return exit.tier1AlternateDestinationScene;case 2:return exit.tier2AlternateDestinationScene;case 3:return exit.tier3AlternateDestinationScene;case 4:return exit.tier4AlternateDestinationScene;case 5:return exit.tier5AlternateDestinationScene;default:return null;}
        }
        /// <summary>
        /// Only an exit leaving the Idle state is recorded, so repeated Begin calls on an exit
        /// already in progress do not change the route state.
        /// </summary>
        private static void BeforeBegin(SceneExitController __instance,out bool __state) { __state=NetworkServer.active&&Active&&__instance&&(SceneExitController.ExitState)RaldaLio.ReflectionTools.Field(typeof(SceneExitController),"exitState").GetValue(__instance)==SceneExitController.ExitState.Idle; }
        private static void AfterBegin(SceneExitController __instance,bool __state)
        {
            var exit=__instance; if (!__state||!Run.instance||!exit) return;
            // Any other exit, or the full path being off, ends the route.
            if (!ConfigManager.Get(fullPath)||!exit.isColossusPortal||!exit.destinationScene) { routeRun=null; progress=0; pendingScene=null; return; }
            routeRun=Run.instance; pendingScene=exit.destinationScene.baseSceneName;
        }
        private static void OnSceneReady(SceneDirector director)
        {
            if(!NetworkServer.active||!director)return; string scene=director.gameObject.scene.name;
            // Progress survives only if this populated scene is the one the green portal was
            // heading for in the same run; otherwise the route restarts.
            if (!Active||!ConfigManager.Get(fullPath)||!Run.instance||routeRun!=Run.instance||pendingScene!=scene) { routeRun=null; progress=0; pendingScene=null; return; }
            progress=scene=="lemuriantemple"?1:(scene=="habitat"||scene=="habitatfall")?2:0; pendingScene=null;
        }
    }
}
