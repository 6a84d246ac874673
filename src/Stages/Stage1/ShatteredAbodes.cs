/*
 * Binds and registers an Aurelionite Fragment spawn for the "village" scene. The helper takes care
 * of everything after registration.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Transform = UnityEngine.Transform;
using Config;

namespace Tweaks.Stages.Stage1
{
    internal static class ShatteredAbodes
    {
        private const string Section = "Stages - Stage 1 - Shattered Abodes - Aurelionite Fragment";

        internal static void Init()
        {
            var settings = AurelioniteFragmentSpawnHelper.Bind(Section, "village", "Shattered Abodes Aurelionite Fragment",
                -1.43f, -24.89f, -93.86f);
            AurelioniteFragmentSpawnHelper.Register(settings);
        }
    }
}
