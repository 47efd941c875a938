/*
 * Runs the example host from the Hosts fixture against the in-memory MongoServer, IPInfoServer and
 * a SQLite file, and checks what the audit logging writes and what the history route returns. Most
 * tests sign in through /token to get a client that carries the cookie, then either call the echo
 * route or seed audit entries straight into MongoDB with Record before asking for history. All
 * tests share one fixture, so its MongoDB memory, SQLite file and the static IPInfoInterceptor
 * settings persist between them; each test therefore keeps to its own order ids and IP addresses,
 * and the user ids whose entries it counts are its own.
 */
using Xunit;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Log;
using Log.IPInfoSection;
using Log.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Model;
using Model.ClientUserSection;
using Mongo;
using MongoDB.Bson;
using MongoDB.Driver;
using Wangkanai.Detection.Services;

namespace Tests;

public class AuditLoggingTests(Hosts hosts) : IClassFixture<Hosts>
{
    /// <summary>
    /// Reads through the host's own IMongoClient, so it reaches the same in-memory server the host
    /// writes to; the database and collection names here have to match those the audit code writes
    /// to.
    /// </summary>
    IMongoDatabase Database => hosts.Factory.Services.GetRequiredService<IMongoClient>().GetDatabase("Log");
    IMongoCollection<APIGatewayAuditlogging> AuditLog => Database.GetCollection<APIGatewayAuditlogging>("APIGatewayAuditlogging");

    /// <summary>
    /// Each call gets a new client; the factory's client keeps cookies, so the sign-in cookie rides
    /// on its later calls. The sign-in itself writes a Token entry for the user.
    /// </summary>
    async Task<HttpClient> SignIn(string userId)
    {
        var client = hosts.Factory.CreateClient();
        (await client.PostAsJsonAsync("/token", new { userId, clientId = 7 })).EnsureSuccessStatusCode();
        return client;
    }

    List<APIGatewayAuditlogging> Audits(string userId) => AuditLog.Find(a => a.UserId == userId).ToList();

    /// <summary>
    /// Request log entries are looked up by a Url equal to the bare IP address.
    /// </summary>
    List<BsonDocument> RequestLogs(string ip) => Database.GetCollection<BsonDocument>("HttpClientRequestLog").Find(new BsonDocument("Url", ip)).ToList();

    async Task<List<ObjectHistoryModel>> History(HttpClient client, string query) =>
        await client.GetFromJsonAsync<List<ObjectHistoryModel>>($"/objecthistory/Order?{query}");

    /// <summary>
    /// Seeds an entry straight into MongoDB, skipping the middleware; UserId "recorder" is the id
    /// the history test gives a SQL user, and client id 7 is the one SignIn uses.
    /// </summary>
    Task Record(string action, string body, string ip = "") => AuditLog.InsertOneAsync(new APIGatewayAuditlogging
    {
        EndPoint = "Example", ClientId = 7, UserId = "recorder", Controller = "Order", ActionResult = action, ResponseBody = body, IP = ip, Device = "Desktop"
    });

