// Holds the game's RoR2.Mecanim namespace open: src imports it but uses none of its types.
namespace RoR2.Mecanim
{
    internal static class MecanimNamespace
    {
    }
}
