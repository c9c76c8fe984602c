namespace Cysano.NCubeUI.Events;

/// <summary>
/// 安装事件
/// </summary>
public class InstallEvent
{
}
