// Stand-in for R2API's LanguageAPI: added texts are what RoR2.Language's token lookup returns.
using System.Collections.Generic;
using HarmonyLib;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        private static bool hooked;

        public static void Add(string key, string value)
        {
            texts[key] = value;
            if (hooked) return;
            hooked = true;
            // Last, so that the plug-in's own prefixes on the lookup come first (R2API answers from inside the lookup).
            var harmony = new Harmony("com.bepis.r2api.language");
            harmony.Patch(AccessTools.Method(typeof(Language), "GetLocalizedStringByToken"),
                prefix: new HarmonyMethod(typeof(LanguageAPI), nameof(GetLocalizedStringByToken)) { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(Language), "TokenIsRegistered"),
                prefix: new HarmonyMethod(typeof(LanguageAPI), nameof(TokenIsRegistered)) { priority = Priority.Last });
        }

        private static bool GetLocalizedStringByToken(string __0, ref string __result)
        {
            if (__0 == null || !texts.TryGetValue(__0, out var text)) return true;
            __result = text;
            return false;
        }

        private static bool TokenIsRegistered(string __0, ref bool __result)
        {
            if (__0 == null || !texts.ContainsKey(__0)) return true;
            __result = true;
            return false;
        }
    }
}
