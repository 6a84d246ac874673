/*
 * Exposes the Hex of Ossification barrier radius and health-fraction literals inside the native
 * on-kill barrier proc as settings.
 */
using HarmonyLib;
using RoR2;

namespace Tweaks.Items.Hex;

internal static class HexOfOssification
{
    internal static void Init() => HexConfigSupport.Register("BarrierEnemiesOnKill", Configure);

    private static void Configure(HexConfig c)
    {
        c.Number("Radius", 30f, "Base barrier distribution radius in metres.");
        c.Number("Radius Per Stack", 15f, "Extra radius per additional item.");
        // The first native 15 gets Radius minus Radius Per Stack and the second gets Radius Per
        // Stack. With the defaults 30 and 15, both stay 15.
        c.Values.Literal("RoR2.GlobalEventManager", "ProcBarrierEnemiesOnKill", 15f,
            () => c.Values.F("Radius") - c.Values.F("Radius Per Stack"));
        c.Values.Literal("RoR2.GlobalEventManager", "ProcBarrierEnemiesOnKill", 15f,
            () => c.Values.F("Radius Per Stack"), occurrence: 1);
        // These literals are fractions exposed under percentage names with a factor of 100, so .01
        // is shown as 1.
        c.Literal("RoR2.GlobalEventManager", "ProcBarrierEnemiesOnKill", 1f, "Victim Health Granted Per Stack (%)", 100f);
        c.Literal("RoR2.GlobalEventManager", "ProcBarrierEnemiesOnKill", .01f, "Minimum Target Health Granted Per Stack (%)", 100f);
        c.Literal("RoR2.GlobalEventManager", "ProcBarrierEnemiesOnKill", .005f, "Large Boss Minimum Health Coefficient (%)", 100f);
    }
}
