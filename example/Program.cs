// The gateway's part: registers the audit logging and stands in for the sign-in and the services behind it.
using System.Security.Claims;
using System.Text.Json;
using Core.Enum.Table;
using Log;
using Log.IPInfoSection;
using Log.Model;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Model;
using Mongo;
using MongoDB.Driver;
using Wangkanai.Detection.Services;

var builder = WebApplication.CreateBuilder(args);
// Binds the Mongo configuration section once; the next registration hands out this same instance
// as IMongoDatabaseSettings, so both see one set of values.
builder.Services.AddSingleton(s => s.GetRequiredService<IConfiguration>().GetSection("Mongo").Get<MongoDBSettings>());
builder.Services.AddSingleton<IMongoDatabaseSettings>(s => s.GetRequiredService<MongoDBSettings>());
// One MongoClient for the whole app, built from the bound ConnectionString.
builder.Services.AddSingleton<IMongoClient>(s => new MongoClient(s.GetRequiredService<MongoDBSettings>().ConnectionString));
builder.Services.AddDbContext<SqlContext>((s, options) => options.UseSqlite(s.GetRequiredService<IConfiguration>().GetConnectionString("Sql")));
builder.Services.AddDetection();
builder.Services.AddHttpContextAccessor();
// Registers the AutoMapper profiles found in the assembly that holds IPInfoProfile.
builder.Services.AddAutoMapper(typeof(IPInfoProfile));
builder.Services.AddScoped<IAPIGatewayAuditloggingService, APIGatewayAuditloggingService>();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

var app = builder.Build();
// The SQL context is scoped, so a scope is made to reach it; EnsureCreated creates the database
// and its tables when they are missing and leaves an existing one as it is.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<SqlContext>().Database.EnsureCreated();
}
// Static settings read by the IP lookup; they are set before any request arrives, and changing
// them later changes them for every request.
IPInfoInterceptor.ApiBaseUri = app.Configuration["IPInfo:BaseUri"];
IPInfoInterceptor.Token = app.Configuration["IPInfo:Token"];
// Authentication runs first so the audit middleware sees the user signed in by the cookie.
app.UseAuthentication();
app.UseMiddleware<APIGatewayAuditloggingMiddleware>();

app.MapPost("/token", async (HttpContext context, IAPIGatewayAuditloggingService audit) =>
{
    // The body is read as raw text so the exact text sent can be logged beside the reply.
    var requestBody = await new StreamReader(context.Request.Body).ReadToEndAsync();
    // Web options read camelCase names and ignore case, so {"userId":"a","clientId":7} fills the
    // record.
    var signIn = JsonSerializer.Deserialize<SignIn>(requestBody, JsonSerializerOptions.Web);
    Claim[] claims = [new(ClaimTypes.NameIdentifier, signIn.UserId), new("ClientId", signIn.ClientId.ToString())];
    // Writes the cookie that carries both claims; the history route below reads them back.
    await context.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
    var responseBody = JsonSerializer.Serialize(signIn, JsonSerializerOptions.Web);
    await audit.TokenLog(signIn.ClientId, signIn.UserId, "Login", responseBody, requestBody);
    return Results.Text(responseBody, "application/json");
}).AllowAnonymous();
// partType is matched by enum name, so /objecthistory/Order works; repeated action query values,
// as in action=Delete, fill the array; client and user ids come from the cookie's claims.
app.MapGet("/objecthistory/{partType}", (PartTypeEnum partType, [AsParameters] ObjectHistorySearchModel search, string[] action, ClaimsPrincipal user, IAPIGatewayAuditloggingService audit) =>
    audit.ObjectHistory(search, int.Parse(user.FindFirstValue("ClientId")), user.FindFirstValue(ClaimTypes.NameIdentifier), partType, action));
// Stands in for the services behind the gateway: answers with the request body as it was sent.
app.Map("/{controller}/{action}/{id?}", (HttpRequest request) => Results.Stream(request.Body, request.ContentType));
app.Run();

record SignIn(string UserId, int ClientId);
