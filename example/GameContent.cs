/*
 * Builds the game's content in one synchronous pass. Load runs its stages in a fixed order, and
 * Run drives each provider coroutine to its end on the calling thread. Blank defs are created and
 * written into the holders' static fields before any provider runs. The pack lists are then merged
 * with them, and each catalog is set once. Pickup entries come after the item and equipment
 * catalogs, because they read ItemCatalog.allItemDefs after SetItemDefs and reuse the equipment
 * array built for EquipmentCatalog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

// What the game does at its load, before onLoad: a blank def named after each field of its content
// holders and each item tier, the content pack providers collected and loaded step by step (one that
// fails is logged and the rest still load), the catalogs given both, a pickup for each item and
// equipment, the placeholder bodies indexed.
public static class GameContent
{
    /// <summary>
    /// Static content classes whose nested types are scanned; a class not listed here keeps
    /// whatever its fields already hold.
    /// </summary>
    static readonly Type[] holders = { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content), typeof(JunkContent) };
    /// <summary>
    /// Nested type names are matched exactly and case-sensitively; any other nested class of a
    /// holder, and its fields, is skipped.
    /// </summary>
    static readonly string[] kinds = { "Items", "Equipment", "Buffs", "Elites", "Artifacts" };

    public static void Load()
    {
        // Every ItemTier value except NoTier and AssignedAtRuntime gets one def named after it, so
        // Tier1 becomes Tier1Def, and the catalog receives them all at once.
        ItemTierCatalog.SetItemTierDefs(Enum.GetValues<ItemTier>().Where(tier => tier != ItemTier.NoTier && tier != ItemTier.AssignedAtRuntime).Select(tier =>
        {
            var def = ScriptableObject.CreateInstance<ItemTierDef>();
            def.name = tier + "Def";
            def.tier = tier;
            return def;
        }).ToArray());
        var defs = new List<ScriptableObject>();
        foreach (var field in holders.SelectMany(h => h.GetNestedTypes()).Where(k => kinds.Contains(k.Name)).SelectMany(k => k.GetFields(BindingFlags.Public | BindingFlags.Static)))
        {
            // CreateInstance<T> is closed over the field's declared type at runtime, so a field
            // typed ItemDef gets an ItemDef; a field type that is not a ScriptableObject makes
            // MakeGenericMethod throw and stops Load.
            var def = (ScriptableObject)typeof(ScriptableObject).GetMethod(nameof(ScriptableObject.CreateInstance)).MakeGenericMethod(field.FieldType).Invoke(null, null);
            def.name = field.Name;
            // Its text tokens, named as the game names them: ITEM_CRITDAMAGE_NAME, ITEM_CRITDAMAGE_DESC, ...
            foreach (var token in field.FieldType.GetFields().Where(f => f.Name.EndsWith("Token") && f.FieldType == typeof(string)))
                token.SetValue(def, string.Join("_", field.FieldType.Name.Replace("Def", ""), field.Name, token.Name.Replace("Token", "").Replace("description", "desc")).ToUpperInvariant());
            // Written back into the static field, so later reads of that holder member return this
            // def.
            field.SetValue(null, def);
            defs.Add(def);
        }
        var packs = new List<ContentPack>();
        foreach (var provider in ContentManager.CollectContentPackProviders())
            try
            {
                // A fresh pack per provider, filled by GenerateContentPackAsync; it is kept only
                // if all three steps finish without throwing, though the side effects of steps
                // that did run remain.
                var pack = new ContentPack();
                // The three steps run in this order, each drained to its end before the next
                // starts.
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs(null)));
                Run(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(null, pack, 0)));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs(null)));
                packs.Add(pack);
            }
            catch (Exception e) { Console.WriteLine("[Game] content pack provider " + provider.identifier + " failed: " + e.Message); }
        ItemCatalog.SetItemDefs(ItemCatalog.allItemDefs.Concat(defs.OfType<ItemDef>()).ToArray());
        // Field defs come first, then each pack's in provider order; the array is kept because the
        // pickup entries below are built from it too.
        var equipment = defs.OfType<EquipmentDef>().Concat(packs.SelectMany(p => p.equipmentDefs)).ToArray();
        EquipmentCatalog.SetEquipmentDefs(equipment);
        BuffCatalog.SetBuffDefs(BuffCatalog.buffDefs.Concat(defs.OfType<BuffDef>()).Concat(packs.SelectMany(p => p.buffDefs)).ToArray());
        // The catalog's current defs are read back by index, 0 to artifactCount - 1, so they keep
        // their places ahead of the new ones.
        ArtifactCatalog.SetArtifactDefs(Enumerable.Range(0, ArtifactCatalog.artifactCount).Select(i => ArtifactCatalog.GetArtifactDef((ArtifactIndex)i)).Concat(defs.OfType<ArtifactDef>()).ToArray());
        // Skill defs and skill families come only from the packs.
        SkillCatalog.SetSkillDefs(packs.SelectMany(p => p.skillDefs).ToArray(), packs.SelectMany(p => p.skillFamilies).ToArray());
        RoR2.Projectile.ProjectileCatalog.SetProjectilePrefabs(packs.SelectMany(p => p.projectilePrefabs).ToArray());
        // Items first, then equipment, each named by index kind and def name, such as
        // ItemIndex.CritDamage; allItemDefs is read after SetItemDefs, so the new item defs are
        // included.
        PickupCatalog.SetEntries(ItemCatalog.allItemDefs.Select(item => new PickupDef { internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex, itemTier = item.tier })
            .Concat(equipment.Select(def => new PickupDef { internalName = "EquipmentIndex." + def.name, equipmentIndex = def.equipmentIndex })).ToArray());
        // Only the lookup itself is wanted; the returned index is discarded.
        foreach (var state in packs.SelectMany(p => p.entityStateTypes)) EntityStateCatalog.GetStateIndex(state);
        BodyCatalog.Init();
        // Reached by reflection because Init is not public; if no such method exists, GetMethod
        // returns null and Invoke throws NullReferenceException.
        typeof(Loadout.BodyLoadoutManager).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    static void Run(IEnumerator step)
    {
        // MoveNext is called until it returns false; whatever the step yields, a nested enumerator
        // included, is ignored rather than run.
        while (step.MoveNext()) { }
    }
}
