// Stand-in for the game's ChildLocator: finds named children it was given.
using System;
using UnityEngine;

public class ChildLocator : MonoBehaviour
{
    [Serializable]
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    public NameTransformPair[] transformPairs = new NameTransformPair[0];

    public int FindChildIndex(string childName)
    {
        return Array.FindIndex(transformPairs, p => p.name == childName);
    }

    public Transform FindChild(string childName)
    {
        int i = FindChildIndex(childName);
        return i < 0 ? null : transformPairs[i].transform;
    }
}
