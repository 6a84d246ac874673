// Stand-in for Unity's UnityEngine.MissingComponentException.
using System;

namespace UnityEngine
{
    public class MissingComponentException : SystemException
    {
        public MissingComponentException(string message) : base(message) { }
    }
}
