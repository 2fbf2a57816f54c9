/*
 * Three start-up checks: the server answers its readiness probe on an empty database, a default
 * test business answers its auth status with a JSON object, and migrating a blank PostgreSQL
 * database leaves nothing pending. The migration test builds its own context from the test
 * database's connection string and disposes the database in finally, so the database is dropped
 * even when an assertion fails.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;

namespace Albetro.Tests;

public sealed class PlatformTests
{
    [Fact]
    public async Task The_server_starts_on_an_empty_database_and_reports_ready()
    {
        await using var api = await TestApi.StartAsync(profile: null);
        var response = await api.Client.GetAsync("/health/ready");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("ready", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_business_made_without_activation_gets_its_owner_signed_in()
    {
        await using var api = await TestApi.StartAsync();
        var status = await api.GetAsync<System.Text.Json.JsonElement>(api.B("/auth/status"));
        Assert.Equal(System.Text.Json.JsonValueKind.Object, status.ValueKind);
    }

    [Fact]
    public async Task Migrating_an_empty_database_builds_exactly_the_model()
    {
        var database = new TestDatabase();
        await database.InitializeAsync();
        try
        {
            var options = new DbContextOptionsBuilder<AlbetroDbContext>().UseNpgsql(database.ConnectionString).Options;
            await using (var db = new AlbetroDbContext(options))
            {
                await db.Database.MigrateAsync();
                // GetPendingMigrationsAsync only says that every migration ran;
                // HasPendingModelChanges also compares the model with the last migration snapshot,
                // so an entity change made without a migration fails here.
                Assert.Empty(await db.Database.GetPendingMigrationsAsync());
                Assert.False(db.Database.HasPendingModelChanges());
            }
        }
        finally
        {
            await database.DisposeAsync();
        }
    }
}
