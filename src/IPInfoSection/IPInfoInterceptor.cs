/*
 * Fetches geolocation data for an IP address from the ipinfo.io API, sending the static Token as a
 * query parameter.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Log.IPInfoSection;

public static class IPInfoInterceptor
{
    public static string Token;
    public static async Task<HttpResponseMessage> GetInfo(string ip)
    {
        try
        {
            using var client = new HttpClient();
            client.BaseAddress = new Uri(ApiBaseUri);
            var request = new HttpRequestMessage(HttpMethod.Get, $"{ip}?token={Token}");
            return await client.SendAsync(request);
        }
        catch (Exception ex)
        {
            // Network failures and an invalid base URI are wrapped with the original as the inner
            // exception. Non-success HTTP statuses are returned, not thrown.
            throw new Exception("request action faild", ex);
        }
    }
    public static string ApiBaseUri = "https://ipinfo.io/";
}