    [Fact]
    public async Task AuditedCallWritesOneDocument()
    {
        var client = await SignIn("audit-user");
        (await client.PostAsJsonAsync("/Order/Insert/42", new { orderId = 42 })).EnsureSuccessStatusCode();

        // The call goes to the echo route, which returns the body it was sent. The path's action
        // segment gives ActionResult and its id gives Key; the client sent {"orderId":42}, yet
        // both bodies are stored as {'orderId':42}, so the logged text has its double quotes
        // turned into single ones.
        var log = Assert.Single(Audits("audit-user"), a => a.Controller == "Order");
        Assert.Equal(("Insert", 42, 7, "{'orderId':42}", "{'orderId':42}", 200), (log.ActionResult, log.Key, log.ClientId.Value, log.RequestBody, log.ResponseBody, log.StatusCode));

        // A path without an action segment matches no route, so this is 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/Order")).StatusCode);
        var context = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, "audit-user")])) };
        context.Request.Path = "/Order/Insert/1";
        var body = context.Response.Body;
        // Runs the middleware directly with a next step that throws: the exception must reach the
        // caller, and the response stream in place before the call must be back on the context
        // afterwards.
        var middleware = ActivatorUtilities.CreateInstance<APIGatewayAuditloggingMiddleware>(hosts.Factory.Services, (RequestDelegate)(_ => throw new InvalidOperationException()));
        using var scope = hosts.Factory.Services.CreateScope();
        // The detection service is scoped, so it comes from a scope of the host's services.
        await Assert.ThrowsAsync<InvalidOperationException>(() => middleware.InvokeAsync(context, scope.ServiceProvider.GetRequiredService<IDetectionService>()));
        Assert.Same(body, context.Response.Body);
    }

    [Fact]
    public async Task TokenWritesTokenEntry()
    {
        await SignIn("token-user");

        var log = Assert.Single(Audits("token-user"));
        // The sign-in gives exactly one entry: controller Token, action Login, and the HTTP method
        // POST as ActionType.
        Assert.Equal(("Token", "Login", "POST", 7), (log.Controller, log.ActionResult, log.ActionType, log.ClientId.Value));
    }

    [Fact]
    public async Task HistoryListsTheRecordsInsertAndEditWithIPInfoAndUser()
    {
        await Record("Insert", "{'orderId':5}", "203.0.113.7");
        await Record("Edit", "{'orderId':5,'total':3}", "203.0.113.7");
        await Record("Insert", "{'orderId':55}", "203.0.113.7");
        using (var scope = hosts.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SqlContext>();
            // The id matches Record's UserId; Id is the table key, so adding it again to the same
            // SQLite file would fail, and no other test adds it.
            db.ClientUsers.Add(new ClientUser { Id = "recorder", Name = "Ann" });
            db.SaveChanges();
        }

        var history = await History(await SignIn("reader"), "Id=5&Page=1&RecordPerPage=10");

        // Entries come back in the order they were recorded.
        Assert.Equal(["Insert", "Edit"], history.Select(h => h.ActionResult));
        Assert.All(history, h => Assert.Equal("Sydney", h.IPInfo.City));
        // User arrives as a JsonElement, with the SQL user's Name written as the camelCase name.
        Assert.Equal("Ann", ((JsonElement)history[0].User).GetProperty("name").GetString());
    }

    [Fact]
    public async Task IPIsLookedUpOnceThenTakenFromSql()
    {
        await Record("Insert", "{'orderId':6}", "198.51.100.3");
        var client = await SignIn("reader");

        // The first history call asks IPInfoServer and stores the answer in SQL; the second must
        // take it from SQL, leaving one request log with status 200 and one IPInfos row.
        Assert.Equal("Toronto", (await History(client, "Id=6&Page=1&RecordPerPage=10"))[0].IPInfo.City);
        Assert.Equal("Toronto", (await History(client, "Id=6&Page=1&RecordPerPage=10"))[0].IPInfo.City);

        Assert.Equal(200, Assert.Single(RequestLogs("198.51.100.3"))["StatusCode"]);
        using var scope = hosts.Factory.Services.CreateScope();
        Assert.Single(scope.ServiceProvider.GetRequiredService<SqlContext>().IPInfos, i => i.IP == "198.51.100.3");
    }

    [Fact]
    public async Task SkippedPathsAnonymousEndpointsAndDisabledLoggingWriteNothing()
    {
        var client = await SignIn("skip-user");
        // Paths whose action segment is Tokens, ChatHub or ObjectHistory still reach the echo
        // route but are not logged.
        foreach (var path in new[] { "/Order/Tokens/1", "/Order/ChatHub/1", "/Order/ObjectHistory/1" })
        {
            (await client.PostAsJsonAsync(path, new { orderId = 1 })).EnsureSuccessStatusCode();
        }
        var context = new DefaultHttpContext();
        context.Request.Path = "/Order/Insert/1";
        // An endpoint marked AllowAnonymous makes the middleware pass the call on; the detection
        // service is given as null, so that path must not touch it.
        context.SetEndpoint(new Endpoint(null, new EndpointMetadataCollection(new AllowAnonymousAttribute()), "anonymous"));
        var passed = false;
        var middleware = ActivatorUtilities.CreateInstance<APIGatewayAuditloggingMiddleware>(hosts.Factory.Services, (RequestDelegate)(_ => { passed = true; return Task.CompletedTask; }));
        await middleware.InvokeAsync(context, null);
        Assert.True(passed);
        // Only the Token entry from the sign-in remains.
        Assert.Equal("Token", Assert.Single(Audits("skip-user")).Controller);

        // A derived host with Mongo:IsEnabled off, on top of the fixture's other settings;
        // disposing it leaves the fixture's host running.
        using var disabled = Hosts.Configure(hosts.Factory, new() { ["Mongo:IsEnabled"] = "false" });
        var disabledClient = disabled.CreateClient();
        (await disabledClient.PostAsJsonAsync("/token", new { userId = "off-user", clientId = 7 })).EnsureSuccessStatusCode();
        (await disabledClient.PostAsJsonAsync("/Order/Insert/1", new { orderId = 1 })).EnsureSuccessStatusCode();
        Assert.Empty(Audits("off-user"));
        using var scope = disabled.Services.CreateScope();
        // With logging off, TokenLog returns false instead of writing.
        Assert.False(await scope.ServiceProvider.GetRequiredService<IAPIGatewayAuditloggingService>().TokenLog(7, "off-user", "Login", "{}"));
    }

    [Fact]
    public async Task CallWithoutUserIdFails()
    {
        // No cookie, so no user id; the reply text carries the error message, and its status is
        // not checked.
        var response = await hosts.Factory.CreateClient().PostAsJsonAsync("/Order/Insert/1", new { orderId = 1 });

        Assert.Contains("Error In Read UserId From Token", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HistoryPagesByRecordPerPageAndAddsExtraActions()
    {
        // Order 8 gets Insert, Edit, Delete, Edit, View, with no IP.
        foreach (var action in new[] { "Insert", "Edit", "Delete", "Edit", "View" })
        {
            await Record(action, $"{{'orderId':8,'action':'{action}'}}");
        }
        var client = await SignIn("reader");

        // With action=Delete the list is Insert, Edit, Delete, Edit, and View stays out; at one
        // record per page, page 2 holds its second entry, Edit.
        Assert.Equal(["Edit"], (await History(client, "Id=8&Page=2&RecordPerPage=1&action=Delete")).Select(h => h.ActionResult));
        Assert.Equal(["Insert", "Edit", "Delete", "Edit"], (await History(client, "Id=8&Page=1&RecordPerPage=10&action=Delete")).Select(h => h.ActionResult));
    }

    [Fact]
    public async Task FailedLookupIsLoggedAndNotCached()
    {
        await Record("Insert", "{'orderId':9}", "192.0.2.9");
        var client = await SignIn("reader");
        // The IP lookup reads this static token, so a wrong one makes IPInfoServer answer 403; the
        // finally block puts it back because every later test in the fixture relies on it.
        IPInfoInterceptor.Token = "wrong";
        try
        {
            Assert.Null((await History(client, "Id=9&Page=1&RecordPerPage=10"))[0].IPInfo);
        }
        finally
        {
            IPInfoInterceptor.Token = Hosts.Token;
        }
        // The failed lookup is logged with its 403 but not stored, so the next history call asks
        // again, gets Amsterdam, and a second request log appears.
        Assert.Equal(403, Assert.Single(RequestLogs("192.0.2.9"))["StatusCode"]);

        Assert.Equal("Amsterdam", (await History(client, "Id=9&Page=1&RecordPerPage=10"))[0].IPInfo.City);
        Assert.Equal(2, RequestLogs("192.0.2.9").Count);
    }
}
