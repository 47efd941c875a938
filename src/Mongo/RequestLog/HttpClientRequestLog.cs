using MongoDB.Bson;
using System.Net;

namespace Mongo.RequestLog;

public enum HttpClientRequestLogTypeEnum
{
    IPInfo
}
/// <summary>
/// One call to an outside service, with its whole response.
/// </summary>
public class HttpClientRequestLog
{
    public ObjectId Id { get; set; }
    public int ClientId { get; set; }
    public string UserId { get; set; }
    public HttpClientRequestLogTypeEnum HttpClientRequestLogType { get; set; }
    public HttpResponseMessage Response { get; set; }
    public string Url { get; set; }
    public HttpStatusCode StatusCode { get; set; }
}
