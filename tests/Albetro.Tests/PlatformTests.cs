using System.Net;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;

namespace Albetro.Tests;

public sealed class PlatformTests
{
    [Fact]
    public async Task The_server_starts_on_an_empty_database_and_reports_ready()
    {
        var database = new TestDatabase();
        await database.InitializeAsync();
        try
        {
            await using var server = database.StartServer();
            using var client = server.CreateClient();
            var response = await client.GetAsync("/health/ready");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("ready", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            await database.DisposeAsync();
        }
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
