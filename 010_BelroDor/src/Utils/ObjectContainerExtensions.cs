/*
 * Extension helpers for BoDi containers: resolve a type only if it is registered, or build a type
 * from leading caller-supplied constructor arguments plus container-resolved remaining ones.
 */
using System;
using System.Linq;
using System.Reflection;

namespace BelroDor.Utils;

public static class ObjectContainerExtensions
{
    /// <summary>
    /// Returns default(T) when T is not registered; otherwise resolves it from the container.
    /// </summary>
    public static T ResolveIfRegistered<T>(this BoDi.IObjectContainer container)
    {
        if (!container.IsRegistered<T>())
            return default;

        return container.Resolve<T>();
    }

    public static T CreateWithResolvedArgs<T>(this BoDi.IObjectContainer container, params object[] args)
    {
        if (args == null || args.Length == 0)
            return container.Resolve<T>();

        // ReSharper disable once PossibleNullReferenceException
        var ctor = typeof(T).GetConstructors(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault();
        if (ctor == null)
            throw new BoDi.ObjectContainerException($"Could not find default constructor for {typeof(T)}", Type.EmptyTypes);

        // The given args fill the first constructor parameters in order and each remaining
        // parameter is resolved by its type, e.g. ctor (string, ILogger, IFoo) with one string arg
        // resolves ILogger and IFoo.
        var ctorParams = args.Concat(ctor.GetParameters().Skip(args.Length).Select(p => container.Resolve(p.ParameterType, null))).ToArray();

        return (T)Activator.CreateInstance(typeof(T), ctorParams);
    }
}
