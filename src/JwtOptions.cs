namespace Cysano;

/// <summary>
/// JWT选项
/// </summary>
public class JwtOptions
{
    /// <summary>签名密钥，HMAC-SHA256 要求至少32个字符</summary>
    public String Secret { get; set; }

    /// <summary>签发者</summary>
    public String Issuer { get; set; }

    /// <summary>接收者</summary>
    public String Audience { get; set; }

    /// <summary>访问令牌有效期（分钟）</summary>
    public Int32 AccessExpireMinutes { get; set; }

    /// <summary>刷新令牌有效期（分钟）</summary>
    public Int32 RefreshExpireMinutes { get; set; }

    /// <summary>未授权时是否抛出异常</summary>
    public Boolean ThrowEnabled { get; set; }
}
