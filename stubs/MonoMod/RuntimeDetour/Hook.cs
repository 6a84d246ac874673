// Stand-in for MonoMod.RuntimeDetour.Hook: a real detour made with a Harmony prefix; orig calls a copy of the method's body with the Harmony transpilers it has now (a snapshot reverse patch).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();
        static readonly Dictionary<MethodBase, (Patch[] transpilers, MethodInfo copy)> bodies = new Dictionary<MethodBase, (Patch[], MethodInfo)>();
        static readonly Dictionary<Type, Func<Func<object[], object>, Delegate>> forwarders = new Dictionary<Type, Func<Func<object[], object>, Delegate>>();
        static ModuleBuilder module;
        static int copies;
        readonly MethodBase method;
        readonly Delegate target;

        public Hook(MethodBase from, Delegate to)
        {
            method = from;
            target = to;
            Apply();
        }

        public bool IsApplied { get; private set; }

        public void Apply()
        {
            if (IsApplied) return;
            if (!chains.TryGetValue(method, out var chain))
            {
                chains[method] = chain = new List<Hook>();
                // Last among the prefixes, so the others run first as if inside orig (the postfixes run after the hooks); one that skips the original skips the hooks too (Harmony skips later prefixes).
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Hook), Returns(method) == typeof(void) ? nameof(RunVoid) : nameof(Run)) { priority = Priority.Last });
            }
            chain.Add(this);
            IsApplied = true;
        }

        public void Undo()
        {
            if (!IsApplied) return;
            IsApplied = false;
            var chain = chains[method];
            chain.Remove(this);
            if (chain.Count > 0) return;
            chains.Remove(method);
            harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
        }

        public void Dispose() => Undo();

        static bool Run(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            __result = Call(__originalMethod, __instance, __args);
            return false;
        }

        static bool RunVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            Call(__originalMethod, __instance, __args);
            return false;
        }

        static object Call(MethodBase method, object self, object[] args)
        {
            var hooks = chains[method].Select(h => h.target).ToArray();
            return Next(method, hooks, hooks.Length - 1, method.IsStatic ? args : args.Prepend(self).ToArray());
        }

        // The last hook added is outermost; each hook's orig calls the one added before it, the first one's the original.
        static object Next(MethodBase method, Delegate[] hooks, int index, object[] full)
        {
            if (index < 0) return Body(method).Invoke(null, BindingFlags.DoNotWrapExceptions, null, full, null);
            var invoke = hooks[index].GetType().GetMethod("Invoke");
            var orig = Forward(invoke.GetParameters()[0].ParameterType, a => Next(method, hooks, index - 1, a));
            return invoke.Invoke(hooks[index], BindingFlags.DoNotWrapExceptions, null, full.Prepend(orig).ToArray(), null);
        }

        // Makes an orig delegate of the hook's type that packs its arguments for next; compiled once per type.
        static Delegate Forward(Type type, Func<object[], object> next)
        {
            if (!forwarders.TryGetValue(type, out var make))
            {
                var invoke = type.GetMethod("Invoke");
                var target = Expression.Parameter(typeof(Func<object[], object>));
                var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                Expression call = Expression.Invoke(target, Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                if (invoke.ReturnType != typeof(void)) call = Expression.Convert(call, invoke.ReturnType);
                forwarders[type] = make = Expression.Lambda<Func<Func<object[], object>, Delegate>>(Expression.Lambda(type, call, parameters), target).Compile();
            }
            return make(next);
        }

        static Type Returns(MethodBase method) => method is MethodInfo info ? info.ReturnType : typeof(void);

        // The copy is made again when the method's transpilers have changed since the last one.
        static MethodInfo Body(MethodBase method)
        {
            var transpilers = Harmony.GetPatchInfo(method).Transpilers.ToArray();
            if (!bodies.TryGetValue(method, out var body) || !body.transpilers.SequenceEqual(transpilers)) bodies[method] = body = (transpilers, Copy(method));
            return body.copy;
        }

        // Harmony's snapshot reverse patch copies the body, with the transpilers applied, into a static stand-in with self as first parameter.
        static MethodInfo Copy(MethodBase method)
        {
            module ??= AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MonoMod.Copies"), AssemblyBuilderAccess.Run).DefineDynamicModule("MonoMod.Copies");
            var type = module.DefineType("Copy" + copies++, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var parameters = method.GetParameters().Select(p => p.ParameterType);
            if (!method.IsStatic) parameters = parameters.Prepend(method.DeclaringType);
            var standin = type.DefineMethod(method.Name, MethodAttributes.Public | MethodAttributes.Static, Returns(method), parameters.ToArray());
            var il = standin.GetILGenerator();
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Throw);
            return Harmony.ReversePatch(method, new HarmonyMethod(type.CreateType().GetMethod(method.Name)) { reversePatchType = HarmonyReversePatchType.Snapshot });
        }
    }
}
