/*
 * Sets up settings for the MoreMissile item and replaces MissileUtils.FireMissile with a prefix.
 * The prefix fires the main missile with a stack-based damage multiplier, then fans out the
 * configured number of extra copies around an axis.
 */
using UnityEngine;
using RoR2;

namespace Tweaks.Items.Legendary;

internal static class PocketICBM
{
    private const string Body="RoR2.CharacterBody";
    private const string Health="RoR2.HealthComponent";
    private const string Events="RoR2.GlobalEventManager";
    private static LegendaryConfig missiles;

    internal static void Init()=>LegendaryConfigSupport.Register("MoreMissile",Configure);
    private static void Configure(LegendaryConfig c)
    {
        Tweaks.Items.Uncommon.UncommonConfig config=c.Values;
        c.Number("Extra Missiles",2f,"Extra missiles launched per missile attack.");
        c.Number("Missile Damage Per Extra Stack (%)",50f,"Additional missile damage per extra stack.");
        // The 0.5 per-stack damage literal in GetMoreMissileDamageMultiplier is replaced by the
        // configured percent divided by 100.
        config.Literal("RoR2.MissileUtils","GetMoreMissileDamageMultiplier",.5f,()=>config.F("Missile Damage Per Extra Stack (%)")/100f);
        missiles=c;
        // Selects the exact FireMissile overload by its full parameter list; the prefix is
        // installed only when enabled.
        if(config.Enabled.Value)Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(MissileUtils),"FireMissile",new[]{typeof(Vector3),typeof(CharacterBody),typeof(ProcChainMask),typeof(GameObject),typeof(float),typeof(bool),typeof(GameObject),typeof(DamageColorIndex),typeof(Vector3),typeof(float),typeof(bool)}),new HarmonyLib.HarmonyMethod(typeof(PocketICBM),nameof(FireMissiles)));
        c.Assets("RoR2.MissileUtils");
    }
    private static bool FireMissiles(Vector3 position,CharacterBody attackerBody,ProcChainMask procChainMask,GameObject victim,float missileDamage,bool isCrit,GameObject projectilePrefab,DamageColorIndex damageColorIndex,Vector3 initialDirection,float force,bool addMissileProc)
    {
        Tweaks.Items.Uncommon.UncommonConfig config=missiles.Values;
        // Returning true lets the game's FireMissile run unchanged.
        if(!config.Active)return true;
        if(!attackerBody)return true;
        int multiplierStack=attackerBody.inventory?attackerBody.inventory.GetItemCountEffective(DLC1Content.Items.MoreMissile):0;
        // Added before the info is built, so the main missile and every extra share the missile
        // proc flag.
        if(addMissileProc)procChainMask.AddProc(ProcType.Missile);
        var info=new RoR2.Projectile.FireProjectileInfo{projectilePrefab=projectilePrefab,position=position,rotation=Util.QuaternionSafeLookRotation(initialDirection),procChainMask=procChainMask,target=victim,owner=attackerBody.gameObject,damage=missileDamage*MissileUtils.GetMoreMissileDamageMultiplier(multiplierStack),crit=isCrit,force=force,damageColorIndex=damageColorIndex};
        RoR2.Projectile.ProjectileManager.instance.FireProjectile(info);
        // With no stacks, only the main missile is fired. Otherwise the rotation axis is the aim
        // direction, or the body position when there is no InputBankTest, and the extra count is
        // rounded and clamped to 0–100.
        if(multiplierStack<=0)return false;var input=attackerBody.GetComponent<InputBankTest>();Vector3 pitch=input?input.aimDirection:attackerBody.transform.position;int extra=Mathf.Clamp(Mathf.RoundToInt(config.F("Extra Missiles")),0,100);
        // Integer division pairs the angles: i = 0, 1, 2, 3 give 45, -45, 90 and -90 degrees.
        for(int i=0;i<extra;i++){float angle=45*(1+i/2)*(i%2==0?1:-1);info.rotation=Util.QuaternionSafeLookRotation(Quaternion.AngleAxis(angle,pitch)*initialDirection);RoR2.Projectile.ProjectileManager.instance.FireProjectile(info);}
        return false;
    }
}
