// Stand-in for MonoMod.Cil.MoveType: where a cursor lands on a match.
namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After
    }
}
