// Stand-in for LookingGlass's ProcCoefficientData: proc coefficients and extra text for skill tooltips, keyed by skill name token.
using System.Collections.Generic;

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ProcCoefficientData
    {
        public static Dictionary<string, float> procCoefficients = new Dictionary<string, float>();
        public static Dictionary<string, string> extraInfo = new Dictionary<string, string>();

        public static bool hasProcCoefficient(string skillNameToken) => procCoefficients.ContainsKey(skillNameToken);
        public static float GetProcCoefficient(string skillNameToken) => procCoefficients.TryGetValue(skillNameToken, out var value) ? value : 0f;
        public static bool hasExtra(string skillNameToken) => extraInfo.ContainsKey(skillNameToken);
        public static string GetExtraInfo(string skillNameToken) => extraInfo.TryGetValue(skillNameToken, out var text) ? text : "";
    }
}
