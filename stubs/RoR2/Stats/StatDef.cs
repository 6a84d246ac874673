// Stand-in for the game's RoR2.Stats.StatDef: the namespace's stat definition, plain values (src only imports RoR2.Stats).
namespace RoR2.Stats
{
    public class StatDef
    {
    }
}
