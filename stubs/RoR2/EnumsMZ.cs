// Stand-in for the game's small RoR2 enums M to Z (NetworkSoundEventIndex, ProcType, SceneType, SkillSlot, StageOrder, TeamIndex, ...).
namespace RoR2
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1
    }

    public enum ProcType
    {
        Behemoth, PlasmaCore, AACannon, ChainLightning, Rings, Missile, HealOnCrit, Thorns, HealOnHit, HealNova, BounceNearby, LightningStrikeOnHit, VoidLightning, FractureOnHit, LoaderLightning, MicroMissile, NoOnHit, Count
    }

    public enum SceneType
    {
        Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledStage
    }

    public enum SceneIndex
    {
        Invalid = -1
    }

    public enum SkillSlot
    {
        None = -1, Primary, Secondary, Utility, Special
    }

    public enum StageOrder
    {
        Normal, Random
    }

    public enum TeamIndex : sbyte
    {
        None = -1, Neutral, Player, Monster, Lunar, Void, Count
    }
}
