/*
 * Registers an Aurelionite Fragment spawn for the "villagenight" scene through the shared helper.
 * It uses the same coordinates as the "village" binding in ShatteredAbodes.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Transform = UnityEngine.Transform;

namespace Tweaks.Stages.Stage1
{
    internal static class DisturbedImpact
    {
        private const string Section = "Stages - Stage 1 - Disturbed Impact - Aurelionite Fragment";
        internal static void Init()
        {
            var settings = AurelioniteFragmentSpawnHelper.Bind(Section, "villagenight",
                "Disturbed Impact Aurelionite Fragment", -1.43f, -24.89f, -93.86f);
            AurelioniteFragmentSpawnHelper.Register(settings);
        }
    }
}
