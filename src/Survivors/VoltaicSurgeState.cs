/*
 * Character state that lifts the body upward for a fixed duration. On entry it plays the start
 * sound and animation, ungrounds the motor, zeroes its velocity, spawns muzzle and blink effects
 * and fires the surge blast. Each movement tick adds upward root motion and clears vertical
 * velocity. The authority returns to the main state once the duration elapses.
 */
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace Tweaks.Survivors;

// ReSharper disable InconsistentNaming

public sealed class VoltaicSurgeState : GenericCharacterMain
{
    public override void OnEnter()
    {
        base.OnEnter();
        Util.PlaySound((Artificer.SurgeAsset("beginSoundString") as string)!, gameObject);
        PlayCrossfade("Body", "FlyUp", "FlyUp.playbackRate", Artificer.SurgeDuration, 0.10f);
        var motor = SurvivorSettings.Read(characterMotor!, "Motor");
        // ForceUnground is found by name at runtime; the call is skipped if the motor is null or
        // has no such method.
        if (motor != null) AccessTools.Method(motor.GetType(), "ForceUnground")?.Invoke(motor, [0.10f]);
        SurvivorSettings.Write(characterMotor!, "velocity", Vector3.zero);
        Artificer.ArmLandingProtection(characterBody);

        if (Artificer.SurgeAsset("muzzleflashEffect") is GameObject muzzle)
        {
            EffectManager.SimpleMuzzleFlash(muzzle, gameObject, "MuzzleLeft", false);
            EffectManager.SimpleMuzzleFlash(muzzle, gameObject, "MuzzleRight", false);
        }

        if (Artificer.SurgeAsset("blinkPrefab") is GameObject blink)
            EffectManager.SpawnEffect(blink, new EffectData { origin = characterBody.corePosition, rotation = Util.QuaternionSafeLookRotation(Vector3.up) }, false);

        Artificer.SurgeBlast(characterBody);
        Artificer.NotifyPassive(gameObject);
    }

    public override void HandleMovements()
    {
        base.HandleMovements();
        if (characterMotor is null) return;
        var rootMotion = SurvivorSettings.Read(characterMotor, "rootMotion") as Vector3? ?? Vector3.zero;
        // Rise per tick is speed × curve(fraction of duration elapsed) × delta time, so halfway
        // through the curve is sampled at 0.5.
        SurvivorSettings.Write(characterMotor, "rootMotion", rootMotion + Vector3.up * (Artificer.SurgeMoveSpeed(characterBody) * Artificer.SurgeCurve(fixedAge / Artificer.SurgeDuration) * GetDeltaTime()));
        var velocity = SurvivorSettings.Read(characterMotor, "velocity") as Vector3? ?? Vector3.zero;
        // Only vertical velocity is cleared, so root motion alone drives the climb while
        // horizontal movement is kept.
        velocity.y = 0f;
        SurvivorSettings.Write(characterMotor, "velocity", velocity);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= Artificer.SurgeDuration) outer.SetNextStateToMain();
    }

    public override void OnExit()
    {
        // The end sound is skipped when the state machine is being destroyed.
        if (!outer.destroying) Util.PlaySound((Artificer.SurgeAsset("endSoundString") as string)!, gameObject);
        base.OnExit();
        if (isAuthority) Artificer.RestoreHover();
    }
}
