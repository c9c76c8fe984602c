// Replacement for the framework's database settings provider (XCode.Configuration), which no registry serves:
// it keeps each Category's settings in Config/<Category>.json through NewLife's JsonConfigProvider.
using NewLife.Configuration;

namespace XCode.Configuration;

/// <summary>配置提供者，按分类保存到 Config/分类.json</summary>
public class DbConfigProvider : JsonConfigProvider
{
    /// <summary>用户</summary>
    public Int32 UserId { get; set; }

    /// <summary>分类</summary>
    public String? Category
    {
        get => field;
        set
        {
            field = value;
            FileName = Path.Combine("Config", value + ".json");
        }
    }
}
