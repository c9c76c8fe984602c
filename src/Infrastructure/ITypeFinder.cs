namespace Cysano.Infrastructure;

/// <summary>
/// 类型查找器
/// </summary>
public interface ITypeFinder
{
    /// <summary>查找可赋值给 T 的类</summary>
    IEnumerable<Type> FindClassesOfType<T>(Boolean onlyConcreteClasses = true);

    /// <summary>查找可赋值给指定类型的类，开放泛型匹配其任一封闭形式</summary>
    IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, Boolean onlyConcreteClasses = true);
}
