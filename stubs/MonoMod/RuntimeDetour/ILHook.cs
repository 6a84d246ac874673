// Stand-in for MonoMod.RuntimeDetour.ILHook: runs the manipulator on an ILContext whose instruction list is empty; nothing is rewritten.
using System;
using System.Reflection;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            new ILContext(from).Invoke(manipulator);
        }

        public void Dispose()
        {
        }
    }
}
