// Stand-in for the HookGen class On.EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow: src only imports On.EntityStates, which this gives a namespace.
namespace On.EntityStates.Huntress.HuntressWeapon
{
    public static class FireFlurrySeekingArrow
    {
    }
}
