/*
 * Result enums for checking an emailed verification code and for creating a user, where creation
 * fails when the username or email is taken.
 */
using Microsoft.Data.Sqlite;

namespace Torveto.Services.MultiUser;

/// <summary>验证码校验结果。</summary>
public enum CodeStatus
{
    /// <summary>有效且匹配。</summary>
    Valid,
    /// <summary>验证码无效。</summary>
    Invalid,
    /// <summary>验证码已过期。</summary>
    Expired,
    /// <summary>请求次数过多。</summary>
    TooManyAttempts,
}

/// <summary>创建用户的结果。</summary>
public enum CreateResult
{
    Ok,
    UsernameTaken,
    EmailTaken,
}
