/*
 * Starts MongoServer and IPInfoServer on ports the OS picks, makes a temporary SQLite file, and
 * builds the example host with in-memory settings pointing at all three. xUnit creates it once per
 * test class through IClassFixture and disposes it after the last test, so all tests in the class
 * share them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Stubs.Servers;

namespace Tests;

/// <summary>
/// The stand-ins on free ports, SQLite in a temporary file, and the example host pointed at them.
/// </summary>
public sealed class Hosts : IDisposable
{
    public const string Token = "test-token";
    readonly MongoServer mongo = new MongoServer(0).Start();
    /// <summary>
    /// Result blocks until the server listens; with port 0, Urls then reports the bound address
    /// that becomes IPInfo:BaseUri.
    /// </summary>
    readonly WebApplication ipInfo = IPInfoServer.Start("http://127.0.0.1:0", Token).Result;
    readonly string sql = Path.GetTempFileName();
    public WebApplicationFactory<Program> Factory { get; }

    public Hosts()
    {
        Factory = Configure(new WebApplicationFactory<Program>(), new()
        {
            ["Mongo:ConnectionString"] = $"mongodb://127.0.0.1:{mongo.Port}",
            ["ConnectionStrings:Sql"] = $"Data Source={sql}",
            ["IPInfo:BaseUri"] = ipInfo.Urls.First() + "/",
            ["IPInfo:Token"] = Token
        });
    }

    /// <summary>
    /// Settings added here override the host's own configuration; a factory derived from the
    /// fixture's keeps its settings and adds these.
    /// </summary>
    public static WebApplicationFactory<Program> Configure(WebApplicationFactory<Program> factory, Dictionary<string, string> settings) =>
        factory.WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(settings)));

    public void Dispose()
    {
        Factory.Dispose();
        ipInfo.DisposeAsync().AsTask().Wait();
        File.Delete(sql);
    }
}
