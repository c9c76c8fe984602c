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
    }
}
