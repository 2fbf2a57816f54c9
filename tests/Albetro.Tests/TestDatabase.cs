using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

namespace Albetro.Tests;

/// <summary>
/// A fresh database on the private cluster that test.sh starts (ALBETRO_DB_CONNECTION), dropped
/// at the end, and the real server started against it.
/// </summary>
public sealed class TestDatabase : IAsyncLifetime
{
    private static readonly string Admin = Environment.GetEnvironmentVariable("ALBETRO_DB_CONNECTION")
        ?? throw new InvalidOperationException("ALBETRO_DB_CONNECTION is not set; run the tests through test.sh.");

    public string Name { get; } = "albetro_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConnectionString => new NpgsqlConnectionStringBuilder(Admin) { Database = Name, Pooling = false }.ConnectionString;

    public async Task InitializeAsync() => await ExecuteAsync($"CREATE DATABASE \"{Name}\"");

    public async Task DisposeAsync() => await ExecuteAsync($"DROP DATABASE IF EXISTS \"{Name}\" WITH (FORCE)");

    private static async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(Admin);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>The server as its start runs it, with the outside workers off (the E2E environment).</summary>
    public WebApplicationFactory<Program> StartServer(params (string Key, string Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseEnvironment("E2E");
            builder.UseSetting("ALBETRO_DB_CONNECTION", ConnectionString);
            builder.UseSetting("Security:LocalApiTlsEnabled", "false");
            foreach (var (key, value) in settings)
                builder.UseSetting(key, value);
        });
}
