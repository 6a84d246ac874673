// Stand-in for the game's RoR2.Items.ImmuneToDebuffBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class ImmuneToDebuffBehavior : BaseItemBodyBehavior
    {
        public static bool TryApplyOverride(CharacterBody body) => false;

        private void FixedUpdate()
        {
        }
    }
}
