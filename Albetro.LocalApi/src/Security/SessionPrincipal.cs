using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Authenticated session; web users are recognised by an empty UserId together with terminal id
/// "web", not by a flag.
/// </summary>
public sealed record SessionPrincipal(
    Guid SessionId,
    Guid BusinessId,
    Guid UserId,
    string DisplayName,
    UserRole Role,
    DateTimeOffset ExpiresAt,
    string TerminalId,
    string TerminalName)
{
    /// <summary>Yerel ağdan JWT'siz açılan web kullanıcısı: kullanıcı kimliği boş, terminal "web".</summary>
    public bool IsWebUser => UserId == Guid.Empty && TerminalId == SessionAuthService.WebTerminalId;
}
