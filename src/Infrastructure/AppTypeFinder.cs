/*
 * Finds the classes assignable to a given type by scanning the loaded non-system assemblies
 * together with the application's own, each assembly once. Matches are yielded lazily while each
 * assembly is read, so every enumeration of the result scans again. IsAssignable decides each
 * match and lets an open generic definition match any closed form found in the base chain or the
 * interfaces.
 */
using System.Reflection;
using NewLife.Reflection;

namespace Cysano.Infrastructure;

/// <summary>
/// 应用程序类型查找器：在已加载及应用目录下的非系统程序集中查找
/// </summary>
public class AppTypeFinder : ITypeFinder
{
    /// <summary>查找可赋值给 T 的类</summary>
    public IEnumerable<Type> FindClassesOfType<T>(Boolean onlyConcreteClasses = true) => FindClassesOfType(typeof(T), onlyConcreteClasses);

    /// <summary>查找可赋值给指定类型的类，开放泛型匹配其任一封闭形式</summary>
    public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, Boolean onlyConcreteClasses = true)
    {
        // Distinct drops an assembly that both sources list, so its types are not yielded twice.
        var assemblies = AssemblyX.GetAssemblies().Where(e => !e.IsSystemAssembly).Select(e => e.Asm)
            .Concat(AssemblyX.GetMyAssemblies().Select(e => e.Asm))
            .Distinct();

        foreach (var asm in assemblies)
        {
            Type?[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that do load are still searched.
                types = ex.Types;
            }

            foreach (var type in types)
            {
                // A null entry is a type that failed to load in a ReflectionTypeLoadException and
                // is passed over.
                if (type == null || !IsAssignable(assignTypeFrom, type)) continue;
                // With onlyConcreteClasses, interfaces and abstract classes are skipped, so
                // RecordingConsumer is found only when false is passed.
                if (onlyConcreteClasses && (!type.IsClass || type.IsAbstract)) continue;

                yield return type;
            }
        }
    }

    private static Boolean IsAssignable(Type assignTypeFrom, Type type)
    {
        if (!assignTypeFrom.IsGenericTypeDefinition) return assignTypeFrom.IsAssignableFrom(type);

        // Walks the base chain: a class deriving from Bar<Int32> matches the definition Bar<>.
        for (var current = type; current != null; current = current.BaseType)
        {
            if (current.IsGenericType && current.GetGenericTypeDefinition() == assignTypeFrom) return true;
        }

        // GetInterfaces includes inherited interfaces, so EarlyConsumer matches IConsumer<>
        // through its base's IConsumer<InstallEvent>.
        return type.GetInterfaces().Any(e => e.IsGenericType && e.GetGenericTypeDefinition() == assignTypeFrom);
    }
}
