/*
 * Shape of the IP lookup's JSON reply. Each attribute maps a lowercase API field, for example
 * "country" to CountryCode and "loc" to Location, before AutoMapper converts it to IPInfo.
 */
using Newtonsoft.Json;

namespace Log.IPInfoSection;

public class IPInfoModel
{
    [JsonProperty("ip")]
    public string IP { get; set; }
    [JsonProperty("city")]
    public string City { get; set; }
    [JsonProperty("country")]
    public string CountryCode { get; set; }
    [JsonProperty("loc")]
    public string Location { get; set; }
    [JsonProperty("org")]
    public string Organization { get; set; }
    [JsonProperty("timezone")]
    public string Timezone { get; set; }
    [JsonProperty("region")]
    public string Region { get; set; }

}
