/*
 * Holds one audit entry as stored in MongoDB, with the call's route parts, caller, bodies, client
 * details and timing.
 */
using MongoDB.Bson;

namespace Mongo;

/// <summary>
/// One audited call; Date is the time the entry was created.
/// </summary>
public class APIGatewayAuditlogging
{
    /// <summary>
    /// Left empty on creation; the MongoDB driver fills in a new ObjectId when the entry is
    /// inserted.
    /// </summary>
    public ObjectId Id { get; set; }
    public string EndPoint { get; set; }
    public int? ClientId { get; set; }
    public string UserId { get; set; }
    public string ActionType { get; set; }
    public string Controller { get; set; }
    public string ActionResult { get; set; }
    public string IP { get; set; }
    public string RequestBody { get; set; }
    public string ResponseBody { get; set; }
    public int Key { get; set; }
    public string UserAgent { get; set; }
    public string Browser { get; set; }
    public string Device { get; set; }
    public string Platform { get; set; }
    public int StatusCode { get; set; }
    public string RequestTime { get; set; }
    public double RequestTimeByMS { get; set; }
    /// <summary>
    /// Set when the object is built in code; entries read back from MongoDB carry the stored value
    /// instead.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;
}
