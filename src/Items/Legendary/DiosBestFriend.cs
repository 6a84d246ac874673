/*
 * Turns consumed extra lives back into working ones at the start of each stage, on the server
 * only. Init binds an enabled switch and, if it is on at startup, overrides four item text strings
 * to describe the regeneration. The stage-start handler is subscribed in every case and checks the
 * switch each time, so turning it off later stops the swap but keeps the new text.
 */
using BepInEx.Configuration;
using Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Legendary {
/// <summary>Regenerates consumed Dio's Best Friend at the beginning of each new stage.</summary>
internal static class DiosBestFriend {
const string Section = "Items - 03 Legendary - Dios Best Friend";
static ConfigEntry<bool> enabled;

internal static void Init() {
    enabled = ConfigManager.BindBool(Section, "Enabled", true, "Restore consumed Dio's Best Friend stacks at the beginning of each new stage.");
    if (ConfigManager.Get(enabled)) {
        R2API.LanguageAPI.Add("ITEM_EXTRALIFE_PICKUP", "Revive on death with <style=cIsUtility>temporary invulnerability</style>. <style=cIsHealing>Regenerates each stage.</style>");
        R2API.LanguageAPI.Add("ITEM_EXTRALIFE_DESC", "Upon death, this item will be <style=cIsUtility>consumed</style> and you will return to life with <style=cIsUtility>3 seconds of invulnerability</style>. <style=cIsHealing>Regenerates at the start of each stage.</style>");
        R2API.LanguageAPI.Add("ITEM_EXTRALIFECONSUMED_PICKUP", "<style=cIsUtility>Regenerates at the start of the next stage.</style>");
        R2API.LanguageAPI.Add("ITEM_EXTRALIFECONSUMED_DESC", "At the start of each stage, it transforms into <style=cIsHealing>Dio's Best Friend</style>.");
    }
    Stage.onStageStartGlobal += OnStageStart;
}
static void OnStageStart(Stage stage) {
    if (!(ConfigManager.Get(enabled) && NetworkServer.active && Run.instance)) return;
    ItemDef item = RoR2Content.Items.ExtraLife, consumed = RoR2Content.Items.ExtraLifeConsumed;
    if (!item || !consumed) return;
    // Every master in the instance list is checked, not only players. Only permanent consumed
    // stacks count.
    foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList) {
        if (!master || !master.inventory) continue;
        Inventory inv = master.inventory;
        int count = inv.GetItemCountPermanent(consumed.itemIndex);
        if (count > 0) {
            // The whole stack is swapped in one step, so 2 consumed copies become 2 working copies
            // with a single notification.
            inv.RemoveItemPermanent(consumed.itemIndex, count);
            inv.GiveItemPermanent(item.itemIndex, count);
            CharacterMasterNotificationQueue.SendTransformNotification(master, consumed.itemIndex, item.itemIndex, CharacterMasterNotificationQueue.TransformationType.SaleStarRegen);
        }
    }
}}}
