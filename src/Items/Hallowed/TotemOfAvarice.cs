/*
 * Exposes Totem of Avarice constants as named settings. It registers, through HallowedSupport,
 * literals found in GlobalEventManager.ProcessHitEnemy and GoldenGooseBodyBehavior.MidasTouch,
 * then passes the behaviour type to Assets.
 */
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Hallowed;

/// <summary>
/// Adds cooldown, radius and Midas-Touch controls to Totem of Avarice.
/// </summary>
internal static class TotemOfAvarice
{
    private const string Body = "RoR2.CharacterBody";
    private const string Health = "RoR2.HealthComponent";
    private const string Events = "RoR2.GlobalEventManager";

    internal static void Init() => HallowedSupport.Register("GoldenGoose", Configure);

    private static void Configure(HallowedConfig c)
    {
        UncommonConfig v = c.Values;
        // Cooldown, Radius and Radius Per Stack all match the value 10 and differ only in their
        // final argument: 6, 7 or 8.
        c.Literal(Events, "ProcessHitEnemy", 10, "Cooldown", 1, 6);
        c.Literal(Events, "ProcessHitEnemy", 10, "Radius", 1, 7);
        c.Literal(Events, "ProcessHitEnemy", 10, "Radius Per Stack", 1, 8);
        c.Literal("RoR2.GoldenGooseBodyBehavior", "MidasTouch", 5, "Midas Touch - Value", 1);
        c.Literal("RoR2.GoldenGooseBodyBehavior", "MidasTouch", .6f, "Midas Touch - Value 2");
        c.Literal("RoR2.GoldenGooseBodyBehavior", "MidasTouch", .3f, "Midas Touch - Value 3");
        c.Literal("RoR2.GoldenGooseBodyBehavior", "MidasTouch", .15f, "Midas Touch - Value 4");

        c.Assets("RoR2.GoldenGooseBodyBehavior");
    }
}
