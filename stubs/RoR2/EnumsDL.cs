// Stand-in for the game's small RoR2 enums named D to L (DamageType, ItemIndex, ItemTier, Interactability, ...).
using System;

namespace RoR2
{
    public enum DamageColorIndex : byte { Default, Bleed, Poison, Heal, CritHeal, Fragile, WeakPoint, Nearby, Item, Void, DeathMark, Luminous, Count }

    [Flags]
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 32, DOT = 64 }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0u,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
        ResetCooldownsOnKill = 1u << 2,
        SlowOnHit = 1u << 3,
        WeakPointHit = 1u << 4,
        Stun1s = 1u << 5,
        IgniteOnHit = 1u << 7,
        Freeze2s = 1u << 8,
        BleedOnHit = 1u << 10,
        BypassOneShotProtection = 1u << 12,
        DoNotPerformBounce = 1u << 13,
        DoT = 1u << 16,
        BonusToLowHealth = 1u << 20,
        SuperBleedOnCrit = 1u << 21,
        ApplyMercExpose = 1u << 23,
        WeakOnHit = 1u << 27,
        GiveSkullOnKill = 1u << 29,
        FallDamage = 1u << 30,
        ApplyWetOnSecondHit = 1u << 31
    }

    [Flags]
    public enum DamageTypeExtended : uint { Generic = 0u, ApplyFriendlyFireScaling = 1u << 20, BypassDelayedDamage = 1u << 21 }

    public enum DeployableSlot { EngiMine, EngiTurret, BeetleGuardAlly, EngiBubbleShield, LoaderPylon, ParentPodAlly, ParentAlly, PowerWard, CrippleWard, DeathProjectile, RoboBallMini, GummyClone, LunarSunBomb, VendingMachine, VoidMegaCrabItem, DroneWeaponsDrone, MinorConstructOnKill, CaptainSupplyDrop, GhostBlade, VengefulSpiritFollower, None }

    public enum DroneIndex { None = -1 }

    public enum EffectIndex { Invalid = -1 }


    public enum EntityStateIndex { Invalid = -1 }

    public enum EquipmentIndex { None = -1 }

    public enum GameModeIndex { Invalid = -1 }

    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    public enum IngredientTypeIndex { Pickup, Tag }

    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public enum ItemIndex { None = -1 }

    public enum ItemTag { Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, AIBlacklist, Scrap, WorldUnique, PriorityScrap, ObjectiveRelated, MovementRelated, PrinterBlacklist, Pages }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

    public enum ItemTransformationTypeIndex { None = -1, TierScrapped, TransformOnKill }
}
