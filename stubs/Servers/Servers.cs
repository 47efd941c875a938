// Starts the stand-ins on 127.0.0.1: the MongoDB stand-in (--MongoPort, 27017) and the IP location
// stand-in (--IPInfoPort, 5080, answering only --Token).
using Microsoft.Extensions.Configuration;

namespace Stubs.Servers;

public static class Servers
{
    public static async Task Main(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        new MongoServer(int.Parse(config["MongoPort"] ?? "27017")).Start();
        var ipInfo = await IPInfoServer.Start($"http://127.0.0.1:{config["IPInfoPort"] ?? "5080"}", config["Token"] ?? "stand-in-token");
        await ipInfo.WaitForShutdownAsync();
    }
}
