namespace Torveto.Services.Core;

/// <summary>内容引擎：启用时 LocalApi 共用它的本地令牌；没有启动它时 LocalApi 自己生成令牌。</summary>
public static class TorvetoCore
{
    public static bool IsActive { get; private set; }

    public static string LocalToken { get; private set; } = "";
}
