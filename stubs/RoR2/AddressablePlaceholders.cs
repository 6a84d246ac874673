// Stand-in for the game's addressable content and resources: blank placeholders for the assets a job needs (a survivor body with one skill, The Back-up's drone master).
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    internal static class AddressablePlaceholders
    {
        static readonly Dictionary<string, Lazy<UnityEngine.Object>> assets = new Dictionary<string, Lazy<UnityEngine.Object>>
        {
            ["RoR2/Base/Commando/CommandoBody.prefab"] = new Lazy<UnityEngine.Object>(() => Body("CommandoBody", "COMMANDO_PRIMARY", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2))),
            ["Prefabs/CharacterMasters/DroneBackupMaster"] = new Lazy<UnityEngine.Object>(() => new GameObject("DroneBackupMaster", typeof(CharacterMaster))),
        };

        internal static UnityEngine.Object Find(object key) => key is string name && assets.TryGetValue(name, out var asset) ? asset.Value : null;

        internal static IEnumerable<GameObject> Bodies => assets.Values.Select(asset => asset.Value).OfType<GameObject>().Where(asset => asset.GetComponent<CharacterBody>());

        // A prefab is an asset, not a scene object: kept under an inactive holder, it gets no Unity messages.
        static GameObject holder;

        static GameObject Body(string name, string skillToken, Type state)
        {
            if (!holder)
            {
                holder = new GameObject("PlaceholderPrefabs");
                holder.SetActive(false);
            }
            var body = new GameObject(name);
            body.transform.SetParent(holder.transform);
            body.AddComponent<CharacterBody>();
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = name + "Primary";
            skill.skillNameToken = skillToken + "_NAME";
            skill.skillDescriptionToken = skillToken + "_DESCRIPTION";
            skill.activationState = new SerializableEntityStateType(state);
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            body.AddComponent<GenericSkill>()._skillFamily = family;
            return body;
        }
    }
}
