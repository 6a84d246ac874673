/*
 * Registers the elite-kill frenzy item and passes GlobalEventManager.OnCharacterDeath, the item
 * name, a native value of 4, a Buff Duration setting and 1 to the config's Count helper.
 */
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Legendary {
/// <summary>Brainstalks defaults from Elite Frenzy on killing an elite monster.</summary>
internal static class Brainstalks {
const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
internal static void Init() => LegendaryConfigSupport.Register("KillEliteFrenzy", Configure);
static void Configure(LegendaryConfig c) {
    UncommonConfig v = c.Values;
    c.Count(Events, nameof(GlobalEventManager.OnCharacterDeath), "KillEliteFrenzy", 4f, "Buff Duration", 1f);
}}}
