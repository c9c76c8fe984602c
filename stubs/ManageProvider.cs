// Stand-in for the framework's user membership (NewLife.Cube), which no registry serves: it knows only the users that a test's or a try's own call adds.
using System.Collections.Concurrent;
using NewLife.Model;

namespace NewLife.Cube;

/// <summary>用户登录提供者</summary>
public static class ManageProvider
{
    private static readonly ConcurrentDictionary<String, (ManageUser User, String Password)> _users = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>添加用户</summary>
    public static IManageUser AddUser(String name, String password)
    {
        var user = new ManageUser { ID = _users.Count + 1, Name = name, NickName = name, Enable = true };
        _users[name] = (user, password);
        return user;
    }

    /// <summary>登录，用户名与密码匹配时返回用户，否则返回空</summary>
    public static IManageUser? Login(String name, String password)
        => _users.TryGetValue(name, out var entry) && entry.User.Enable && entry.Password == password ? entry.User : null;

    private class ManageUser : IManageUser
    {
        public Int32 ID { get; set; }
        public String Name { get; set; } = "";
        public String? NickName { get; set; }
        public Boolean Enable { get; set; }
    }
}
