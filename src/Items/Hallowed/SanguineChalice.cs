/*
 * Registers a Bleed Chance setting for Sanguine Chalice through HallowedSupport. When the item is
 * enabled at configuration time, it adds bleed chance to any body holding the item.
 */
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Hallowed;

/// <summary>Adds configurable bleed chance to Sanguine Chalice.</summary>
internal static class SanguineChalice
{
    private const string Body = "RoR2.CharacterBody";
    private const string Health = "RoR2.HealthComponent";
    private const string Events = "RoR2.GlobalEventManager";

    internal static void Init() => HallowedSupport.Register("SanguineChalice", Configure);

    private static void Configure(HallowedConfig c)
    {
        UncommonConfig v = c.Values;
        c.Number("Bleed Chance (%)", 10, "Additional chance to inflict bleed while holding this item.", 1);
        if (v.Enabled.Value)
            UncommonItemSupport.Stats += body =>
            {
                // Only the amount above 10 is added, whatever the stack count: a setting of 10
                // adds nothing and 25 adds 15.
                if (v.Count(body) > 0) UncommonItemSupport.Add(body, "bleedChance", v.F("Bleed Chance (%)") - 10);
            };
    }
}
