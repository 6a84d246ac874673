// Stand-in for MonoMod.Cil.ILLabel: a branch target in a cursor's instruction list.
namespace MonoMod.Cil
{
    public class ILLabel
    {
    }
}
