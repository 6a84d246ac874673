// Stand-in for the game's RoR2.RoR2Content: static content holders, left null until the game's load fills them.
namespace RoR2
{
    public class RoR2Content
    {
        public static class Artifacts
        {
            public static ArtifactDef Command, swarmsArtifactDef;
        }

        public static class Buffs
        {
            public static BuffDef AffixLunar, ArmorBoost, AttackSpeedOnCrit, BanditSkull, Bleeding, ClayGoo, Cloak, CloakSpeed, DeathMark, ElementalRingsReady, Energized, Entangle, FullCrit, HealingDisabled, HiddenInvincibility, Immune, LaserTurbineKillCharge, LunarDetonationCharge, LunarSecondaryRoot, Nullified, PermanentCurse, Pulverized, Slow50, Slow60, Slow80, SmallArmorBoost, TeamWarCry, WarCryBuff, Warbanner, Weak;
        }

        public static class Equipment
        {
            public static EquipmentDef BFG, BurnNearby, CrippleWard, DroneBackup, GainArmor, Meteor, Recycle, Scanner, SpawnAltar, Tonic;
        }

        public static class Items
        {
            public static ItemDef BarrierOnCooldown, BarrierOnKill, Bear, BleedOnHit, BleedOnHitAndExplode, BoostAttackSpeed, BoostDamage, BoostHp, CaptainDefenseMatrix, Clover, Crowbar, ExecuteLowHealthElite, ExtraLife, ExtraLifeConsumed, Feather, Firework, FlatHealth, FocusConvergence, Ghost, GoldOnHit, HeadHunter, HealWhileSafe, HealthDecay, Hoof, IgniteOnKill, Knurl, LunarBadLuck, LunarPrimaryReplacement, LunarSecondaryReplacement, LunarSpecialReplacement, LunarUtilityReplacement, Medkit, MonstersOnShrineUse, NovaOnHeal, Pearl, RepeatHeal, ScrapGreen, ScrapRed, ScrapWhite, ScrapYellow, SecondarySkillMagazine, Seed, ShieldOnly, ShinyPearl, StickyBomb, StunChanceOnHit, TPHealingNova, TeamSizeDamageBonus, Tooth, WardOnLevel;
        }
    }
}
