/*
 * Builds the starter rows a new business needs: a system-admin owner user whose PIN hash comes
 * from a caller-supplied function, and a default kitchen preparation group; Add only queues both
 * on the context without saving.
 */
using System.Security.Cryptography;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

public static class BusinessStarterRows {
  public const string SupportAdminUsername = "albetro";
  public const string SupportAdminDisplayName = "Albetro Yönetici";
  public const string KitchenGroupName = "Mutfak";

  public static AppUser SupportAdmin(Guid businessId, Func<AppUser, string> pinHash) {
    var user = new AppUser {
      BusinessId = businessId,
      DisplayName = SupportAdminDisplayName,
      Username = SupportAdminUsername,
      IsSystemAdmin = true,
      Role = UserRole.Owner
    };
    // The hash is computed after the user is built, so the function can read the user's fields.
    user.PinHash = pinHash(user);
    return user;
  }

  public static PreparationGroup KitchenGroup(Guid businessId) =>
    new() { BusinessId = businessId, Name = KitchenGroupName, SortOrder = 0 };

  public static void Add(
    AlbetroDbContext db,
    Guid businessId,
    Func<AppUser, string> pinHash
  ) {
    db.Users.Add(SupportAdmin(businessId, pinHash));
    db.PreparationGroups.Add(KitchenGroup(businessId));
  }

  /// <summary>
  /// 12 random bytes give 16 Base64 characters with no padding; swapping + and / for - and _ makes
  /// the result URL-safe.
  /// </summary>
  public static string UnknownPassword() =>
    Convert.ToBase64String(RandomNumberGenerator.GetBytes(12))
      .Replace('+', '-').Replace('/', '_');
}
