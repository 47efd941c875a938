namespace Mongo;

public interface IMongoDatabaseSettings
{
    string DatabaseName { get; }
    string EndPoint { get; }
    bool IsEnabled { get; }
}
/// <summary>
/// Bound from the host's configuration; ConnectionString is for the host's IMongoClient.
/// </summary>
public class MongoDBSettings : IMongoDatabaseSettings
{
    public string ConnectionString { get; set; }
    public string DatabaseName { get; set; }
    public string EndPoint { get; set; }
    public bool IsEnabled { get; set; }
}
