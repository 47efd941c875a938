// Stand-in for the Wangkanai.Detection package (7.4.0 can't be restored here: its dependencies are
// not served): reads the current request's User-Agent header; only the members the audit code calls.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Wangkanai.Detection.Models;

namespace Wangkanai.Detection.Services;

public record BrowserResult(Browser Name, Version Version);
public record PlatformResult(Platform Name, Processor Processor, Version Version);
public record DeviceResult(Device Type);

public interface IDetectionService
{
    string UserAgent { get; }
    BrowserResult Browser { get; }
    PlatformResult Platform { get; }
    DeviceResult Device { get; }
}

public class DetectionService : IDetectionService
{
    public DetectionService(IHttpContextAccessor accessor)
    {
        UserAgent = accessor.HttpContext?.Request.Headers.UserAgent.ToString() ?? "";
        var (browser, browserVersion) = Find((@"Edg/([\d.]+)", Models.Browser.Edge), (@"OPR/([\d.]+)", Models.Browser.Opera),
            (@"Chrome/([\d.]+)", Models.Browser.Chrome), (@"Firefox/([\d.]+)", Models.Browser.Firefox), (@"Version/([\d.]+).*Safari", Models.Browser.Safari));
        var (platform, platformVersion) = Find((@"Windows NT ([\d.]+)", Models.Platform.Windows), (@"iPhone OS ([\d_]+)", Models.Platform.iOS),
            (@"iPad.*OS ([\d_]+)", Models.Platform.iOS), (@"Android ([\d.]+)", Models.Platform.Android), (@"Mac OS X ([\d_]+)", Models.Platform.Mac), ("Linux", Models.Platform.Linux));
        var (processor, _) = Find(("(?i)x64|Win64|x86_64|amd64", Processor.x64), ("(?i)arm|aarch64|iPhone|iPad", Processor.ARM), ("(?i)i[36]86|x86", Processor.x86));
        var (device, _) = Find(("iPad|Tablet", Models.Device.Tablet), ("Mobi|iPhone|Android", Models.Device.Mobile),
            ("Windows|Macintosh|X11", Models.Device.Desktop));
        Browser = new(browser, browserVersion);
        Platform = new(platform, processor, platformVersion);
        Device = new(device);
    }
    public string UserAgent { get; }
    public BrowserResult Browser { get; }
    public PlatformResult Platform { get; }
    public DeviceResult Device { get; }
    (T, Version) Find<T>(params (string Pattern, T Value)[] rules)
    {
        foreach (var (pattern, value) in rules)
        {
            var match = Regex.Match(UserAgent, pattern);
            if (match.Success)
            {
                var version = match.Groups[1].Value.Replace('_', '.');
                return (value, Version.TryParse(version.Contains('.') ? version : version + ".0", out var parsed) ? parsed : new Version());
            }
        }
        return (default, new Version());
    }
}

public static class DetectionServiceCollectionExtensions
{
    public static IServiceCollection AddDetection(this IServiceCollection services) => services.AddHttpContextAccessor().AddScoped<IDetectionService, DetectionService>();
}
