namespace Cysano.NCubeUI.UI ;

/// <summary>
/// 资源位置
/// </summary>
public enum ResourceLocation
{
    /// <summary>
    /// Value zero, so an unset ResourceLocation means Auto.
    /// </summary>
    Auto,
    None,
    Head,
    Footer
}
