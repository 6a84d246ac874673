// Stand-in for the game's RoR2.BodyHandlingConfig: one switch per BodyHandlingOption.
namespace RoR2
{
    public class BodyHandlingConfig
    {
        private readonly bool[] options = new bool[(int)BodyHandlingOption.Count];

        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyHandlingPresetIndex currentPreset = BodyHandlingPresetIndex.None;

        public bool this[BodyHandlingOption option]
        {
            get => options[(int)option];
            set => options[(int)option] = value;
        }
    }
}
