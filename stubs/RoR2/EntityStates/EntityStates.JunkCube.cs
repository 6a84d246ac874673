// Stand-in for the game's EntityStates.JunkCube states (Drifter's cube): tuning fields and empty state bodies.
using RoR2.AsyncManagement;

namespace EntityStates.JunkCube
{
    public class DeathState : BaseState
    {
        public EntityStateGameObject explosionEffectPrefab;
        public float explosionDamageCoefficient;
        public float explosionProcCoefficient = 1f;
        public float explosionRadius;
        public string deathSoundString;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class DeathStateSmall : DeathState
    {
    }

    public class DeathStateLarge : DeathState
    {
    }
}
