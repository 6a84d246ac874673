// Stand-in for the game's RoR2.BodyCatalog: hands out the body prefabs it is given and, at load, the placeholder bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        private static CharacterBody[] bodyPrefabBodyComponents = Array.Empty<CharacterBody>();
        private static GenericSkill[][] skillSlots = Array.Empty<GenericSkill[]>();

        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs;

        // At the game's load: its bodies (here the placeholder bodies) get their indexes after any given before.
        public static void Init() => SetBodyPrefabs(bodyPrefabs.Concat(AddressablePlaceholders.Bodies).ToArray());

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs.ToArray();
            bodyPrefabBodyComponents = bodyPrefabs.Select(p => p.GetComponent<CharacterBody>()).ToArray();
            skillSlots = bodyPrefabs.Select(p => p.GetComponents<GenericSkill>()).ToArray();
            for (int i = 0; i < bodyPrefabBodyComponents.Length; i++)
                if (bodyPrefabBodyComponents[i]) bodyPrefabBodyComponents[i].bodyIndex = (BodyIndex)i;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            return bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;
        }

        public static string GetBodyName(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.name : null;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            // Only exact prefab names match here; the game's BodyCatalog also maps each name with
            // "(Clone)" appended, so instance names resolve too.
            int i = Array.FindIndex(bodyPrefabs, p => p && p.name == bodyName);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return GetBodyPrefab(FindBodyIndex(bodyName));
        }

        public static GameObject FindBodyPrefab(CharacterBody characterBody)
        {
            return characterBody ? GetBodyPrefab(characterBody.bodyIndex) : null;
        }
    }
}
