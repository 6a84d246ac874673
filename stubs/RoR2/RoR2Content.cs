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
            public static BuffDef AcoAttackSpeed, AcoStealBackHealthBuff, AffixLunar, ArmorBoost, AttackSpeedOnCrit, BanditSkull, Bleeding, ClayGoo, Cloak, CloakSpeed, DeathMark, ElementalRingsReady, Energized, Entangle, FullCrit, Haunted, HealingDisabled, HiddenInvincibility, Immune, LaserTurbineKillCharge, LunarDetonationCharge, LunarSecondaryRoot, Nullified, PermanentCurse, Pulverized, Slow50, Slow60, Slow80, SmallArmorBoost, TeamWarCry, WarCryBuff, Warbanner, Weak;
        }

        public static class Equipment
        {
            public static EquipmentDef BFG, Blackhole, BurnNearby, Cleanse, CommandMissile, CrippleWard, CritOnUse, DeathProjectile, DroneBackup, DroneShockDamage, EliteDeathEquipment, EliteFireEquipment, EliteHauntedEquipment, EliteIceEquipment, EliteLightningEquipment, EliteLunarEquipment, ElitePoisonEquipment, FireBallDash, Fruit, GainArmor, Gateway, GoldGat, GroundEnemies, Jetpack, LifestealOnHit, Lightning, LunarPotion, Meteor, Parry, PassiveHealing, QuestVolatileBattery, Recycle, Saw, Scanner, SpawnAltar, TeamWarCry, Tonic;
        }

        public static class Items
        {
            public static ItemDef AlienHead, ArmorPlate, ArmorReductionOnHit, AttackSpeedOnCrit, AutoCastEquipment, Bandolier, BarrierOnCooldown, BarrierOnKill, BarrierOnOverHeal, Bear, BeetleGland, Behemoth, BleedOnHit, BleedOnHitAndExplode, BonusGoldPackOnKill, BoostAttackSpeed, BoostDamage, BoostHp, BossDamageBonus, BounceNearby, CaptainDefenseMatrix, ChainLightning, Clover, ConvertHealingToAttackSpeed, CritGlasses, Crowbar, Dagger, DeathMark, Duplicator, EnergizedOnEquipmentUse, EquipmentMagazine, ExecuteLowHealthElite, ExplodeOnDeath, ExtraEquipment, ExtraLife, ExtraLifeConsumed, FallBoots, Feather, FireRing, FireballsOnHit, Firework, FlatHealth, FocusConvergence, Ghost, GhostOnKill, GoldOnHit, HeadHunter, HealOnCrit, HealWhileSafe, HealthDecay, Hoof, IceRing, Icicle, IgniteOnKill, IncreaseHealing, Infusion, JumpBoost, JumpDamageStrike, KillEliteFrenzy, Knurl, LaserTurbine, LightningStrikeOnHit, LunarBadLuck, LunarDagger, LunarPrimaryReplacement, LunarSecondaryReplacement, LunarSpecialReplacement, LunarTrinket, LunarUtilityReplacement, Medkit, Missile, MonstersOnShrineUse, MushShot, Mushroom, NearbyDamageBonus, NovaOnHeal, NovaOnLowHealth, PageTeamInvisibility, ParentEgg, Pearl, PersonalShield, Phasing, Plant, PowerPyramid, RandomDamageZone, RepeatHeal, RoboBallBuddy, ScrapGreen, ScrapRed, ScrapWhite, ScrapYellow, SecondarySkillMagazine, Seed, SharedSuffering, ShieldBooster, ShieldOnly, ShinyPearl, ShockDamageAura, ShockNearby, SiphonOnLowHealth, SlowOnHit, SprintArmor, SprintBonus, SprintOutOfCombat, SprintWisp, Squid, StealBackHealth, StickyBomb, StunChanceOnHit, Syringe, TPHealingNova, Talisman, TeamSizeDamageBonus, Thorns, TitanGoldDuringTP, Tooth, TransferDebuffOnHit, TreasureCache, UtilitySkillMagazine, WarCryOnMultiKill, WardOnLevel;
        }
    }
}
