// Stand-in for the HookGen class On.RoR2.Language: adding a handler detours the game's method (a MonoMod Hook), removing undoes it.
using HarmonyLib;
using MonoMod.RuntimeDetour.HookGen;

namespace On.RoR2
{
    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);

        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken
        {
            add => HookEndpointManager.Add(AccessTools.Method(typeof(global::RoR2.Language), "GetLocalizedStringByToken"), value);
            remove => HookEndpointManager.Remove(AccessTools.Method(typeof(global::RoR2.Language), "GetLocalizedStringByToken"), value);
        }
    }
}
