/*
 * Makes seer stations mutually exclusive: a Harmony postfix on SetRunNextStageToTarget disables
 * purchasing on every other seer station in the scene once one is used. If the method cannot be
 * found, Init logs a warning and patches nothing.
 */
using System; using System.Linq; using System.Reflection;
using HarmonyLib; using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace Tweaks.Bazaar {
    internal static class BazaarSeerExclusive {
        internal static void Init() {
            MethodInfo target = RaldaLio.ReflectionTools.Method(typeof(SeerStationController), "SetRunNextStageToTarget");
            if (target == null) { RaldaLio.Log.Warning("Bazaar seers: SeerStationController.SetRunNextStageToTarget not found; seers are not linked."); return; }
            new Harmony("quameTia.sybeVia.Bazaar.SeerExclusive").Patch(target,
                postfix: new HarmonyMethod(typeof(BazaarSeerExclusive), nameof(AfterSeerUsed)));
        }

        private static void AfterSeerUsed(SeerStationController __instance) {
			// Runs only on the server; the Unity truth test also skips a destroyed station.
			if (!NetworkServer.active || !__instance) return;
            foreach (SeerStationController other in UnityEngine.Object.FindObjectsOfType<SeerStationController>()) {
                if (!other || other == __instance) continue;
                PurchaseInteraction purchase = other.GetComponent<PurchaseInteraction>();
				// Only stations still available are switched off, and the used station is excluded
				// above.
				if (purchase && purchase.available) purchase.SetAvailable(false);
			}
        }
    }
}
