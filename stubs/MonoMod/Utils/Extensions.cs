// Stand-in for MonoMod.Utils.Extensions: src only imports the namespace, so it has no members.
namespace MonoMod.Utils
{
    public static class Extensions
    {
    }
}
