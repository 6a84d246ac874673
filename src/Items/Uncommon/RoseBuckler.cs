/*
 * Gives Rose Buckler configurable armor while sprinting: the Stats callback adds c.Total("Armor")
 * for the body's item count to armor only when isSprinting is true, and the description text shows
 * the same value.
 */
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;

namespace Tweaks.Items.Uncommon
{
    internal static class RoseBuckler
    {
        private static UncommonConfig c;
        internal static void Init()
        {
            c = new UncommonConfig("Rose Buckler", "SprintArmor", false, "02 Uncommon");
            c.Pair("Armor", 30f, 30f, "Armor while sprinting. Vanilla: 30 per stack.", 0f);
            c.Suppress("RoR2.CharacterBody", "RecalculateStats");
            UncommonItemSupport.Ensure();
            UncommonItemSupport.Stats += b => { if (b.isSprinting) UncommonItemSupport.Add(b, "armor", c.Total("Armor", c.Count(b))); };
            c.Text(
                () => "Gain " + c.V("Armor", "", "cIsHealing") + " <style=cIsHealing>armor</style> while sprinting.",
                () => "Gain <style=cIsHealing>armor</style> while sprinting.");
        }
    }
}
