// Stand-in for the game's small RoR2 enums named A to C (AttackerFiltering, BodyIndex, BuffIndex, ArtifactIndex, CostTypeIndex, BodyHandling*).
namespace RoR2
{
    public enum ArtifactIndex { None = -1 }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public enum BodyIndex { None = -1 }

    public enum BuffIndex { None = -1 }

    public enum CostTypeIndex { None = -1, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, Equipment, VolatileBattery, LunarItemOrEquipment, BossItem, ArtifactShellKillerItem, TreasureCacheItem, TreasureCacheVoidItem, VoidCoin, SoulCost, Lepton, Count }

    public enum BodyHandlingOption { LineOfSightExemptFromScaling, Affordances, Count }

    public enum BodyHandlingPresetIndex { None = -1, Default, RemoteOpDrone }
}
