/*
 * Helpers for shrine encounters that scale the gold given by spawned enemies, lay out reward
 * pickups in a ring around a shrine and play the reward effect. The gold scaling works through a
 * component attached to the combat director, while the other helpers are stateless apart from a
 * cached effect prefab.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Tweaks.Interactables
{
    internal static class ShrineEncounterRewards
    {
        private static GameObject rewardEffect;
        internal sealed class GoldRewards : MonoBehaviour
        {
            private CombatDirector director; private Func<float> percent;
            /// <summary>
            /// The multiplier is replaced on every call, but the listener is added only the first
            /// time. Later director arguments are ignored.
            /// </summary>
            internal void Configure(CombatDirector value, Func<float> multiplier)
            {
                percent=multiplier; if(director)return;
                director=value; if(director.onSpawnedServer==null)director.onSpawnedServer=new CombatDirector.OnSpawnedServer();
                director.onSpawnedServer.AddListener(Spawned);
            }
            private void Spawned(GameObject masterObject)
            {
                if(!NetworkServer.active||!masterObject)return;
                var master=masterObject.GetComponent<CharacterMaster>(); var body=master?master.GetBody():masterObject.GetComponent<CharacterBody>();
                // Gold is scaled by a percent read at spawn time, with negative percents treated
                // as 0. For example, 30 gold at 150 gives floor(45) = 45, and the result is
                // clamped to the uint maximum.
                var rewards=body?body.GetComponent<DeathRewards>():null; if(rewards)rewards.goldReward=(uint)Math.Min(uint.MaxValue,Math.Floor(rewards.goldReward*(double)Mathf.Max(0f,percent())/100d));
            }
            private void OnDestroy() { if(director&&director.onSpawnedServer!=null)director.onSpawnedServer.RemoveListener(Spawned); }
        }
        internal static void ConfigureGold(CombatDirector director,Func<float> percent)
        {
            if(!NetworkServer.active||!director)return; var rewards=director.GetComponent<GoldRewards>(); if(!rewards)rewards=director.gameObject.AddComponent<GoldRewards>(); rewards.Configure(director,percent);
        }
        internal static Bounds BoundsFor(GameObject shrine)
        {
            // Starts from a 2×2×2 box one unit above the shrine's origin and grows it to cover
            // enabled, non-trigger colliders, so a shrine without colliders still gets a usable
            // box.
            var bounds=new Bounds(shrine.transform.position+Vector3.up,new Vector3(2f,2f,2f)); foreach(var collider in shrine.GetComponentsInChildren<Collider>()) if(collider.enabled&&!collider.isTrigger) bounds.Encapsulate(collider.bounds); return bounds;
        }
        internal static void Launch(UniquePickup pickup,Bounds bounds,int index,int count,float angle)
        {
            // Pickups are spread evenly around the ring from the start angle. With count 4, index
            // 1 and angle 0, the direction is 90°. The radius is the horizontal half-diagonal plus
            // 1, which is about 2.41 for extents of 1, and drops start one unit above the top of
            // the box.
            var direction=Quaternion.AngleAxis(angle+index*360f/Mathf.Max(1,count),Vector3.up)*Vector3.forward; float radius=new Vector2(bounds.extents.x,bounds.extents.z).magnitude+1f; Vector3 position=bounds.center+direction*radius; position.y=bounds.max.y+1f;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo{pickup=pickup,position=position,rotation=Quaternion.identity},position,direction*15f+Vector3.up*12f);
        }
        internal static void PlayRewardEffect(Vector3 position)
        {
            if(!rewardEffect)
            {
                // Loads the chance-shrine prefab synchronously the first time. If it does not give
                // an effect, the load is tried again on the next call.
                var shrinePrefab=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ShrineChance/ShrineChance.prefab").WaitForCompletion(); var chance=shrinePrefab?shrinePrefab.GetComponent<ShrineChanceBehavior>():null;
                if(chance) rewardEffect=chance.effectPrefabShrineRewardNormal;
            }
            if(rewardEffect) EffectManager.SpawnEffect(rewardEffect,new EffectData{origin=position,rotation=Quaternion.identity,scale=1f,color=Color.white},true);
        }
    }
}
