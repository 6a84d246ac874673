/*
 * Stops players from gaining gold in the main Bazaar scene, server-side only. Harmony prefixes on
 * every public GiveMoney overload and on GiveMoneyWithOnLevelUpFreeUnlock skip the original while
 * blocking is active. A separate prefix on the money setter rejects any new value above the
 * current balance, so spending still works but income is refused. All prefixes share the
 * BlocksGold check.
 */
using System; using System.Reflection; using BepInEx.Configuration;
using HarmonyLib; using RoR2; using UnityEngine.Networking;
namespace Tweaks.Bazaar {
    internal static class BazaarGold {
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// False on clients, before Init has bound the entry, or when disabled; only the scene
        /// named bazaar counts, not bazaarbetween.
        /// </summary>
        internal static bool BlocksGold { get {
            if (!NetworkServer.active || enabled == null || !Config.ConfigManager.Get(enabled)) return false;
            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            // The Unity object truth test treats a missing or destroyed SceneDef as false.
            return scene && string.Equals(scene.baseSceneName, "bazaar", StringComparison.OrdinalIgnoreCase);
        }}
        internal static void Init() {
            enabled = Config.ConfigManager.BindBool("Bazaar - Gold Generation", "Prevent Gold Generation", true, "Prevents you from earning gold in the Bazaar. Vanilla: false.");
            Harmony harmony = new Harmony("quameTia.sybeVia.Bazaar.Gold");
            // VeryHigh priority makes this prefix run ahead of lower-priority prefixes, so a
            // skipped reward never reaches them.
            HarmonyMethod prefix = new HarmonyMethod(typeof(BazaarGold), nameof(BeforeReward)) { priority = Priority.VeryHigh };
            // Every public instance overload named GiveMoney gets the same prefix.
            foreach (MethodInfo method in typeof(CharacterMaster).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (method.Name == "GiveMoney") harmony.Patch(method, prefix: prefix);
            MethodInfo giveMoneyWithUnlock = RaldaLio.ReflectionTools.Method(typeof(CharacterMaster), "GiveMoneyWithOnLevelUpFreeUnlock");
            // This method is optional and is patched only when reflection finds it.
            if (giveMoneyWithUnlock != null) harmony.Patch(giveMoneyWithUnlock, prefix: prefix);
            harmony.Patch(RaldaLio.ReflectionTools.Property(typeof(CharacterMaster), "money").GetSetMethod(true),
                prefix: new HarmonyMethod(typeof(BazaarGold), nameof(BeforeBalance)) { priority = Priority.VeryHigh });
        }
        private static bool BeforeReward() => !BlocksGold;
        /// <summary>
        /// Lets a change through when not blocked or when the balance does not rise. Blocked with
        /// 50 held, a request for 30 passes and a request for 70 is refused.
        /// </summary>
        internal static bool AllowsBalanceChange(bool blocked, uint current, uint requested)
            => !blocked || requested <= current;
        /// <summary>
        /// Returning false skips the setter, so the money value stays as it was.
        /// </summary>
        private static bool BeforeBalance(CharacterMaster __instance, uint value) => AllowsBalanceChange(BlocksGold, __instance.money, value);
    }
}
