namespace Model.TuningSection;

/// <summary>
/// A cached IP location, mapped from the service's answer.
/// </summary>
public class IPInfo
{
    public int Id { get; set; }
    public string IP { get; set; }
    public string City { get; set; }
    public string CountryCode { get; set; }
    public string Location { get; set; }
    public string Organization { get; set; }
    public string Timezone { get; set; }
    public string Region { get; set; }
}
