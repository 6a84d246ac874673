/*
 * Shared helpers for the Hex item tweaks. They build a Hex-grouped config, compute diminishing
 * percentage penalties and their tooltip text, patch methods by name with Harmony, and choose
 * which stats are shown according to the Rework flag.
 */
namespace Tweaks.Items.Hex
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using HarmonyLib;
    using Tweaks.Items.Uncommon;

    internal static class HexMechanics
    {
        internal static UncommonConfig Create(string name, string id)
        {
            UncommonItemSupport.Ensure(); return new(name, id, true, "Hex");
        }

        /// <summary>
        /// Turns each percentage p into the ratio p/(100-p). It sums the first ratio and (count-1)
        /// extra ratios, then converts the sum back with r/(1+r). Example: first 25, extra 25,
        /// count 2 gives 1/3 + 1/3 = 2/3, which becomes 100*(2/3)/(5/3) = 40%. Inputs are clamped
        /// to 0..99.99 so the divisor never reaches zero, and the result stays below 100. A count
        /// of zero or less gives 0.
        /// </summary>
        internal static float DiminishingPercent(float first, float extra, int count)
        {
            if (count <= 0) return 0;
            double a = Math.Max(0, Math.Min(99.99, first)), b = Math.Max(0, Math.Min(99.99, extra));
            double reciprocal = a / (100 - a) + (count - 1) * b / (100 - b);
            return (float)(100 * reciprocal / (1 + reciprocal));
        }

        internal static float Penalty(UncommonConfig config, string key, int count)
            => DiminishingPercent(config.F(key), config.F(key + " Per Stack"), count);

        /// <summary>
        /// Shows only the first-stack percentage, formatted with the invariant culture. The
        /// stacking note appears only when the per-stack value is positive.
        /// </summary>
        internal static string PenaltyText(UncommonConfig config, string key)
            => "<style=cDeath>" + config.F(key).ToString("0.##", CultureInfo.InvariantCulture) + "%</style>" +
               (config.F(key + " Per Stack") > 0 ? " <style=cStack>(diminishing with additional stacks)</style>" : "");

        /// <summary>
        /// Throws when the type is null or the method cannot be found, so a missing target fails
        /// during setup instead of going unpatched without notice. A hook name left null installs
        /// no hook of that kind.
        /// </summary>
        internal static void Patch(Type target, string method, Type patch, string prefix = null, string postfix = null, string finalizer = null)
        {
            MethodInfo original = target is null ? null : AccessTools.Method(target, method);
            if (original is null) throw new MissingMethodException(target?.FullName, method);
            UncommonItemSupport.Harmony.Patch(original,
                prefix is null ? null : new HarmonyMethod(patch, prefix),
                postfix is null ? null : new HarmonyMethod(patch, postfix),
                finalizer: finalizer is null ? null : new HarmonyMethod(patch, finalizer));
        }

        internal static void Text(UncommonConfig c, Func<string> longText, Func<string> shortText)
        {
            // Without a Rework flag, every stat is shown. With one, the != acts as an
            // exclusive-or: keys starting with "Vanilla " show only while Rework is off, and all
            // other keys show only while it is on.
            c.ShowStat = key => !c.Flags.ContainsKey("Rework") || key.StartsWith("Vanilla ") != c.B("Rework");
            c.Text(longText, shortText);
        }
    }
}
