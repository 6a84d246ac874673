using BepInEx.Configuration;

namespace Config
{
    /// <summary>
    /// ConfigManager.Get called on the entry, as in enabled.Get().
    /// </summary>
    internal static class ConfigEntryExtensions
    {
        internal static T Get<T>(this ConfigEntry<T> entry) => ConfigManager.Get(entry);
    }
}
