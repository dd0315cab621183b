// Stand-in for the client's web service (see README): start with
//   dotnet run --project stubs/StubServer -- --urls http://127.0.0.1:5080
using System.Text.Json;
using StubServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = Api.Json.PropertyNamingPolicy;
    o.SerializerOptions.PropertyNameCaseInsensitive = true;
});
var app = builder.Build();

var api = app.MapGroup("/api/v1");
// Signed-in callers; the organisation group also needs a current organisation.
var authed = api.MapGroup("").AddEndpointFilter(Api.RequireCaller(needOrg: false));
var org = api.MapGroup("").AddEndpointFilter(Api.RequireCaller(needOrg: true));

AuthEndpoints.Map(api, authed);
OrgEndpoints.Map(org, authed);
LogsEndpoints.Map(org);
PartsEndpoints.Map(org);
InventoryEndpoints.Map(org);
DictEndpoints.Map(org);
BomEndpoints.Map(org);
SupplierEndpoints.Map(org);
StocktakingEndpoints.Map(org);
FeedbackEndpoints.Map(authed);
ReleaseEndpoints.Map(api, authed, app.Configuration);

app.Run();

namespace StubServer
{
    /// <summary>The envelope {"code","msg","data"} and the sign-in check every call goes through.</summary>
    public static class Api
    {
        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
        };

        public static IResult Ok(object? data, string msg = "ok") =>
            Results.Json(new { code = 0, msg, data }, Json);

        public static IResult Fail(string msg, int status = 400) =>
            Results.Json(new { code = status, msg, data = (object?)null }, Json, statusCode: status);

        public static Caller Caller(this HttpContext http) => (Caller)http.Items[nameof(Caller)]!;

        /// <summary>
        /// 401 without a valid bearer token; the organisation is X-Org-Id when given (403 unless the
        /// user belongs to it), else the token's org_id.
        /// </summary>
        public static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> RequireCaller(bool needOrg) =>
            async (ctx, next) =>
            {
                var http = ctx.HttpContext;
                var store = http.RequestServices.GetRequiredService<Store>();
                var auth = http.Request.Headers.Authorization.ToString();
                lock (store.Gate)
                {
                    var token = auth.StartsWith("Bearer ") ? store.ReadAccessToken(auth.Substring(7).Trim()) : null;
                    var user = token == null ? null : store.Users.FirstOrDefault(u => u.Id == token.Value.UserId);
                    if (user == null) return Fail("未登录或登录已过期", 401);
                    int? orgId = int.TryParse(http.Request.Headers["X-Org-Id"], out var h) ? h : token!.Value.OrgId;
                    var member = orgId is int o ? store.MembershipOf(user.Id, o) : null;
                    if (orgId != null && member == null) return Fail("您不是该组织的成员", 403);
                    if (needOrg && member == null) return Fail("请先加入或创建组织", 403);
                    http.Items[nameof(Caller)] = new Caller(user, store.Orgs.FirstOrDefault(x => x.Id == member?.OrgId), member?.Role);
                }
                return await next(ctx);
            };
    }
}
