/*
 * Writes audit entries for token operations and reads back the audit history of a single object.
 * TokenLog builds the same document shape the middleware writes, taking client details from the
 * detection service and the IP from the current HttpContext. ObjectHistory finds entries whose
 * logged response body mentions the object's id and pages them. Each page row is enriched with IP
 * geolocation, cached in the SQL IPInfos table and fetched through IPInfoInterceptor when missing,
 * and with the user's profile fields. Every external lookup is also recorded in the
 * HttpClientRequestLog collection.
 */
using Model;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using MongoDB.Bson;
using MongoDB.Driver;
using Mongo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Wangkanai.Detection.Services;
using Log.Model;
using Log.IPInfoSection;
using Core.Enum.Table;
using Microsoft.EntityFrameworkCore;
using Mongo.RequestLog;
using System.Net;
using Model.TuningSection;
using Model.ClientUserSection;

namespace Log;

public class APIGatewayAuditloggingService(
    IDetectionService detectionSer,
    SqlContext context,
    IMongoDatabaseSettings mongoDBSettings,
    IMongoClient mongoClient,
    IHttpContextAccessor accessor,
    IMapper mapper) : IAPIGatewayAuditloggingService
{
    public IHttpContextAccessor Accessor = accessor;
    readonly IDetectionService detection = detectionSer;
    readonly SqlContext db = context;
    public readonly IMapper Mapper = mapper;
    readonly IMongoDatabase mongoDB = mongoClient.GetDatabase(mongoDBSettings.DatabaseName);
    readonly IMongoCollection<HttpClientRequestLog> requestLog = mongoClient.GetDatabase(mongoDBSettings.DatabaseName).GetCollection<HttpClientRequestLog>("HttpClientRequestLog");
    readonly IMongoCollection<APIGatewayAuditlogging> auditLog = mongoClient.GetDatabase(mongoDBSettings.DatabaseName).GetCollection<APIGatewayAuditlogging>("APIGatewayAuditlogging");
    readonly string EndPoint = mongoDBSettings.EndPoint;
    readonly bool IsEnabled = mongoDBSettings.IsEnabled;
    /// <summary>
    /// Returns false without writing anything when logging is disabled, and true after the insert.
    /// The controller is fixed to "Token" and the method to POST. Key, status and timing fields are
    /// not set.
    /// </summary>
    public async Task<bool> TokenLog(int? clientId, string userId, string actionResult, string responseBody, string requestBody = null)
    {
        if (!IsEnabled)
        {
            return false;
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
        var log = new APIGatewayAuditlogging
        {
            EndPoint = EndPoint,
            UserId = userId,
            ClientId = clientId,
            ActionType = HttpMethod.Post.ToString(),
            Controller = "Token",
            ActionResult = actionResult,
            IP = IP(),
            UserAgent = detection.UserAgent.ToString(),
            Browser = browser.Replace("\"", "'"),
            Device = detection.Device.Type.ToString(),
            Platform = platform.Replace("\"", "'"),
            ResponseBody = responseBody?.Replace("\"", "'"),
            RequestBody = requestBody?.Replace("\"", "'")
        };
        await auditLog.InsertOneAsync(log);
        return true;
    }
    public IList<ObjectHistoryModel> ObjectHistory(ObjectHistorySearchModel model, int clientId, string userId, PartTypeEnum partTypeEnum, string[] actionList = null)
    {
        // Page is 1-based: Page 3 with RecordPerPage 10 skips 20 entries and returns at most 10.
        var rangeCount = model.RecordPerPage;
        var skip = (model.Page - 1) * model.RecordPerPage;
        var partType = Enum.GetName(typeof(PartTypeEnum), partTypeEnum);
        string[] defaultActions = ["Insert", "Edit"];
        // Insert and Edit are always included and appended after the caller's actions. A duplicate
        // name does not change the In filter.
        actionList = actionList == null ? defaultActions : [.. actionList, .. defaultActions];


        var listfilter = Builders<APIGatewayAuditlogging>.Filter;
        var filter = listfilter.And(new List<FilterDefinition<APIGatewayAuditlogging>>
        {
            listfilter.Eq(x => x.Controller, partType),
            listfilter.Regex(x => x.ResponseBody, new BsonRegularExpression($"'{FirstCharToLowerCase(partType)}Id':{model.Id}\\b")),
            listfilter.Eq(x => x.ClientId, clientId),
            listfilter.Eq(x => x.EndPoint, EndPoint),
            listfilter.In(x => x.ActionResult, actionList),
        });
        // Sorted by Id, the order of creation, so pages neither overlap nor miss entries.
        var log = auditLog.Find(filter).SortBy(x => x.Id).Skip(skip).Limit(rangeCount).ToList();
        var items = new List<ObjectHistoryModel>();
        foreach (var item in log)
        {
            items.Add(new ObjectHistoryModel
            {
                ActionResult = item.ActionResult,
                Browser = item.Browser,
                Date = item.Date,
                Object = item.ResponseBody,
                IPInfo = IPInfo(item.IP, clientId, userId).Result,
                Device = item.Device.ToLower(),
                Platform = item.Platform,
                User = ClientUser(item.UserId).Result
            });
        }
        return items;
    }
    /// <summary>
    /// "Order" becomes "order", "A" becomes "a", and null, empty or lowercase-first strings are
    /// returned unchanged.
    /// </summary>
    static string FirstCharToLowerCase(string str)
    {
        if (!string.IsNullOrEmpty(str) && char.IsUpper(str[0]))
            return str.Length == 1 ? char.ToLower(str[0]).ToString() : char.ToLower(str[0]) + str.Substring(1, str.Length - 1);

        return str;
    }
    /// <summary>
    /// Returns null when there is no current HttpContext or no remote address.
    /// </summary>
    string IP()
    {
        return Accessor.HttpContext?.Request.HttpContext.Connection.RemoteIpAddress?.ToString();
    }
    /// <summary>
    /// A stored row is returned directly. Otherwise the API is called, and every call is logged
    /// whatever its status. A non-OK reply returns null and caches nothing, so the next request for
    /// that IP tries again.
    /// </summary>
    async Task<IPInfo> IPInfo(string ip, int clientId, string userId)
    {
        if (string.IsNullOrEmpty(ip))
        {
            return null;
        }
        var ipInfoDb = db.IPInfos.FirstOrDefault(s => s.IP == ip);
        if (ipInfoDb == null)
        {
            var responseMessage = await IPInfoInterceptor.GetInfo(ip);
            await RequestLog(clientId, userId, responseMessage, ip);
            if (responseMessage.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            var content = await responseMessage.Content.ReadAsStringAsync();
            var ipInfo = JsonConvert.DeserializeObject<IPInfoModel>(content);
            ipInfoDb = Mapper.Map<IPInfo>(ipInfo);
            await db.IPInfos.AddAsync(ipInfoDb);
            await db.SaveChangesAsync();
        }
        return ipInfoDb;
    }
    /// <summary>
    /// Returns only the selected profile fields as an anonymous object, or null when the id is
    /// empty or unknown.
    /// </summary>
    async Task<object> ClientUser(string clientUserId)
    {
        if (string.IsNullOrEmpty(clientUserId))
        {
            return null;
        }
        var clientUser = await db.ClientUsers.FirstOrDefaultAsync(s => s.Id == clientUserId);
        if (clientUser == null)
        {
            return null;
        }
        return new
        {
            clientUser.Name,
            clientUser.UserName,
            clientUser.Email,
            clientUser.Photo,
            clientUser.GenderId,
            clientUser.PhoneNumber,
        };
    }
    /// <summary>
    /// IPInfo passes the looked-up IP address as url.
    /// </summary>
    public async Task RequestLog(int clientId, string userId, HttpResponseMessage response, string url)
    {
        var log = new HttpClientRequestLog
        {
            ClientId = clientId,
            UserId = userId,
            HttpClientRequestLogType = HttpClientRequestLogTypeEnum.IPInfo,
            Response = response,
            Url = url,
            StatusCode = response.StatusCode,
        };
        await requestLog.InsertOneAsync(log);
    }
}
