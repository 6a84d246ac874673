// Stand-in for the game's RoR2.Karma.BaseKarmaTrigger: plain values, no karma rules.
namespace RoR2.Karma
{
    public abstract class BaseKarmaTrigger
    {
        public KarmaTriggerDef karmaTriggerDef;

        public bool active { get; private set; } = true;

        public void MarkAsCompleted()
        {
            active = false;
        }
    }
}
