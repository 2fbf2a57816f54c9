namespace Albetro.LocalApi.Security;

/// <summary>
/// İletilmiş isteğin kimliği: merkezin doğrulayıp eklediği açık künye.
/// Yalnız loopback iletim dinleyicisinde ve iç kapı token'ı doğruysa oluşur.
/// </summary>
public sealed record RelayWebIdentity(string Email, string Role, Guid BusinessId, string? Name = null, string? Surface = null)
{
    /// <summary>
    /// Private key in HttpContext.Items; only Set in this assembly can attach an identity, so a
    /// header alone cannot forge one.
    /// </summary>
    private const string ItemKey = "Albetro.RelayWebIdentity";

    /// <summary>
    /// Properties restate the positional parameters, so with-expressions and the doc comments apply
    /// to each field.
    /// </summary>
    public string Email { get; init; } = Email;

    /// <summary>TenantUserStore'daki rol dizgisi (UserRole adları).</summary>
    public string Role { get; init; } = Role;

    /// <summary>İletimde seçilen işletme (header <c>X-Albetro-Relay-Business</c>).</summary>
    public Guid BusinessId { get; init; } = BusinessId;

    /// <summary>Personelin görünen adı.</summary>
    public string? Name { get; init; } = Name;

    /// <summary>İstemci kabuğu; yazılmazsa null.</summary>
    public string? Surface { get; init; } = Surface;

    /// <summary>Bu isteğe merkezce iliştirilmiş künye (yoksa null).</summary>
    public static RelayWebIdentity? From(HttpContext context) =>
        context.Items.TryGetValue(ItemKey, out var value) ? value as RelayWebIdentity : null;

    internal static void Set(HttpContext context, RelayWebIdentity identity) => context.Items[ItemKey] = identity;
}
