// Stand-in for MonoMod.RuntimeDetour.HookGen.HookEndpointManager: what the On.*/IL.* events call; On hooks are real Hooks, IL hooks plain ILHooks.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        static readonly Dictionary<(MethodBase, Delegate), Stack<IDisposable>> hooks = new Dictionary<(MethodBase, Delegate), Stack<IDisposable>>();

        public static void Add(MethodBase method, Delegate hookDelegate) => Keep(method, hookDelegate, new Hook(method, hookDelegate));

        public static void Remove(MethodBase method, Delegate hookDelegate) => Drop(method, hookDelegate);

        public static void Modify(MethodBase method, Delegate callback) => Keep(method, callback, new ILHook(method, (ILContext.Manipulator)callback));

        public static void Unmodify(MethodBase method, Delegate callback) => Drop(method, callback);

        static void Keep(MethodBase method, Delegate handler, IDisposable hook)
        {
            if (!hooks.TryGetValue((method, handler), out var stack)) hooks[(method, handler)] = stack = new Stack<IDisposable>();
            stack.Push(hook);
        }

        static void Drop(MethodBase method, Delegate handler)
        {
            if (!hooks.TryGetValue((method, handler), out var stack)) return;
            stack.Pop().Dispose();
            if (stack.Count == 0) hooks.Remove((method, handler));
        }
    }
}
