// Stands in for Xamarin.Forms DependencyService and DependencyAttribute: types registered by the
// app, or named by [assembly: Dependency(typeof(X))] in a loaded assembly, give one instance each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        public Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly object Lock = new object();
        static readonly List<Type> Implementors = new List<Type>();
        static readonly Dictionary<Type, Type> Mapped = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> Scanned = new HashSet<Assembly>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (Lock)
                Mapped[typeof(T)] = typeof(TImpl);
        }

        public static void RegisterSingleton<T>(T instance) where T : class
        {
            lock (Lock)
            {
                Mapped[typeof(T)] = instance.GetType();
                Instances[instance.GetType()] = instance;
            }
        }

        /// <summary>The one instance of the type registered for T; null when there is none.</summary>
        public static T Get<T>() where T : class
        {
            lock (Lock)
            {
                var implementor = Find(typeof(T));
                if (implementor == null)
                {
                    // Unlike Xamarin.Forms, which scans the loaded assemblies once, this stub
                    // scans again after each failed lookup, so it also finds assemblies loaded
                    // later.
                    ScanLoadedAssemblies();
                    implementor = Find(typeof(T));
                }
                if (implementor == null)
                    return null;
                if (!Instances.TryGetValue(implementor, out var instance))
                {
                    instance = Activator.CreateInstance(implementor);
                    Instances[implementor] = instance;
                }
                return (T)instance;
            }
        }

        static Type Find(Type type) =>
            Mapped.TryGetValue(type, out var mapped) ? mapped : Implementors.FirstOrDefault(type.IsAssignableFrom);

        static void ScanLoadedAssemblies()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!Scanned.Add(assembly) || assembly.IsDynamic)
                    continue;
                foreach (var dependency in assembly.GetCustomAttributes<DependencyAttribute>())
                {
                    if (!Implementors.Contains(dependency.Implementor))
                        Implementors.Add(dependency.Implementor);
                }
            }
        }
    }
}
