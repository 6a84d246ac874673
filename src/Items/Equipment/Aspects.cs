/*
 * Adds one equipment configuration entry, titled with the localized display name, for each listed
 * native elite aspect that exists in the equipment catalog. Registration is handed to
 * EquipmentConfig.Defer rather than run in Init, and it is skipped entirely while the ZetAspects
 * plugin is loaded.
 */
using BepInEx.Bootstrap;
using RoR2;

namespace Tweaks.Items.Equipment;

/// <summary>Registers configuration for install-present native Aspects. Missing defs are ignored.</summary>
internal static class Aspects
{
    private static readonly string[] NativeAspects = {
        "AffixBlue", "AffixHaunted", "AffixLunar", "AffixPoison", "AffixRed", "AffixWhite", "EliteAurelioniteEquipment", "EliteBeadEquipment", "EliteCollectiveEquipment",
        "EliteDeathEquipment", "EliteEarthEquipment", "EliteFireEquipment", "EliteHauntedEquipment", "EliteIceEquipment", "EliteLightningEquipment", "EliteLunarEquipment",
        "ElitePoisonEquipment", "EliteVoidEquipment"
    };

    internal static void Init()
    {
        EquipmentConfig.Defer(Register);
    }

    private static void Register()
    {
        if (Chainloader.PluginInfos.ContainsKey("com.TPDespair.ZetAspects")) return;
        foreach (string id in NativeAspects)
        {
            // An id that is absent from this install resolves to no definition, and the next check
            // skips it.
            EquipmentDef d = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(id));
            if (!d) continue;
            new EquipmentConfig(Language.GetString(d.nameToken), id, false);
        }
    }
}
