using BOMInventoryClient.Cache;
using BOMInventoryClient.Http;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BOMInventoryClient.Tests;

/// <summary>
/// The client's services joined as Program.ConfigureServices joins them, against the stub server
/// named in the shipped appsettings.json.
/// </summary>
public static class TestClient
{
    public static readonly IConfiguration Config = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: false)
        .AddEnvironmentVariables()
        .Build();

    public static string ApiBaseUrl => ApiBase.Resolve(Config["ApiClient:BaseUrl"]);

    public static TestServices Build()
    {
        var services = new ServiceCollection();
        typeof(UiSettings).Assembly.GetType("BOMInventoryClient.Program")!
            .GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { services, Config });
        return new TestServices(services.BuildServiceProvider());
    }

    public static string NewEmail() => $"u{Guid.NewGuid():N}@test.local";

    /// <summary>Registers a new account and fills the session with it, as the login window does.</summary>
    public static async Task<TokenDto> RegisterAndSignInAsync(TestServices sp, string? email = null, string password = "secret123")
    {
        var api = sp.GetRequiredService<IApiService>();
        var r = await api.RegisterAsync(new RegisterRequest(email ?? NewEmail(), password, "测试用户"));
        Assert.Equal(0, r.Code);
        var session = sp.GetRequiredService<UserSession>();
        var t = r.Data!;
        session.UpdateTokens(t.AccessToken, t.RefreshToken);
        session.UpdateUser(t.User.Id, t.User.Username, t.User.Email, t.User.DisplayName);
        var org = t.User.Organizations[0];
        session.SetCurrentOrg(org.Id, org.Role, org.Name);
        session.PersistToDisk();
        return t;
    }

    /// <summary>An unsigned JWT whose exp has passed, as a stale saved session holds.</summary>
    public static string ExpiredToken(int orgId)
    {
        static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var exp = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
        return B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + B64($"{{\"sub\":\"0\",\"org_id\":{orgId},\"exp\":{exp}}}") + ".x";
    }
}

/// <summary>
/// The program's services, disposed on the UI thread: their windows hold timers and buffers that
/// Mono's Windows Forms stops and frees on the disposing thread while the UI thread uses them.
/// </summary>
public sealed class TestServices(ServiceProvider inner) : IServiceProvider, IDisposable
{
    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public void Dispose() => UiDriver.OnUi(() => { inner.Dispose(); return true; });
}
