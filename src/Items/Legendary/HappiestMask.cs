/*
 * Turns Happiest Mask kills into AI ghosts of the killer's own survivor and keeps them alive,
 * scaled and capped while the owner holds the item. Kill spawns a ghost and records it in two weak
 * tables: groups, keyed by the owner's master, and ghosts, keyed by each ghost's master. Stats
 * reads ghosts to scale a ghost's damage from its owner's stacks. Tick uses both tables to expire
 * ghosts and trim an owner's surplus. Credit runs as a Harmony prefix on
 * GlobalEventManager.OnCharacterDeath and hands a ghost's kills to its owner. The handlers and the
 * patch are installed only when the item's config is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API;
using RoR2;
using Tweaks.ModCompatibility;
using UnityEngine;
using Support = Tweaks.Items.Uncommon.UncommonItemSupport;
using RaldaLio;
namespace Tweaks.Items.Legendary { using Config = Tweaks.Items.Uncommon.UncommonConfig; internal static class HappiestMask { private static readonly ConditionalWeakTable<CharacterMaster, Group> groups = new ConditionalWeakTable<CharacterMaster, Group>(); private static readonly ConditionalWeakTable<CharacterMaster, Ghost> ghosts = new ConditionalWeakTable<CharacterMaster, Ghost>(); private static Config c; private static bool warned; internal static void Init() { c = RareItemSupport.Config("Happiest Mask", "GhostOnKill", true); c.B("Rework", true, "Kills summon an invulnerable ghost of your survivor rather than a random enemy ghost."); c.Pair("Ghost Damage (%)", 300, 150, "Ghost damage relative to its normal survivor damage. Vanilla enemy ghosts: 1600%.", 0); c.N("Ghost Duration", -1, "Lifetime in seconds. -1 lasts until the stage ends.", -1, 100000); c.B("Duration Scales With Stacks", false, "Apply the extra ghost duration for additional item stacks."); c.N("Extra Ghost Duration Per Stack", 0, "Additional seconds per extra stack when duration scaling is enabled.", 0, 100000); c.Pair("Maximum Ghosts", 1, 0, "Maximum simultaneous self ghosts.", 0); c.B("Kills Attributed To Owner", true, "Credit ghost kills to the owner, including on-kill item effects."); c.B("Inherits Items", false, "Copy the owner's items, excluding recursive ally-summoning and item-generation effects."); c.Pair("Summon Chance (%)", 100, 0, "Chance to fill an available ghost slot on a kill.", 0); c.Suppress("RoR2.GlobalEventManager", "OnCharacterDeath", () => c.B("Rework")); if (c.Enabled.Value) { Support.Ensure(); Support.Kill += Kill; Support.Tick += Tick; Support.Stats += Stats; Support.Harmony.Patch(ReflectionTools.Method(typeof(GlobalEventManager), "OnCharacterDeath"), new HarmonyMethod(typeof(HappiestMask), nameof(Credit)) { priority = Priority.First }); } c.Text(() => c.B("Rework") ? "Killing an enemy summons an <style=cIsUtility>invulnerable ghost of yourself</style> that deals " + c.V("Ghost Damage (%)", "%", "cIsDamage") + " damage. You can have a maximum of " + c.V("Maximum Ghosts", "", "cIsUtility") + " ghosts." + (c.F("Ghost Duration") < 0 ? " The Ghosts last for the entire stage." : " Ghosts last " + RareItemSupport.Utility(LookingGlassStatRegistry.Number(c.F("Ghost Duration")) + "s") + ".") : "Killing enemies has a chance to summon a temporary ghost of the defeated enemy.", () => c.B("Rework") ? "Kills summon an invulnerable ghost of yourself." : "Kills can summon ghosts of defeated enemies."); }
/// <summary>
/// Decides which item stacks a ghost may copy from its owner. It returns false for an index with no
/// ItemDef, for this item's own index, and for any item whose internal name is in the listed set.
/// </summary>
private static bool Eligible(ItemIndex i) { ItemDef d = ItemCatalog.GetItemDef(i); return d && i != c.Item.itemIndex && !(new[] { "GhostOnKill", "MinorConstructOnKill", "Squid", "RoboBallBuddy", "LemurianHarness", "ExtraLife", "ExtraLifeVoid", "Ghost", "HealthDecay", "GummyCloneIdentifier" }.Contains(d.name)); }
/// <summary>
/// The checks run in a fixed order: the killer must hold the item, the rework must be on, the
/// killer must have a master and must not itself be a ghost, so ghosts never spawn more ghosts. The
/// chance roll comes last. Dead ghosts are pruned before the cap check so that a destroyed ghost
/// frees its slot. The cap is floored, so a total of 1.5 allows one ghost. The first AI master
/// whose body prefab has the killer's bodyIndex is used. A survivor with no such master logs a
/// warning once per session and gets no ghost.
/// </summary>
private static void Kill(DamageReport r) { CharacterBody b = r.attackerBody; int n = c.Count(b); if (n == 0 || !c.B("Rework") || !b.master || ghosts.TryGetValue(b.master, out Ghost _) || !Support.Roll(c.Total("Summon Chance (%)", n), b)) return; Group g = groups.GetOrCreateValue(b.master); g.Ghosts.RemoveAll(i => !i.Master || !i.Master.GetBody()); int max = Mathf.Max(0, Mathf.FloorToInt(c.Total("Maximum Ghosts", n))); if (g.Ghosts.Count >= max) return; CharacterMaster master = MasterCatalog.allAiMasters.FirstOrDefault(m => m && m.bodyPrefab && m.bodyPrefab.GetComponent<CharacterBody>() && m.bodyPrefab.GetComponent<CharacterBody>().bodyIndex == b.bodyIndex); if (!master) { if (!warned) { warned = true; Log.Warning("Happiest Mask: no AI master exists for " + b.name + "; cannot create a self ghost for this survivor."); } return; }
// The ghost spawns two units to the right of the owner's feet, on the owner's team, past the team
// member limit, and with the owner's loadout. It copies the owner's inventory, filtered through
// Eligible, only when Inherits Items is on. It receives the Ghost item before it spawns.
MasterSummon summon = new MasterSummon { masterPrefab = master.gameObject, position = b.footPosition + Vector3.right * 2, rotation = b.transform.rotation, summonerBodyObject = b.gameObject, teamIndexOverride = b.teamComponent.teamIndex, ignoreTeamMemberLimit = true, loadout = b.master.loadout, inventoryToCopy = c.B("Inherits Items") ? b.inventory : null, inventoryItemCopyFilter = Eligible, preSpawnSetupCallback = m => m.inventory.GiveItemPermanent(RoR2Content.Items.Ghost, 1) };
 // A master that spawns without a body is destroyed so no bodiless ghost lingers. A negative
 // duration means Expiry is infinity, and Tick's time check never fires for it. With scaling, a 30
 // s base, 10 s extra and 3 stacks gives 30 + 2 × 10 = 50 s. The ghost is registered in both
 // tables before it is made invulnerable and its stats are recalculated.
 CharacterMaster spawned = summon.Perform(); if (!spawned) return; CharacterBody body = spawned.GetBody(); if (!body) { Object.Destroy(spawned.gameObject); return; } float duration = c.F("Ghost Duration"); if (duration >= 0 && c.B("Duration Scales With Stacks")) duration += (n - 1) * c.F("Extra Ghost Duration Per Stack"); Ghost ghost = new Ghost { Master = spawned, Owner = b.master, Expiry = duration < 0 ? float.PositiveInfinity : Time.fixedTime + duration }; ghosts.Add(spawned, ghost); g.Ghosts.Add(ghost); body.healthComponent.godMode = true; body.AddBuff(RoR2Content.Buffs.HiddenInvincibility); body.RecalculateStats(); }
/// <summary>
/// Damage scales with the owner's current stack count, not the ghost's own inventory. Scale
/// receives the excess over 100, so a 300% total passes +200.
/// </summary>
private static void Stats(CharacterBody b) { if (!c.Active || !b.master || !ghosts.TryGetValue(b.master, out Ghost g) || !g.Owner) return; int n = g.Owner.inventory ? g.Owner.inventory.GetItemCountEffective(c.Item) : 0; if (n > 0) Support.Scale(b, "damage", c.Total("Ghost Damage (%)", n) - 100); }
/// <summary>
/// A ghost is destroyed, master and body both, when the config goes inactive, the rework is turned
/// off, its owner or the owner's inventory is gone, the owner's count drops to zero, or its expiry
/// has passed.
/// </summary>
private static void Tick(CharacterBody b) { if (!b.master) return; if (ghosts.TryGetValue(b.master, out Ghost g)) { if (!c.Active || !c.B("Rework") || !g.Owner || !g.Owner.inventory || g.Owner.inventory.GetItemCountEffective(c.Item) == 0 || Time.fixedTime >= g.Expiry) { ghosts.Remove(b.master); Object.Destroy(b.master.gameObject); Object.Destroy(b.gameObject); } return; }
// For an owner, the cap is recomputed from current stacks, and zero stacks gives a cap of 0.
// Surplus ghosts are removed from the end of the list, which holds the most recently spawned. With
// 3 live ghosts and a new cap of 1, indexes 2 and 1 are destroyed.
if (groups.TryGetValue(b.master, out Group owner)) { int n = c.Count(b), max = n > 0 ? Mathf.Max(0, Mathf.FloorToInt(c.Total("Maximum Ghosts", n))) : 0; owner.Ghosts.RemoveAll(x => !x.Master || !x.Master.GetBody()); for (int i = owner.Ghosts.Count - 1; i >= max; i--) { Ghost x = owner.Ghosts[i]; if (x.Master) { CharacterBody body = x.Master.GetBody(); ghosts.Remove(x.Master); Object.Destroy(x.Master.gameObject); if (body) Object.Destroy(body.gameObject); } owner.Ghosts.RemoveAt(i); } } }
/// <summary>
/// Because damageReport is taken by ref, the prefix swaps the report before OnCharacterDeath reads
/// it, so on-kill effects see the owner as the attacker. The DamageInfo is shallow-cloned through
/// MemberwiseClone so the original object's attacker is left unchanged. Nothing happens if the
/// owner has no live body.
/// </summary>
private static void Credit(ref DamageReport damageReport) { if (!c.Active || !c.B("Rework") || !c.B("Kills Attributed To Owner") || !damageReport.attackerMaster || !ghosts.TryGetValue(damageReport.attackerMaster, out Ghost g) || !g.Owner) return; CharacterBody owner = g.Owner.GetBody(); if (!owner) return; DamageInfo info = (DamageInfo)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(damageReport.damageInfo, null); info.attacker = owner.gameObject; damageReport = new DamageReport(info, damageReport.victim, damageReport.damageDealt, damageReport.combinedHealthBeforeDamage); }
/// <summary>
/// Ghost links a ghost's master to its owner and holds an absolute fixedTime expiry. Group keeps an
/// owner's ghosts in spawn order, which Tick relies on when it trims from the end.
/// </summary>
private sealed class Ghost { internal CharacterMaster Master; internal CharacterMaster Owner; internal float Expiry; } private sealed class Group { internal readonly List<Ghost> Ghosts = new List<Ghost>(); } } }
