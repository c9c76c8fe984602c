using Microsoft.Extensions.FileProviders;

namespace Cysano.VirtualFileSystem;

/// <summary>
/// 虚拟文件系统选项
/// </summary>
public class DHVirtualFileSystemOptions
{
    /// <summary>文件集</summary>
    public VirtualFileSetList FileSets { get; } = new();
}

/// <summary>
/// 虚拟文件集
/// </summary>
public class VirtualFileSetList : List<IFileProvider>
{
    /// <summary>添加 T 所在程序集中指定基命名空间下的嵌入文件</summary>
    public void AddEmbedded<T>(String baseNamespace) => Add(new EmbeddedFileProvider(typeof(T).Assembly, baseNamespace));
}
