/*
 * Records eligible HTTP requests into the MongoDB audit collection, with timing, status, request
 * and response text. Requests are passed through unlogged when logging is disabled, when the path
 * matches certain words, or when the endpoint allows anonymous access. Otherwise the request body
 * is buffered and read, and the response stream is swapped for a memory stream so its text can be
 * captured. After the rest of the pipeline runs, the status and elapsed time are added and one
 * document is inserted. Client and user ids come from the caller's claims.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using MongoDB.Driver;
using Mongo;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using Wangkanai.Detection.Services;

namespace Log;

public class APIGatewayAuditloggingMiddleware
{
    private readonly RequestDelegate next;
    private readonly IMongoCollection<APIGatewayAuditlogging> auditLog;
    private readonly IMongoDatabase mongoDB;
    private readonly string EndPoint;
    private readonly bool IsEnabled;
    /// <summary>
    /// The database, collection and settings are resolved once here and shared by every request
    /// this middleware handles.
    /// </summary>
    public APIGatewayAuditloggingMiddleware(RequestDelegate next, IMongoDatabaseSettings mongoDBSettings, IMongoClient mongoClient)
    {
        this.next = next;
        mongoDB = mongoClient.GetDatabase(mongoDBSettings.DatabaseName);
        auditLog = mongoDB.GetCollection<APIGatewayAuditlogging>("APIGatewayAuditlogging");
        IsEnabled = mongoDBSettings.IsEnabled;
        EndPoint = mongoDBSettings.EndPoint;
    }
    public async Task InvokeAsync(HttpContext httpContext, IDetectionService detection)
    {
        // Anonymous endpoints are skipped because logging them would reach GetUserId, which throws
        // when no user id claim exists.
        var authAttr = httpContext.Features.Get<IEndpointFeature>()?.Endpoint?.Metadata?.GetMetadata<AllowAnonymousAttribute>();
        var requestPath = httpContext.Request.Path.ToString();
        // The first three path checks ignore case, but the last one is case-sensitive.
        if (!IsEnabled || requestPath.Contains("token", StringComparison.CurrentCultureIgnoreCase) || requestPath.Contains("chathub", StringComparison.CurrentCultureIgnoreCase) || requestPath.Contains("objecthistory", StringComparison.CurrentCultureIgnoreCase) || authAttr != null || requestPath.Contains("MovingFurnitureServiceReport"))
        {
            await next.Invoke(httpContext);
            return;
        }
        var stopwatch = Stopwatch.StartNew();
        // A path such as "/Orders/Edit/15" splits into "", "Orders", "Edit", "15", so the
        // controller is "Orders", the action is "Edit" and the key is 15. A missing or non-numeric
        // fourth segment leaves the key at 0.
        var url = requestPath.Split('/');
        int key = 0;
        if (url.Length >= 4 && !string.IsNullOrEmpty(url[3]))
        {
            int.TryParse(url[3], out key);
        }
        var browser = JsonConvert.SerializeObject(new
        {
            Browser = Enum.GetName(typeof(Wangkanai.Detection.Models.Browser), detection.Browser.Name),
            Version = detection.Browser.Version.ToString()
        });
        var platform = JsonConvert.SerializeObject(new
        {
            Platform = Enum.GetName(typeof(Wangkanai.Detection.Models.Platform), detection.Platform.Name),
            Processor = Enum.GetName(typeof(Wangkanai.Detection.Models.Processor), detection.Platform.Processor),
            Version = detection.Platform.Version
        });
        // Buffering lets the body be read here and then rewound to position 0. Without the rewind,
        // the downstream action would find the stream already at its end.
        httpContext.Request.EnableBuffering();
        var requestBody = await new StreamReader(httpContext.Request.Body).ReadToEndAsync();
        httpContext.Request.Body.Position = 0;
        // A path with fewer than two segments leaves Controller or ActionResult empty.
        var log = new APIGatewayAuditlogging
        {
            EndPoint = EndPoint,
            ClientId = GetClientId(httpContext),
            UserId = GetUserId(httpContext),
            ActionType = httpContext.Request.Method,
            Controller = url.Length > 1 ? url[1] : "",
            ActionResult = url.Length > 2 ? url[2] : "",
            IP = httpContext?.Connection.RemoteIpAddress?.ToString() ?? "",
            RequestBody = requestBody.Replace("\"", "'"),
            Key = key,
            UserAgent = detection.UserAgent.ToString(),
            Browser = browser.Replace("\"", "'"),
            Device = detection.Device.Type.ToString(),
            Platform = platform.Replace("\"", "'")
        };
        // Only captured into memory, so the real body stream is kept in order to restore it and
        // copy into it afterwards.
        var response = httpContext.Response;
        var originalResponseBody = response.Body;
        using (var newResponseBody = new MemoryStream())
        {
            // The response is captured in memory so its text can be logged, then copied to the
            // real stream; the original Body is put back even when next throws.
            response.Body = newResponseBody;
            try
            {
                await next.Invoke(httpContext);
            }
            finally
            {
                response.Body = originalResponseBody;
            }
            // The memory stream is rewound once to read the text and again to copy the same bytes
            // to the client.
            newResponseBody.Seek(0, SeekOrigin.Begin);
            var responseBodyText = await new StreamReader(newResponseBody).ReadToEndAsync();
            newResponseBody.Seek(0, SeekOrigin.Begin);
            await newResponseBody.CopyToAsync(originalResponseBody);
            log.ResponseBody = responseBodyText.Replace("\"", "'");
            stopwatch.Stop();
            // The status is read after the pipeline has run, so it is the final status sent to the
            // client.
            log.StatusCode = httpContext.Response.StatusCode;
            // These are TimeSpan components, so 1 minute 2.5 seconds reads "1 min : 2 sec : 500
            // ms" and whole hours are dropped. RequestTimeByMS keeps the full total.
            log.RequestTime = $"{stopwatch.Elapsed.Minutes} min : {stopwatch.Elapsed.Seconds} sec : {stopwatch.Elapsed.Milliseconds} ms";
            log.RequestTimeByMS = stopwatch.Elapsed.TotalMilliseconds;
            // If next throws, the exception propagates after the finally block and nothing is
            // inserted.
            await auditLog.InsertOneAsync(log);
        }
    }
    /// <summary>
    /// Returns 0 when the ClientId claim is missing or is not an integer.
    /// </summary>
    static int GetClientId(HttpContext context)
    {
        if (int.TryParse(context.User.FindFirst("ClientId")?.Value, out var ClientId))
        {
            return ClientId;
        }
        return 0;
    }
    /// <summary>
    /// Called while the log entry is being built, before next runs. A missing NameIdentifier claim
    /// therefore throws, and the request never reaches the rest of the pipeline.
    /// </summary>
    static string GetUserId(HttpContext context)
    {
        var UserId = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (!string.IsNullOrEmpty(UserId))
        {
            return UserId;
        }
        throw new Exception("Error In Read UserId From Token");
    }
}
