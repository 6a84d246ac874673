/*
 * Forces AI-controlled masters marked by Mark to target only their owner. The AI target updates,
 * the enemy search and retaliation are hooked so they point only at the owner or are skipped. A
 * mimic's valid targets are narrowed to the owner. Any damage such a master deals to anyone else
 * is zeroed and rejected. Ensure installs the hooks once, and Get is the shared gate that treats a
 * marked master as active only while its enabled callback returns true.
 */
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Hex;

internal sealed class HexOwnerTarget : MonoBehaviour
{
    /// <summary>
    /// The only master whose body the marked AI may target or damage.
    /// </summary>
    internal CharacterMaster Owner;
    internal System.Func<bool> Enabled;
    /// <summary>
    /// With no callback the mark is inert.
    /// </summary>
    internal bool Active => Enabled != null && Enabled();
    internal CharacterBody Target
    {
        get
        {
            CharacterBody b = Owner ? Owner.GetBody() : null;
            // Null when the owner has no living body, which leaves the AI with no target at all.
            return b && b.healthComponent && b.healthComponent.alive ? b : null;
        }
    }
}

internal static class HexOwnerTargets
{
    /// <summary>
    /// Guards against patching and subscribing twice.
    /// </summary>
    private static bool installed;

    internal static void Ensure()
    {
        if (installed) return;
        installed = true;
        UncommonItemSupport.Ensure();
        HexMechanics.Patch(typeof(BaseAI), "ManagedFixedUpdate", typeof(HexOwnerTargets), nameof(Restrict));
        HexMechanics.Patch(typeof(BaseAI), "EvaluateSkillDrivers", typeof(HexOwnerTargets), nameof(Restrict));
        HexMechanics.Patch(typeof(BaseAI), "FindEnemyHurtBox", typeof(HexOwnerTargets), nameof(Find));
        HexMechanics.Patch(typeof(BaseAI), "OnBodyDamaged", typeof(HexOwnerTargets), nameof(Retaliate));
        HexMechanics.Patch(typeof(MimicController), "IsValidTarget", typeof(HexOwnerTargets), null, nameof(MimicTarget));
        UncommonItemSupport.BeforeDamage += Damage;
    }

    internal static HexOwnerTarget Get(CharacterMaster master)
    {
        HexOwnerTarget target = master ? master.GetComponent<HexOwnerTarget>() : null;
        return target && target.Active ? target : null;
    }

    internal static void Mark(CharacterMaster spawned, CharacterMaster owner, System.Func<bool> enabled)
    {
        if (!NetworkServer.active || !spawned || !owner) return;
        HexOwnerTarget target = spawned.GetComponent<HexOwnerTarget>();
        // Re-marking with the same owner does nothing; a new owner replaces the old one and its
        // callback.
        if (target && target.Owner == owner) return;
        if (!target) target = spawned.gameObject.AddComponent<HexOwnerTarget>();
        target.Owner = owner;
        target.Enabled = enabled;
        // Retargets immediately instead of waiting for the next AI update.
        foreach (BaseAI ai in spawned.GetComponents<BaseAI>()) Restrict(ai);
    }

    private static void Restrict(BaseAI __instance)
    {
        HexOwnerTarget target = Get(__instance.master);
        if (!target) return;
        CharacterBody body = target.Target;
        // Clears the buffered and current targets before setting the owner, so the AI never keeps
        // an earlier enemy.
        __instance.bufferedTarget = null;
        __instance.currentEnemy.Reset();
        if (body)
        {
            __instance.currentEnemy.gameObject = body.gameObject;
            __instance.currentEnemy.bestHurtBox = body.mainHurtBox;
        }
        __instance.SetCustomTargetGameObject(body ? body.gameObject : null);
        // Set above enemyAttentionDuration on every update.
        __instance.enemyAttention = __instance.enemyAttentionDuration + 1f;
    }

    private static bool Find(BaseAI __instance, ref HurtBox __result)
    {
        HexOwnerTarget target = Get(__instance.master);
        if (!target) return true;
        CharacterBody body = target.Target;
        // Returning false skips the native search, so the owner's hurt box or null is the only
        // result.
        __result = body ? body.mainHurtBox : null;
        return false;
    }

    /// <summary>
    /// Marked AIs skip the native damage reaction, so being hit by others cannot switch their
    /// target.
    /// </summary>
    private static bool Retaliate(BaseAI __instance) => !Get(__instance.master);

    private static void MimicTarget(CharacterBody victimBody, CharacterBody mimicBody, ref bool __result)
    {
        HexOwnerTarget target = Get(mimicBody ? mimicBody.master : null);
        // Only narrows the native result; it never makes an invalid target valid.
        if (target && (!victimBody || victimBody.master != target.Owner)) __result = false;
    }

    private static void Damage(HealthComponent victim, DamageInfo info)
    {
        CharacterBody attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
        HexOwnerTarget target = Get(attacker ? attacker.master : null);
        // Hits on the owner pass unchanged; a victim with no body counts as a non-owner.
        if (!target || victim.body && victim.body.master == target.Owner) return;
        info.damage = 0f;
        // Rejected hits are then ignored by the other pre-damage handlers that check
        // info.rejected, if they run after this one.
        info.rejected = true;
    }
}
