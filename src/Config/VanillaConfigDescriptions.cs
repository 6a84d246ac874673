using BepInEx.Configuration;

namespace Config
{
    /// <summary>
    /// The hook where a setting's description gets its vanilla note, by the unsorted section and
    /// the key without its client label. The notes are written into the descriptions themselves
    /// ("Vanilla: ..."), so the text passes through unchanged.
    /// </summary>
    internal static class VanillaConfigDescriptions
    {
        internal static string Add(string section, string key, string description) => description;

        internal static ConfigDescription Add(string section, string key, ConfigDescription description) => description;
    }
}
