// Stand-in for the HookGen class IL.EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow: adding a manipulator makes a (plain) ILHook on the game's method.
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace IL.EntityStates.Huntress.HuntressWeapon
{
    public static class FireFlurrySeekingArrow
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => HookEndpointManager.Modify(AccessTools.Method(typeof(global::EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow), "OnEnter"), value);
            remove => HookEndpointManager.Unmodify(AccessTools.Method(typeof(global::EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow), "OnEnter"), value);
        }
    }
}
