// Stand-in for the HookGen class IL.RoR2.Inventory: adding a manipulator makes a (plain) ILHook on the game's method.
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace IL.RoR2
{
    public static class Inventory
    {
        public static event ILContext.Manipulator UpdateEquipment
        {
            add => HookEndpointManager.Modify(AccessTools.Method(typeof(global::RoR2.Inventory), "UpdateEquipment"), value);
            remove => HookEndpointManager.Unmodify(AccessTools.Method(typeof(global::RoR2.Inventory), "UpdateEquipment"), value);
        }
    }
}
