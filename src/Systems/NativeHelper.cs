namespace Cysano.Systems;

/// <summary>
/// 本机辅助
/// </summary>
public static class NativeHelper
{
    /// <summary>释放当前进程内存</summary>
    public static Boolean FreeMemory() => NewLife.Runtime.FreeMemory();
}
