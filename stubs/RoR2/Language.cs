// Stand-in for the game's RoR2.Language: one current language; a token reads as itself unless the lookup is patched.
namespace RoR2
{
    public class Language
    {
        public static Language currentLanguage { get; } = new Language();

        public string GetLocalizedStringByToken(string token) => token;

        public bool TokenIsRegistered(string token) => token != null && GetLocalizedStringByToken(token) != token;

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        public static string GetString(string token, string language) => GetString(token);

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }
}
