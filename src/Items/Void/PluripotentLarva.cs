/*
 * Sets up the configuration for the ExtraLifeVoid item: an invulnerability duration in seconds, a
 * hook on CharacterMaster.RespawnExtraLifeVoid that pairs the native value 3 with that setting,
 * and pickup and description text that mentions stage regeneration only while
 * PluripotentLarvaConsumed.RestoreEnabled holds.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Void;

// इ❯✿ Pluripotent Larva (ExtraLifeVoid) ✿❮ इ
// Respawn, immunity, restore/corruption and the consumed-state restore ∘₊✧──◦ ୨୧ ◦──✧₊∘
internal static class PluripotentLarva {
    private static UncommonConfig c;

    /// <summary>
    /// False until Init has assigned the config, so PluripotentLarvaConsumed.RestoreEnabled also
    /// stays false if it is read before Init.
    /// </summary>
    internal static bool Enabled => c?.Active == true;

    internal static void Init() {
        UncommonItemSupport.Ensure();
        c = new UncommonConfig("Pluripotent Larva", "ExtraLifeVoid", true, "06 Void");
        c.N("Invulnerability Duration", 3f, "Seconds of invulnerability after revival. Vanilla: 3.", 0f, 100000f);
        c.Literal("RoR2.CharacterMaster", "RespawnExtraLifeVoid", 3f, () => c.F("Invulnerability Duration"),
            "Immune", 0, 12);
        // The text is built in lambdas, so the duration and the regeneration clause reflect the
        // settings at the time they are read; a duration of 2.5 prints as "2.5" and 3 prints as
        // "3".
        c.Text(
            () =>
                "Upon death, this item will be <style=cIsUtility>consumed</style> and you will return to life with <style=cIsUtility>" +
                c.F("Invulnerability Duration").ToString("0.##") +
                " seconds of invulnerability</style>, and all of your items that can be corrupted will be." +
                (PluripotentLarvaConsumed.RestoreEnabled
                    ? " <style=cIsHealing>Regenerates at the start of each stage.</style>"
                    : ""),
            () => "Revive on death and <style=cIsVoid>corrupt items</style>." +
                  (PluripotentLarvaConsumed.RestoreEnabled ? " <style=cIsHealing>Regenerates each stage.</style>" : ""));
    }
}
