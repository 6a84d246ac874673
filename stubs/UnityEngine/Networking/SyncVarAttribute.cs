// Stand-in for Unity's UNet UnityEngine.Networking.SyncVarAttribute.
using System;

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }
}
