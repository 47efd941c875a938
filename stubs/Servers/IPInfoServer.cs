// Stand-in for the outside IP location service: GET /{ip}?token=T answers from the small data file
// ipinfo.tsv (network, city, region, country, loc, org, timezone), with the service's field names.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Servers;

public static class IPInfoServer
{
    static readonly IPNetwork[] Bogons = [.. new[] { "127.0.0.0/8", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "::1/128" }.Select(IPNetwork.Parse)];

    public static async Task<WebApplication> Start(string url, string token)
    {
        var rows = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "ipinfo.tsv")).Skip(1).Select(line => line.Split('\t')).ToList();
        var app = WebApplication.Create();
        app.Urls.Add(url);
        app.MapGet("/{ip}", (string ip, HttpRequest request) =>
        {
            if (request.Query["token"] != token)
            {
                return Results.StatusCode(403);
            }
            if (!IPAddress.TryParse(ip, out var address))
            {
                return Results.NotFound();
            }
            if (Bogons.Any(network => network.Contains(address)))
            {
                return Results.Ok(new { ip, bogon = true });
            }
            // An address in none of the data file's networks gets 404 here, while the real service
            // answers for any public address.
            var row = rows.FirstOrDefault(r => IPNetwork.Parse(r[0]).Contains(address));
            return row == null ? Results.NotFound() : Results.Ok(new { ip, city = row[1], region = row[2], country = row[3], loc = row[4], org = row[5], timezone = row[6] });
        });
        await app.StartAsync();
        return app;
    }
}
