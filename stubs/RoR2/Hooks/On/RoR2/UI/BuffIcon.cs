// Stand-in for the HookGen class On.RoR2.UI.BuffIcon: adding a handler detours the game's method (a MonoMod Hook), removing undoes it.
using HarmonyLib;
using MonoMod.RuntimeDetour.HookGen;

namespace On.RoR2.UI
{
    public static class BuffIcon
    {
        public delegate void orig_UpdateIcon(global::RoR2.UI.BuffIcon self);
        public delegate void hook_UpdateIcon(orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self);

        public static event hook_UpdateIcon UpdateIcon
        {
            add => HookEndpointManager.Add(AccessTools.Method(typeof(global::RoR2.UI.BuffIcon), "UpdateIcon"), value);
            remove => HookEndpointManager.Remove(AccessTools.Method(typeof(global::RoR2.UI.BuffIcon), "UpdateIcon"), value);
        }
    }
}
