/*
 * Makes the Crowdfunder's bullet damage and GoldGatFire firing parameters configurable by swapping
 * static fields around each bullet. Init registers a damage percentage, then on game load
 * registers one number for each remaining field that exists, defaulting to that field's value at
 * the time. When enabled, a prefix on FireBullet saves all nine statics and writes the configured
 * values, and a finalizer writes the saved values back, so the changes last only for that call.
 */
using System;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Equipment;

/// <summary>Exposes the native gun damage and continuous-firing parameters.</summary>
internal static class Crowdfunder
{
    /// <summary>
    /// The order sets the index of each saved value in the state array that Begin and End share.
    /// </summary>
    private static readonly string[] fields = { "damageCoefficient", "procCoefficient", "minFireFrequency", "maxFireFrequency", "windUpDuration",
        "baseMoneyCostPerBullet", "minSpread", "maxSpread", "force" };
    private static EquipmentConfig c;

    internal static void Init()
    {
        c = new EquipmentConfig("The Crowdfunder", "GoldGat");
        c.N("Damage (%)", 200, "Damage per bullet. Vanilla: 100%.");
        RoR2Application.onLoad += () =>
        {
            // damageCoefficient is left out here because it is configured as a percentage above.
            foreach (string field in new[] { "procCoefficient", "minFireFrequency", "maxFireFrequency", "windUpDuration",
                         "baseMoneyCostPerBullet", "minSpread", "maxSpread", "force" })
            {
                System.Reflection.FieldInfo source = ReflectionTools.Field(typeof(EntityStates.GoldGat.GoldGatFire), field);
                if (source == null) { continue; }
                float native = Convert.ToSingle(source.GetValue(null));
                string key = Key(field);
                c.N(key, native, "Native " + field + ". Default read after skill state configuration has loaded.");
            }
        };
        if (c.Values.Enabled.Value)
            UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(EntityStates.GoldGat.GoldGatFire), "FireBullet"),
                prefix: new HarmonyMethod(typeof(Crowdfunder), nameof(Begin)),
                finalizer: new HarmonyMethod(typeof(Crowdfunder), nameof(End)));

        c.Text(() => "Fires a continuous barrage that deals " + c.V("Damage (%)", "%", "cIsDamage") +
               " damage per bullet. <style=cIsUtility>Costs gold per bullet</style>. Cost increases over time.", () => "Toggle to fire. Costs gold per bullet.");
    }

    private static void Begin(out object[] __state)
    {
        __state = null;
        // The proc coefficient key exists only after the load handler has run, so earlier shots
        // fire with native values.
        if (!c.Active || !c.Values.Numbers.ContainsKey("Proc Coefficient")) return;
        __state = new object[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            System.Reflection.FieldInfo f = ReflectionTools.Field(typeof(EntityStates.GoldGat.GoldGatFire), fields[i]);
            __state[i] = f.GetValue(null);
            // Example: Damage 200 writes 2. Convert.ChangeType lets integer fields take the float,
            // rounding half to even, so 2.5 becomes 2.
            float value = fields[i] == "damageCoefficient" ? c.F("Damage (%)") / 100 : c.F(Key(fields[i]));
            f.SetValue(null, Convert.ChangeType(value, f.FieldType));
        }
    }

    private static Exception End(object[] __state, Exception __exception)
    {
        if (__state != null)
            for (int i = 0; i < fields.Length; i++) ReflectionTools.Field(typeof(EntityStates.GoldGat.GoldGatFire), fields[i]).SetValue(null, __state[i]);
        // Returning the captured exception rethrows it after the fields are restored.
        return __exception;
    }

    /// <summary>
    /// Any field without its own name, including force, maps to Force.
    /// </summary>
    private static string Key(string field) => field == "procCoefficient" ? "Proc Coefficient" :
        field == "minFireFrequency" ? "Minimum Fire Rate" : field == "maxFireFrequency" ? "Maximum Fire Rate" :
        field == "windUpDuration" ? "Wind Up Duration" : field == "baseMoneyCostPerBullet" ? "Base Gold Per Bullet" :
        field == "minSpread" ? "Minimum Spread" : field == "maxSpread" ? "Maximum Spread" : "Force";
}
