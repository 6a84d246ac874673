/*
 * Makes the clover's luck configurable by adjusting the master's luck during the shared stat pass.
 */
using RoR2;

namespace Tweaks.Items.Legendary {
/// <summary>57 Leaf Clover defaults with configurable luck.</summary>
internal static class FiftySevenLeafClover {
const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
static LegendaryConfig clover;
internal static void Init() => LegendaryConfigSupport.Register("Clover", Configure);
static void Configure(LegendaryConfig c) {
    Tweaks.Items.Uncommon.UncommonConfig v = c.Values;
    clover = c;
    c.Pair("Luck", 1f, 1f, "Extra chance rolls.", 1f);
    if (v.Enabled.Value) {
        Tweaks.Items.Uncommon.UncommonItemSupport.Ensure();
        Tweaks.Items.Uncommon.UncommonItemSupport.Stats += b => {
            int n = v.Count(b);
            // Only Total minus the stack count is added, so luck is unchanged whenever the
            // configured total equals the stack count.
            if (n > 0 && b.master) b.master.luck += v.Total("Luck", n) - n; };
    }}}
}
