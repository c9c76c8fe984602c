using NewLife.Configuration;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using XCode.Configuration;

namespace Cysano
{
    /// <summary>基类设置</summary>
    [DisplayName("基类设置")]
    [Config("DHSetting")]
    public class DHSetting : Config<DHSetting>
    {
        static DHSetting()
        {
            Provider = new DbConfigProvider { UserId = 0, Category = "DH" };
        }

        /// <summary>管理后台路由</summary>
        [Description("管理后台路由")]
        public String AdminArea { get; set; } = "Admin";

        /// <summary>默认模板</summary>
        [Description("默认模板")]
        [Category("界面配置")]
        public String DefaultTheme { get; set; } = "DefaultClean";

        /// <summary>JWT配置</summary>
        [Description("JWT配置")]
        [Category("安全配置")]
        public JwtOptions JwtOptions { get; set; } = new JwtOptions
        {
            Secret = "Cysano.NCube.JwtSecret.ChangeMe.0123456789",
            Issuer = "Cysano",
            Audience = "Cysano",
            AccessExpireMinutes = 120,
            RefreshExpireMinutes = 10080,
            ThrowEnabled = false,
        };

        /// <summary>启用请求活跃度追踪</summary>
        [Description("启用请求活跃度追踪")]
        [Category("诊断配置")]
        public Boolean EnableRequestActivityTracking { get; set; } = false;

        /// <summary>当前站点地址</summary>
        [Description("当前站点地址")]
        public String CurDomainUrl { get; set; } = "http://localhost:5000";
    }
}
