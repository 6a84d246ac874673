// Stand-in for the HookGen class IL.RoR2.HealthComponent: adding a manipulator makes a (plain) ILHook on the game's method.
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace IL.RoR2
{
    public static class HealthComponent
    {
        public static event ILContext.Manipulator TakeDamageProcess
        {
            add => HookEndpointManager.Modify(AccessTools.Method(typeof(global::RoR2.HealthComponent), "TakeDamageProcess"), value);
            remove => HookEndpointManager.Unmodify(AccessTools.Method(typeof(global::RoR2.HealthComponent), "TakeDamageProcess"), value);
        }
    }
}
