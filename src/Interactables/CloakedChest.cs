/*
 * Swaps the loot table of cloaked chests for a configurable weighted mix of item pools and can add
 * a periodic light-and-outline glimmer that reveals where they are. Init binds the settings, moves
 * an old default weight layout over once, and patches ChestBehavior.Start only when the startup
 * switch is on. Before each chest starts, the prefix checks the chest's name and gives a matching
 * chest one shared drop table, plus a Glimmer component when not in batch mode. The table reads
 * the weight settings on every call, so changes to the weights apply to later rolls.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using Config;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Interactables
{
    internal static class CloakedChest
    {
        private const string Section = "Interactables - Cloaked Chest";
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> glimmer;
        private static ConfigEntry<float> glimmerInterval;
        /// <summary>
        /// One weight per item pool, in the same order as AvailablePools and the names array in
        /// Init, so index i always refers to the same pool.
        /// </summary>
        private static ConfigEntry<float>[] weights;
        private static CloakedDropTable table;
        /// <summary>
        /// Pulses a point light and a custom outline on the chest, then removes itself once the
        /// chest is opened or gone.
        /// </summary>
        private sealed class Glimmer : MonoBehaviour
        {
            private ChestBehavior chest; private GameObject effect; private Light glow; private Highlight outline; private float nextPulse, pulseStart;
            private void Awake()
            {
                chest = GetComponent<ChestBehavior>(); effect = new GameObject("Cloaked Chest Glimmer"); effect.transform.SetParent(transform, false); effect.transform.localPosition =Vector3.up;
                // A negative-infinity start makes the phase in Update infinite, so nothing shows
                // before the first pulse, which comes half a second after Awake.
                glow = effect.AddComponent<Light>(); glow.type = LightType.Point; glow.color=new Color(1f,1f,0.96f); glow.range=7f; glow.intensity=0f; AddOutline(); pulseStart=float.NegativeInfinity; nextPulse=Time.time+0.5f;
            }
            private void AddOutline()
            {
                // Prefers the Highlight used for pinging and otherwise takes the first one found,
                // so the glimmer outlines the same renderers as the game's own highlight.
                Highlight source=null; foreach (var highlight in GetComponentsInChildren<Highlight>(true)) if (highlight && (!source || highlight.useForPingHighlight)) {source=highlight; if (highlight.useForPingHighlight) break;}
                var renderers=new System.Collections.Generic.List<Renderer>(); if (source) { if (source.targetRenderer) renderers.Add(source.targetRenderer); if (source.targetRendererList!=null) foreach (var renderer in source.targetRendererList) if (renderer && !renderers.Contains(renderer)) renderers.Add(renderer); }
                // If no Highlight gives renderers, every mesh and skinned mesh renderer is used,
                // inactive ones included; if there are still none, the chest glows without an
                // outline.
                if (renderers.Count==0) foreach (var renderer in GetComponentsInChildren<Renderer>(true)) if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) renderers.Add(renderer);
                if (renderers.Count==0) return; outline=gameObject.AddComponent<Highlight>(); outline.SetTargetRendererList(renderers); outline.highlightColor=Highlight.HighlightColor.custom; outline.CustomColor=new Color(1f,1f,.96f,.65f); outline.useForPingHighlight=false; outline.isOn=false;
            }
            private void Update()
            {
                if (!chest || chest.isChestOpened) { if (outline) Destroy(outline); Destroy(effect); Destroy(this); return; }
                if (!ConfigManager.Get(glimmer)) { glow.intensity=0f; if (outline) outline.isOn=false; return; }
                // A new pulse starts every interval seconds. With an interval below the 1.2-second
                // pulse length, a pulse restarts before it finishes.
                float now=Time.time; if (now>=nextPulse) {pulseStart=now; nextPulse=now+ConfigManager.Get(glimmerInterval);}
                // Each pulse follows half a sine wave over 1.2 seconds. For example, 0.6 s in
                // gives phase 0.5, strength sin(π/2) = 1, light intensity 2.5 and outline strength
                // 0.75.
                float phase=(now-pulseStart)/1.2f; bool pulsing=phase>=0f&&phase<=1f; float strength=pulsing? Mathf.Sin(phase*Mathf.PI):0f;
                glow.intensity=strength*2.5f; if(outline){outline.isOn=pulsing;outline.strength=strength*.75f;}
            }
            private void OnDestroy() { if (outline) Destroy(outline); if (effect) Destroy(effect); }
        }
        private sealed class CloakedDropTable : PickupDropTable
        {
            /// <summary>
            /// The 16 lists line up with the weight settings by index. A list may be null, and
            /// callers skip null lists.
            /// </summary>
            private static System.Collections.Generic.List<PickupIndex>[] AvailablePools(Run run) => new[] { run.availableTier1DropList, run.availableTier2DropList, run.availableTier3DropList, run.availableBossDropList, run.availableLunarItemDropList, run.availableLunarEquipmentDropList, run.availableEquipmentDropList, run.availableVoidTier1DropList, run.availableVoidTier2DropList, run.availableVoidTier3DropList, run.availableVoidBossDropList, run.availableFoodTierDropList, run.availablePowerShapeItemsDropList, run.availableCursedTierDropList, run.availableHexTierDropList, run.availablePageTierDropList };
            public override int GetPickupCount()
            {
                // Counts only the pickups in pools whose weight is above zero, so the count
                // matches the pools GeneratePickupPreReplacement can roll from.
                if (!Run.instance) return 0; int n=0; var lists=AvailablePools(Run.instance); for(int i=0;i<lists.Length;i++) if(ConfigManager.Get(weights[i])>0f&&lists[i]!=null) n+=lists[i].Count; return n;
            }
            public override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng)
            {
                var run=Run.instance; if (!run) return UniquePickup.none; var selection=new WeightedSelection<System.Collections.Generic.List<PickupIndex>>(8); var lists=AvailablePools(run);
                // Zero-weight, null and empty pools are left out. The remaining weights are
                // relative, so Uncommon 80 with Legendary 20 picks the uncommon list 80% of the
                // time.
                for(int i=0;i<lists.Length;i++) { float weight=ConfigManager.Get(weights[i]); if(weight>0f&&lists[i]!=null&&lists[i].Count>0) selection.AddChoice(lists[i],weight); }
                // After a weighted choice of pool, the pickup is drawn uniformly from that pool.
                // If nothing can be chosen, the result is UniquePickup.none.
                if (selection.Count==0) return UniquePickup.none; var chosen=selection.Evaluate(rng.nextNormalizedFloat); return new UniquePickup(chosen[rng.RangeInt(0,chosen.Count)]);
            }
        }
        internal static void Init()
        {
            enabled=ConfigManager.BindStartupBool(Section,"Enabled",true,"Configure cloaked chest rewards and make the chest glimmer. Restart to apply.");
            glimmer=ConfigManager.BindBool(Section,"Glimmer",true,"Briefly reveal the location of cloaked chests.");
            glimmerInterval=ConfigManager.Bind(Section,"Glimmer Interval (s)",4f,new ConfigDescription("Seconds between glimmers. Default: 4.",new AcceptableValueRange<float>(.5f,60f)));
            // The defaults give Uncommon 80, Legendary 20 and every other pool 0.
            string[] names={"Common","Uncommon","Legendary","Boss","Lunar Items","Lunar Equipment","Equipment","Void Common","Void Uncommon","Void Legendary","Void Boss","Meal","Power Shape","Cursed","Hex","Page"}; weights=new ConfigEntry<float>[names.Length];
            for(int i=0;i<names.Length;i++) weights[i]=ConfigManager.Bind(Section,names[i]+" Weight",i==1?80f:i==2?20f:0f,new ConfigDescription("Relative chance to roll this item pool. Available pools are normalized together. Default: "+(i==1?80:i==2?20:0)+".",new AcceptableValueRange<float>(0f,1000f)));
            var migrationVersion=ConfigManager.Bind(Section,"Loot Defaults Version",0,"Internal version for migrating the original cloaked chest reward defaults.");
            // Runs once per config file. A file still holding the older layout of Common 80,
            // Uncommon 0, Legendary 20 and all other pools 0 has its 80 moved from Common to
            // Uncommon; any other values are left as set.
            if(migrationVersion.Value==0)
            {
                bool original=Mathf.Approximately(weights[0].Value,80f)&&Mathf.Approximately(weights[1].Value,0f)&&Mathf.Approximately(weights[2].Value,20f);
                for(int i=3;i<weights.Length&&original;i++) original=Mathf.Approximately(weights[i].Value,0f);
                if(original) { weights[0].Value=0f; weights[1].Value=80f; }
                migrationVersion.Value=1;
            }
            // With the startup switch off, the settings are still bound but no patch is applied,
            // so a change needs a restart.
            if(!enabled.Value) return;
            new Harmony("quameTia.sybeVia.CloakedChest").Patch(AccessTools.Method(typeof(ChestBehavior),"Start"),prefix:new HarmonyMethod(typeof(CloakedChest),nameof(BeforeChestStart)));
        }
        private static bool IsCloaked(ChestBehavior chest) => chest && (IsCloakedName(chest.name)||IsCloakedName(chest.transform.root.name));
        /// <summary>
        /// Case-insensitive substring match, so any object whose name contains either text counts
        /// as cloaked.
        /// </summary>
        private static bool IsCloakedName(string name) => name.IndexOf("Stealthed",StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("CloakedChest",StringComparison.OrdinalIgnoreCase)>=0;
        private static void BeforeChestStart(ChestBehavior __instance)
        {
            if (!IsCloaked(__instance) || !ConfigManager.Get(enabled)) return;
            // All cloaked chests share one lazily created table instance, which is recreated if
            // the Unity object has been destroyed.
            if (!table) table=ScriptableObject.CreateInstance<CloakedDropTable>(); __instance.dropTable=table;
            // No visuals in batch mode, and the check on an existing Glimmer stops a second one
            // being added to the same chest.
            if (!Application.isBatchMode && !__instance.GetComponent<Glimmer>()) __instance.gameObject.AddComponent<Glimmer>();
        }
    }
}
