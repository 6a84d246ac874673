/*
 * Turns healing shrines into loadout shrines that also change one skill slot. When a
 * PurchaseInteraction with a ShrineHealingBehavior starts, it gets a Marker holding a slot kind, a
 * tint, unlimited flat-cost purchases and, on the server, slot-specific name tokens. Each
 * server-side purchase caps the healing ward at its third-purchase strength, then moves the
 * buyer's matching slots to their next unlocked variant. Each choice is recorded per NetworkUser,
 * and server loadout application and body spawn reapply it until the run is destroyed. On clients,
 * skill locator deserialization runs with effective authority set to false and then restored.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Interactables {
  internal static class ShrineOfTheWoods {
    /// <summary>
    /// The order must match Names, ShrineNames and Colors, because the code casts between Kind and
    /// those array indices.
    /// </summary>
    private enum Kind { Passive, Primary, Secondary, Utility, Special }
    private const string Section = "Interactables - Shrine of the Woods";
    private const string Token = "MELREVEX_WOODS_LOADOUT_";
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<string> acolyteSpecial, multSecondary, captainSpecial;
    /// <summary>
    /// Per user, maps a "bodyIndex:slotIndex" key to the chosen skill. Only AfterPurchase adds
    /// entries, and they outlive deaths and stages so Restore can reapply them.
    /// </summary>
    private static readonly Dictionary<NetworkUser, Dictionary<string, RoR2.Skills.SkillDef>> Choices = new Dictionary<NetworkUser, Dictionary<string, RoR2.Skills.SkillDef>>();
    /// <summary>
    /// This can be null if the field is not found, which BeforeDeserialize checks before using it.
    /// </summary>
    private static readonly FieldInfo AuthorityField = AccessTools.Field(typeof(SkillLocator), "hasEffectiveAuthority");
    private static readonly string[] Names = new[] { "Passive", "Primary", "Secondary", "Utility", "Special" };
    private static readonly string[] ShrineNames = new[] { "Shrine of Instinct", "Shrine of the First Strike", "Shrine of the Echo", "Shrine of Passage", "Shrine of Fate" };
    private static readonly Color[] Colors = new[] { new Color(.65f, .43f, .9f), new Color(.25f, .65f, 1f), new Color(1f, .66f, .24f), new Color(.39f, .88f, .55f), new Color(1f, .37f, .5f) };
    /// <summary>
    /// Added once per healing shrine. It stores the shrine's kind, the renderers' original property
    /// blocks and the ward heal values captured at the third purchase.
    /// </summary>
    private sealed class Marker : MonoBehaviour {
      internal Kind Type;
      internal Renderer[] Renderers;
      internal MaterialPropertyBlock[] Original;
      internal float ThirdHealPoints, ThirdHealFraction;
      internal bool HasThirdHeal;
      /// <summary>
      /// Puts the untinted blocks back. The per-renderer check skips renderers that were already
      /// destroyed.
      /// </summary>
      private void OnDestroy() {
        if (Renderers == null) return;
        for (int i = 0; i < Renderers.Length; i++)
          if (Renderers[i]) Renderers[i].SetPropertyBlock(Original[i]);
      }
    }
    /// <summary>
    /// The null check covers reads made before Init has bound the entry.
    /// </summary>
    internal static bool LoadoutVariantsEnabled => enabled != null && ConfigManager.Get<bool>(enabled);
    internal static int VariantCount => Names.Length;

    internal static void Init() {
        enabled = ConfigManager.BindBool(Section, "Enable Loadout Shrines", true, "Shrine of the Woods also changes one loadout slot. Each shrine colour identifies the slot; healing remains available.");
        acolyteSpecial = ConfigManager.Bind(Section, "Acolyte Special", "Litany", "Litany, Special, or Both. Both changes both slots on one purchase.");
        multSecondary = ConfigManager.Bind(Section, "MUL-T Secondary", "Both", "Second Primary, Both, or Secondary. Both changes the second primary and a separately added secondary, if present.");
        captainSpecial = ConfigManager.Bind(Section, "Captain Special", "Both", "Both, First, or Second. Each selected beacon slot changes independently.");

        // For example, i = 2 registers MELREVEX_WOODS_LOADOUT_SECONDARY_NAME as "Shrine of the
        // Echo". AssignKind matches these same names, and SetVariantTokens writes them.
        for (int i = 0; i < Names.Length; i++) {
            LanguageAPI.Add(Token + Names[i].ToUpperInvariant() + "_NAME", ShrineNames[i]);
            LanguageAPI.Add(Token + Names[i].ToUpperInvariant() + "_CONTEXT", "Change your " + Names[i].ToLowerInvariant() + " skill");
        }
        Harmony harmony = new Harmony("quameTia.sybeVia.Interactables.WoodsLoadout");
        harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction), "Start"), postfix: new HarmonyMethod(typeof(ShrineOfTheWoods), "AssignKind"));
        harmony.Patch(AccessTools.Method(typeof(ShrineHealingBehavior), "AddShrineStack"), postfix: new HarmonyMethod(typeof(ShrineOfTheWoods), "AfterPurchase"));
        harmony.Patch(AccessTools.Method(typeof(SkillLocator), "ApplyLoadoutServer"), postfix: new HarmonyMethod(typeof(ShrineOfTheWoods), "Restore"));
        harmony.Patch(AccessTools.Method(typeof(CharacterBody), "Start"), postfix: new HarmonyMethod(typeof(ShrineOfTheWoods), "RestoreOnSpawn"));
        // The prefix saves the authority value in __state, and the postfix gets it back from
        // there.
        harmony.Patch(AccessTools.Method(typeof(SkillLocator), "OnDeserialize"), prefix: new HarmonyMethod(typeof(ShrineOfTheWoods), "BeforeDeserialize"), postfix: new HarmonyMethod(typeof(ShrineOfTheWoods), "AfterDeserialize"));
        Run.onRunDestroyGlobal += _ => Choices.Clear();
    }

    /// <summary>
    /// __state stays null whenever nothing was changed, so the postfix writes back only a value it
    /// saved. This happens only on clients with the feature enabled and the field found.
    /// </summary>
    private static void BeforeDeserialize(SkillLocator __instance, out bool? __state) {
        __state = null;
        if (!ConfigManager.Get<bool>(enabled) || NetworkServer.active || AuthorityField == null) return;
        __state = (bool)AuthorityField.GetValue(__instance);
        AuthorityField.SetValue(__instance, false);
    }
    private static void AfterDeserialize(SkillLocator __instance, bool? __state) { if (__state != null) AuthorityField.SetValue(__instance, __state); }

    /// <summary>
    /// Hashes the position rounded to tenths, so any machine with the same placement picks the same
    /// kind. Example: (1.23, 0, 0) gives 12, then 17*31+12 = 539, then 16709, then 517979; 517979 %
    /// 5 = 4, which is Special.
    /// </summary>
    private static Kind Choose(Transform transform) {
      Vector3 position = transform.position;
      int seed = 17;
      unchecked {
       seed = seed * 31 + Mathf.RoundToInt(position.x * 10);
       seed = seed * 31 + Mathf.RoundToInt(position.y * 10);
       seed = seed * 31 + Mathf.RoundToInt(position.z * 10);
      }
      // Wraparound is allowed inside unchecked, and masking off the sign bit keeps the modulo
      // result non-negative.
      return (Kind)((seed & int.MaxValue) % Names.Length);
    }

    /// <summary>
    /// Runs after every PurchaseInteraction.Start. It ignores non-healing shrines and shrines that
    /// already have a Marker.
    /// </summary>
    private static void AssignKind(PurchaseInteraction __instance) {
      if (!ConfigManager.Get<bool>(enabled) || !__instance) return;
      ShrineHealingBehavior shrine = __instance.GetComponent<ShrineHealingBehavior>();
      if (!shrine || shrine.GetComponent<Marker>()) return;
      Marker marker = shrine.gameObject.AddComponent<Marker>();
      marker.Type = Choose(__instance.transform);
      // A display token that already names a kind, such as one set by SetVariantTokens, overrides
      // the position hash.
      for (int i = 0; i < Names.Length; i++)
        if (__instance.displayNameToken == Token + Names[i].ToUpperInvariant() + "_NAME") { marker.Type = (Kind)i; break; }
      // Every purchase costs the same, and there is no purchase limit.
      shrine.costMultiplierPerPurchase = 1f;
      shrine.maxPurchaseCount = int.MaxValue;
      marker.Renderers = __instance.GetComponentsInChildren<Renderer>(true);
      marker.Original = new MaterialPropertyBlock[marker.Renderers.Length];
      for (int i = 0; i < marker.Renderers.Length; i++) {
        Renderer renderer = marker.Renderers[i];
        // Two blocks are read: one is kept untouched for OnDestroy to restore, and the other is
        // tinted on both _Color and _TintColor.
        MaterialPropertyBlock original = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(original);
        marker.Original[i] = original;
        MaterialPropertyBlock tint = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(tint);
        tint.SetColor("_Color", Colors[(int)marker.Type]);
        tint.SetColor("_TintColor", Colors[(int)marker.Type]);
        renderer.SetPropertyBlock(tint);
      }
      // The tokens are networked properties, so only the server writes them.
      if (NetworkServer.active) SetVariantTokens(__instance, (int)marker.Type);
    }

    /// <summary>
    /// variant indexes Names, so it must lie between 0 and 4.
    /// </summary>
    internal static void SetVariantTokens(PurchaseInteraction purchase, int variant) {
      string name = Names[variant].ToUpperInvariant();
      purchase.NetworkdisplayNameToken = Token + name + "_NAME";
      purchase.NetworkcontextToken = Token + name + "_CONTEXT";
    }

    /// <summary>
    /// Server-side postfix on each shrine purchase, run after the game has updated the ward.
    /// </summary>
    private static void AfterPurchase(ShrineHealingBehavior __instance, Interactor activator) {
      if (!NetworkServer.active || !ConfigManager.Get<bool>(enabled) || !__instance || !activator) return;
      Marker marker = __instance.GetComponent<Marker>();
      if (!marker) return;
      // The third purchase records heal values once. Every later purchase sets the radius to
      // baseRadius + 2 * radiusBonusPerPurchase (for example, 10 + 2*5 = 20) and clamps healing to
      // the recorded values.
      if (__instance.healingWard && __instance.purchaseCount >= 3) {
        HealingWard ward = __instance.healingWard;
        if (!marker.HasThirdHeal) { marker.ThirdHealPoints = ward.healPoints; marker.ThirdHealFraction = ward.healFraction; marker.HasThirdHeal = true; }
        if (__instance.purchaseCount > 3) {
          ward.Networkradius = __instance.baseRadius + 2f * __instance.radiusBonusPerPurchase;
          ward.healPoints = Mathf.Min(ward.healPoints, marker.ThirdHealPoints);
          ward.healFraction = Mathf.Min(ward.healFraction, marker.ThirdHealFraction);
        }
      }
      CharacterBody body = activator.GetComponent<CharacterBody>();
      SkillLocator locator = body ? body.skillLocator : null;
      if (!locator) return;
      AcolyteFormController acolyte = body.GetComponent<AcolyteFormController>();
      // No change is made while an Acolyte is transforming.
      if (acolyte && acolyte.inTransformation) return;
      NetworkUser user = User(body);
      if (!user) return;
      // Each resolved slot is changed first, and then its choice is recorded, so Restore can
      // rebuild it later.
      foreach (GenericSkill oldSlot in Resolve(locator, marker.Type, body)) {
        RoR2.Skills.SkillDef next = Next(oldSlot, user);
        if (!next) continue;
        Apply(locator, oldSlot, next);
        if (!Choices.TryGetValue(user, out Dictionary<string, RoR2.Skills.SkillDef> values)) Choices[user] = values = new Dictionary<string, RoR2.Skills.SkillDef>();
        values[Key(body, locator, oldSlot)] = next;
      }
    }

    /// <summary>
    /// Returns null for bodies not controlled by a player, so AfterPurchase and Restore do nothing
    /// for them.
    /// </summary>
    private static NetworkUser User(CharacterBody body) { PlayerCharacterMasterController controller = body && body.master ? body.master.playerCharacterMasterController : null; return controller ? controller.networkUser : null; }
    /// <summary>
    /// Including the body index stops a choice made on one survivor from applying to another. An
    /// example key is "12:3".
    /// </summary>
    private static string Key(CharacterBody body, SkillLocator locator, GenericSkill slot) => body.bodyIndex + ":" + locator.GetSkillSlotIndex(slot);
    /// <summary>
    /// Reapplies a recorded skill only if it is still a variant of that slot's family.
    /// </summary>
    private static void Restore(SkillLocator __instance) {
      if (!NetworkServer.active || !ConfigManager.Get<bool>(enabled) || !__instance) return;
      CharacterBody body = __instance.GetComponent<CharacterBody>();
      NetworkUser user = User(body);
      if (!user || !Choices.TryGetValue(user, out Dictionary<string, RoR2.Skills.SkillDef> values)) return;
      foreach (GenericSkill slot in __instance.AllSkills) if (slot && values.TryGetValue(Key(body, __instance, slot), out RoR2.Skills.SkillDef selected) && Contains(slot, selected)) Apply(__instance, slot, selected);
    }

    private static void RestoreOnSpawn(CharacterBody __instance) { if (__instance && __instance.skillLocator) Restore(__instance.skillLocator); }

    private static bool Contains(GenericSkill slot, RoR2.Skills.SkillDef skill) {
      if (!slot.skillFamily || slot.skillFamily.variants == null) return false;
      foreach (var variant in slot.skillFamily.variants) if (variant.skillDef == skill) return true;
      return false;
    }

    /// <summary>
    /// Keeps recharge progress across the swap and clamps stock to the new maximum; for example,
    /// stock 3 with a new max of 1 leaves 1. Only slot indices 0 to 31 fit the uint dirty mask.
    /// </summary>
    private static void Apply(SkillLocator locator, GenericSkill slot, RoR2.Skills.SkillDef next) {
      int stock = slot.stock;
      float cooldown = slot.rechargeStopwatch;
      slot.SetBaseSkill(next);
      slot.stock = Mathf.Min(stock, slot.maxStock);
      slot.rechargeStopwatch = cooldown;
      int index = locator.GetSkillSlotIndex(slot);
      if (index >= 0 && index < 32) locator.SetDirtyBit(1U << index);
    }

    /// <summary>
    /// Steps forward cyclically from the current variant and returns the first one that has a skill
    /// and is unlocked or needs no unlock. Example: with 3 variants and current 1, it tries 2 and
    /// then 0. Returns null if no candidate qualifies.
    /// </summary>
    private static RoR2.Skills.SkillDef Next(GenericSkill slot, NetworkUser user) {
      if (!slot || !slot.skillFamily || slot.skillFamily.variants == null) return null;
      var variants = slot.skillFamily.variants;
      if (variants.Length < 2) return null;
      int current = Array.FindIndex(variants, v => v.skillDef == slot.baseSkill);
      for (int i = 1; i < variants.Length; i++) {
        var candidate = variants[(current + i + variants.Length) % variants.Length];
        if (candidate.skillDef && (candidate.unlockableDef == null || user.unlockables.Contains(candidate.unlockableDef))) return candidate.skillDef;
      }
      return null;
    }

    /// <summary>
    /// Case-insensitive substring match on the skill name, the loadout title token or the skill
    /// family name.
    /// </summary>
    private static bool Has(GenericSkill skill, string word) => skill && ((skill.skillName ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 || (skill.loadoutTitleToken ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 || (skill.skillFamily && (RoR2.Skills.SkillCatalog.GetSkillFamilyName(skill.skillFamily.catalogIndex) ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0));
    /// <summary>
    /// Survivors are detected by substrings of baseNameToken. Add drops slots with fewer than two
    /// variants and any duplicates.
    /// </summary>
    private static List<GenericSkill> Resolve(SkillLocator locator, Kind type, CharacterBody body) {
      List<GenericSkill> result = new List<GenericSkill>();
      GenericSkill[] slots = locator.AllSkills;
      if (slots == null) return result;
      bool toolbot = body.baseNameToken != null && body.baseNameToken.IndexOf("TOOLBOT", StringComparison.OrdinalIgnoreCase) >= 0;
      bool acolyte = body.baseNameToken != null && body.baseNameToken.IndexOf("ACOLYTE", StringComparison.OrdinalIgnoreCase) >= 0;
      bool captain = body.baseNameToken != null && body.baseNameToken.IndexOf("CAPTAIN", StringComparison.OrdinalIgnoreCase) >= 0;
      switch (type) {
        // Passive slots are any non-main slots whose names contain "Passive".
        case Kind.Passive: foreach (GenericSkill skill in slots) if (skill != locator.primary && skill != locator.secondary && skill != locator.utility && skill != locator.special && Has(skill, "Passive")) Add(skill, result); break;
        case Kind.Primary: Add(locator.primary, result); break;
        case Kind.Secondary:
          if (toolbot) {
            string choice = ConfigManager.Get(multSecondary);
            // Unless the setting is "Secondary", this takes the first non-primary slot matching
            // "Primary". Unless it is "Second Primary", it takes the secondary. Any other value,
            // such as "Both", takes both.
            if (!choice.Equals("Secondary", StringComparison.OrdinalIgnoreCase)) foreach (GenericSkill skill in slots) if (skill != locator.primary && Has(skill, "Primary")) { Add(skill, result); break; }
            if (!choice.Equals("Second Primary", StringComparison.OrdinalIgnoreCase)) Add(locator.secondary, result);
          } else Add(locator.secondary, result);
          break;
        case Kind.Utility: Add(locator.utility, result); break;
        case Kind.Special:
          if (acolyte) {
            string choice = ConfigManager.Get(acolyteSpecial);
            // Unless the setting is "Special", every slot matching "Litany" is added.
            if (!choice.Equals("Special", StringComparison.OrdinalIgnoreCase)) foreach (GenericSkill skill in slots) if (Has(skill, "Litany")) Add(skill, result);
            if (!choice.Equals("Litany", StringComparison.OrdinalIgnoreCase)) Add(locator.special, result);
          } else if (captain) {
            string choice = ConfigManager.Get(captainSpecial);
            if (!choice.Equals("Second", StringComparison.OrdinalIgnoreCase)) Add(locator.special, result);
            // Unless the setting is "First", this adds the first slot other than the special that
            // matches "Beacon" or "Special".
            if (!choice.Equals("First", StringComparison.OrdinalIgnoreCase)) foreach (GenericSkill skill in slots) if (skill != locator.special && (Has(skill, "Beacon") || Has(skill, "Special"))) { Add(skill, result); break; }
          } else Add(locator.special, result);
          break;
      }
      return result;
    }
    private static void Add(GenericSkill skill, List<GenericSkill> result) { if (skill && skill.skillFamily && skill.skillFamily.variants != null && skill.skillFamily.variants.Length > 1 && !result.Contains(skill)) result.Add(skill); }
  }
}
