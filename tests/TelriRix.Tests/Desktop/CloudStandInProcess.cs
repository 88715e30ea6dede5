using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using TelriRix.Infrastructure.Data;
using TelriRix.Tests.Infrastructure;

namespace TelriRix.Tests.Desktop;

/// <summary>
/// The cloud stand-in (stubs/CloudStandIn, built with the solution) run as its own process on a
/// free localhost port, on a database and data folder of its own that are removed at the end.
/// </summary>
public sealed class CloudStandInProcess : IDisposable
{
    private readonly Process _process;
    private readonly PostgresDatabase _database = new(createSchema: false);
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("telririx-cloud-").FullName;

    public CloudStandInProcess()
    {
        var port = FreePort();
        BaseUrl = $"http://localhost:{port}";
        var dll = Path.Combine(RepositoryRoot(), "stubs", "CloudStandIn", "bin", "Debug", "net10.0", "TelriRix.CloudStandIn.dll");
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", BaseUrl])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(dll)!
        };
        start.Environment["ConnectionStrings__TelriRix"] = _database.ConnectionString;
        start.Environment["CloudStandIn__DataFolder"] = _dataFolder;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (Log) Log.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (Log) Log.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitUntilHealthy();
    }

    public string BaseUrl { get; }

    /// <summary>The stand-in's database, for a test's own changes to an account.</summary>
    public IDbContextFactory<TelriRixDbContext> Database => _database.Factory;

    /// <summary>
    /// Dates the account's stored entitlement back a day, past EntitlementService's 30-second
    /// snapshot so that its next check counts afresh, and with endGrace, past its billing grace.
    /// </summary>
    public async Task BackdateEntitlementAsync(string userId, bool endGrace)
    {
        var dayAgo = DateTime.UtcNow.AddDays(-1);
        await using var db = await Database.CreateDbContextAsync();
        await db.EntitlementSnapshots.Where(s => s.UserId == userId).ExecuteUpdateAsync(s => s
            .SetProperty(x => x.UpdatedAtUtc, dayAgo)
            .SetProperty(x => x.GraceEndsAtUtc, x => endGrace ? dayAgo : x.GraceEndsAtUtc));
    }

    /// <summary>What the stand-in wrote to its console (reset tokens are written there).</summary>
    public List<string> Log { get; } = [];

    private void WaitUntilHealthy()
    {
        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (_process.HasExited)
                throw new InvalidOperationException("The cloud stand-in exited: " + string.Join("\n", Log));
            try
            {
                if (http.GetAsync(BaseUrl + "/health").GetAwaiter().GetResult().IsSuccessStatusCode)
                    return;
            }
            catch (HttpRequestException)
            {
            }

            Thread.Sleep(250);
        }

        throw new TimeoutException("The cloud stand-in did not answer: " + string.Join("\n", Log));
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    internal static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "TelriRix.sln")))
            folder = folder.Parent;
        return folder?.FullName ?? throw new InvalidOperationException("TelriRix.sln not found above the test folder.");
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }

        _database.Dispose();
        Directory.Delete(_dataFolder, recursive: true);
    }
}
