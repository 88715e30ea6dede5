/*
 * Builds a generic host with the core and local service registrations, then the desktop's own
 * registrations on a SQLite file in a new temporary folder. The schema is created in the
 * constructor, so services can be used at once, and Dispose stops the host, clears connection
 * pools and deletes the folder. The file also holds NoSummary and PostgresDatabase.
 * PostgresDatabase gives each instance a uniquely named PostgreSQL database and drops it on
 * Dispose.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure;
using TelriRix.Infrastructure.Data;
using TelriRix.Infrastructure.Services;

namespace TelriRix.Tests.Infrastructure;

/// <summary>
/// The Infrastructure services wired as the desktop wires them, on a SQLite file in a fresh
/// folder and the shipped Bible data (or the Bible database given).
/// </summary>
internal sealed class InfrastructureHost : IDisposable
{
    public const string UserId = "test-user";

    private readonly IHost _host;

    /// <summary>
    /// bibleDatabasePath defaults to the shipped Bible; a test can pass a smaller database file
    /// instead.
    /// </summary>
    public InfrastructureHost(string bibleDatabasePath = "Data/bible.db")
    {
        // A uniquely named temporary folder per host keeps parallel tests from sharing a database
        // file.
        Folder = Directory.CreateTempSubdirectory("telririx-test-").FullName;
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        // Adding the Bible path last lets it win over the same key from any earlier configuration
        // source.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["BibleDatabase:DatabasePath"] = bibleDatabasePath
        });
        builder.Services.AddTelriRixCore(builder.Configuration);
        builder.Services.AddTelriRixLocal(builder.Configuration);
        // These registrations come after AddTelriRixCore and AddTelriRixLocal, so for any
        // interface registered twice these are the ones resolved.
        builder.Services.AddDbContextFactory<DesktopDbContext>(
            o => o.UseSqlite($"Data Source={Path.Combine(Folder, "telririx.db")}"), ServiceLifetime.Singleton);
        // IBibleService is served by the instance the container resolves for SqliteBibleService,
        // not by an instance of its own.
        builder.Services.AddSingleton<IBibleService>(sp => sp.GetRequiredService<SqliteBibleService>());
        builder.Services.AddScoped<IUsageService, DesktopUsageService>();
        builder.Services.AddScoped<IUserSettingsService, DesktopUserSettingsService>();
        builder.Services.AddScoped<ISessionService, DesktopSessionService>();
        // Every service asking for the current user gets the fixed UserId.
        builder.Services.AddSingleton<ICurrentUserService, FixedUser>();
        builder.Services.AddSingleton<ISermonSummaryService, NoSummary>();
        _host = builder.Build();

        // The factory is only available once the host is built, so the schema is created here;
        // EnsureCreated makes the tables on the empty file.
        using var db = Services.GetRequiredService<IDbContextFactory<DesktopDbContext>>().CreateDbContext();
        db.Database.EnsureCreated();
    }

    public string Folder { get; }

    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// Each call opens a new scope, so scoped services come back as new instances on every call,
    /// while singletons are shared.
    /// </summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        _host.Dispose();
        // Pooled SQLite connections keep the database file open, so both providers' pools are
        // cleared before the folder is deleted.
        NpgsqlConnection.ClearAllPools();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class FixedUser : ICurrentUserService
    {
        public Task<string?> GetUserIdAsync() => Task.FromResult<string?>(UserId);
    }
}

/// <summary>A summary service that never has a summary, for sessions that ask for none.</summary>
internal sealed class NoSummary : ISermonSummaryService
{
    /// <summary>
    /// Always completes with null, meaning no summary.
    /// </summary>
    public Task<(string Text, string? Model)?> GenerateAsync(string transcriptText, CancellationToken ct = default) =>
        Task.FromResult<(string Text, string? Model)?>(null);
}

/// <summary>
/// A fresh PostgreSQL database (TELRIRIX_TEST_POSTGRES names the server; .ci/run starts one on
/// localhost) with the cloud's schema, dropped again at the end. Without createSchema it is left
/// for its user (the cloud stand-in) to create.
/// </summary>
internal sealed class PostgresDatabase : IDisposable
{
    private readonly string _serverConnection;
    /// <summary>
    /// A new GUID in "N" format, hex digits only, gives each instance a distinct database name.
    /// </summary>
    private readonly string _name = "telririx_test_" + Guid.NewGuid().ToString("N");

    public PostgresDatabase(bool createSchema = true)
    {
        // The server comes from TELRIRIX_TEST_POSTGRES, or else a local server connection string.
        _serverConnection = Environment.GetEnvironmentVariable("TELRIRIX_TEST_POSTGRES")
            ?? "Host=localhost;Username=telririx;Password=telririx;Database=postgres";
        // The same server with the database switched to the new name; _serverConnection keeps the
        // original database so Dispose can connect elsewhere to drop this one.
        ConnectionString = new NpgsqlConnectionStringBuilder(_serverConnection) { Database = _name }.ConnectionString;
        var services = new ServiceCollection();
        services.AddDbContextFactory<TelriRixDbContext>(o => o.UseNpgsql(ConnectionString));
        Factory = services.BuildServiceProvider().GetRequiredService<IDbContextFactory<TelriRixDbContext>>();
        // Without createSchema, neither the database nor its tables are created here.
        if (!createSchema)
            return;
        using var db = Factory.CreateDbContext();
        db.Database.EnsureCreated();
    }

    public string ConnectionString { get; }

    public IDbContextFactory<TelriRixDbContext> Factory { get; }

    public void Dispose()
    {
        // Idle pooled connections to the test database are closed first, and WITH (FORCE) ends any
        // sessions still connected, so the drop does not fail on them.
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(_serverConnection);
        connection.Open();
        using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)", connection);
        drop.ExecuteNonQuery();
    }
}
