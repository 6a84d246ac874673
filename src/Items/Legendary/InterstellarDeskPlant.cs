/*
 * Exposes Interstellar Desk Plant tuning through its legendary config. The static duration fields
 * are each bound together with the state methods that read them, given as Type|Method strings. Two
 * literals are also bound: one in Awake and the heal fraction in MainState.OnEnter. The
 * controller's states and the DeskplantWard prefab are registered as well.
 */
using HarmonyLib;
using RoR2;
using RaldaLio;
using UnityEngine;
using Tweaks.Items.Uncommon;
namespace Tweaks.Items.Legendary { internal static class InterstellarDeskPlant { private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
 internal static void Init() => LegendaryConfigSupport.Register("Plant", Configure);
 private static void Configure(LegendaryConfig c)
 { UncommonConfig f = c.Values; c.StaticField("RoR2.DeskPlantController", "seedDuration", "RoR2.DeskPlantController+SeedState|FixedUpdate");
 c.StaticField("RoR2.DeskPlantController", "mainDuration", "RoR2.DeskPlantController+MainState|FixedUpdate");
 // scaleDuration is shared by the Sprout and Death states. Both CalcScale and FixedUpdate of each
 // are listed so every reader sees the same value.
 c.StaticField("RoR2.DeskPlantController", "scaleDuration", "RoR2.DeskPlantController+SproutState|CalcScale", "RoR2.DeskPlantController+SproutState|FixedUpdate", "RoR2.DeskPlantController+DeathState|CalcScale", "RoR2.DeskPlantController+DeathState|FixedUpdate");
 c.Literal("RoR2.DeskPlantController", "Awake", 500, "Awake - Value");
 // The literal is matched by its current value, 0.05, in MainState.OnEnter, under the label "On
 // Enter - healFraction".
 c.Literal("RoR2.DeskPlantController+MainState", "OnEnter", 0.05F, "On Enter - healFraction");
 c.Assets("RoR2.DeskPlantController", "RoR2.DeskPlantController+DeskPlantBaseState", "RoR2.DeskPlantController+SeedState", "RoR2.DeskPlantController+SproutState", "RoR2.DeskPlantController+MainState", "RoR2.DeskPlantController+DeathState");
 c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/DeskplantWard"));
 } } }
