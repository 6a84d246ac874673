// Stand-in for the HookGen class On.RoR2.CharacterBody: adding a handler detours the game's method (a MonoMod Hook), removing undoes it.
using HarmonyLib;
using MonoMod.RuntimeDetour.HookGen;

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        public static event hook_RecalculateStats RecalculateStats
        {
            add => HookEndpointManager.Add(AccessTools.Method(typeof(global::RoR2.CharacterBody), "RecalculateStats"), value);
            remove => HookEndpointManager.Remove(AccessTools.Method(typeof(global::RoR2.CharacterBody), "RecalculateStats"), value);
        }
    }
}
