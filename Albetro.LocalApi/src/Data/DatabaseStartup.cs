using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Data;

/// <summary>
/// Brings the database up to date before the host serves anything: the EF migrations first, then
/// the replication tables and capture triggers, which live outside the EF model and need every
/// replicated table to exist.
/// </summary>
public static class DatabaseStartup
{
    public static async Task RunAsync(IServiceProvider services, IConfiguration configuration, ILogger logger)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        // A migration may rewrite whole tables, which the 5-second request timeout would cut
        // short; zero lets each step run to its end.
        db.Database.SetCommandTimeout(0);
        // The migrations history table is named without a schema, so search_path ("$user", public)
        // finds it: for a database user named like the albetro schema it would be sought in albetro
        // once that schema exists, missed, and every migration run again. It lives in public.
        await db.Database.OpenConnectionAsync();
        await db.Database.ExecuteSqlRawAsync("SET search_path TO public");
        var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
        if (pending.Count > 0)
            logger.LogInformation("Veritabanı güncelleniyor: {Count} geçiş uygulanacak ({Last}).", pending.Count, pending[^1]);
        await db.Database.MigrateAsync();

        await db.Database.OpenConnectionAsync();
        await ReplicationStore.EnsureAsync((NpgsqlConnection)db.Database.GetDbConnection(), CancellationToken.None);
        await db.Database.CloseConnectionAsync();
    }
}
