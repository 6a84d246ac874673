/*
 * Looks up fields, properties and methods by name on a type and its base types, and resolves types
 * from a name string. Field and Property walk the BaseType chain one level at a time and remember
 * each result per requested type and name, misses included. Method repeats DeclaredMethod up the
 * same chain without caching. Null inputs give null or an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RaldaLio
{
    internal static class ReflectionTools
    {
        /// <summary>
        /// DeclaredOnly limits each query to a single type, so private members of base classes are
        /// reached only through the manual BaseType walks below.
        /// </summary>
        private const BindingFlags Declared =
            BindingFlags.Instance
            | BindingFlags.Static
            | BindingFlags.Public
            | BindingFlags.NonPublic
            | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Keyed by the requested type rather than the declaring one, and null is stored for names
        /// not found, so a repeated miss skips the walk.
        /// </summary>
        private static readonly Dictionary<(Type Type, string Name), FieldInfo> fields =
            new Dictionary<(Type, string), FieldInfo>();

        private static readonly Dictionary<(Type Type, string Name), PropertyInfo> properties =
            new Dictionary<(Type, string), PropertyInfo>();

        internal static FieldInfo Field(Type type, string name)
        {
            if (type == null || name == null) return null;

            if (fields.TryGetValue((type, name), out FieldInfo result)) return result;

            FieldInfo info = null;
            // Stops at the first, most-derived declaration, so a field redeclared in a subclass
            // wins over the base one.
            for (Type current = type; current != null && info == null; current = current.BaseType)
                info = current.GetField(name, Declared);

            fields[(type, name)] = info;
            return info;
        }

        internal static PropertyInfo Property(Type type, string name)
        {
            if (type == null || name == null) return null;

            if (properties.TryGetValue((type, name), out PropertyInfo result)) return result;

            PropertyInfo info = null;
            // Filtering the full list by name takes the first match, where GetProperty(name) would
            // throw AmbiguousMatchException when several properties share a name, as overloaded
            // indexers do.
            for (Type current = type; current != null && info == null; current = current.BaseType)
                info = current.GetProperties(Declared).FirstOrDefault(p => p.Name == name);

            properties[(type, name)] = info;
            return info;
        }

        internal static MethodInfo Method(
            Type type,
            string name,
            Type[] parameters = null,
            Type[] generics = null)
        {
            for (; type != null; type = type.BaseType)
            {
                MethodInfo method = DeclaredMethod(type, name, parameters, generics);
                if (method != null) return method;
            }
            return null;
        }

        internal static MethodInfo DeclaredMethod(
            Type type,
            string name,
            Type[] parameters = null,
            Type[] generics = null)
        {
            if (type == null) return null;
            MethodInfo[] methods = type
                .GetMethods(Declared)
                .Where(m => m.Name == name)
                .ToArray();

            // Keeps only generic definitions with the same number of type parameters and closes
            // them with the given arguments, so the parameter check below compares closed types.
            if (generics != null)
                methods = methods
                    .Where(m => m.IsGenericMethodDefinition && m.GetGenericArguments().Length == generics.Length)
                    .Select(m => m.MakeGenericMethod(generics))
                    .ToArray();

            if (parameters != null)
                return methods.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters));

            // Without a parameter list, a parameterless overload is preferred: for Foo(int) and
            // Foo(), Foo() is returned; otherwise the first reported is taken. With a list, types
            // must match exactly and in order.
            return methods.FirstOrDefault(m => m.GetParameters().Length == 0) ?? methods.FirstOrDefault();
        }

        internal static List<MethodInfo> GetDeclaredMethods(Type type)
        {
            return type == null
                ? new List<MethodInfo>()
                : type.GetMethods(Declared).ToList();
        }

        internal static List<FieldInfo> GetDeclaredFields(Type type)
        {
            return type == null
                ? new List<FieldInfo>()
                : type.GetFields(Declared).ToList();
        }

        internal static Type TypeByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Type.GetType handles assembly-qualified names; the loop then tries the plain full
            // name in every loaded assembly and returns the first hit in GetAssemblies order.
            Type type = Type.GetType(name, throwOnError: false);
            if (type != null) return type;
            foreach (Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(name, throwOnError: false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
