/*
 * Exercises the client's session layer against the test API. It covers registration and login
 * through IApiService, and saving a UserSession to disk and reading it back. It also covers token
 * refresh through TokenRefresher, organisation switching through OrgContextEnsurer, the
 * AuthenticatedHttpClientHandler's headers and retry on 401, and LocalCache. Each test builds its
 * own provider with TestClient.Build and signs up a fresh account, so tests share no users. A new
 * UserSession reads back whatever the last PersistToDisk wrote, which is how the disk round trip
 * is checked. OrgSwitchOnFirstReply sits under the handler, records each X-Org-Id it sees and
 * moves the session to another organisation between the first send and the retry.
 */
using BOMInventoryClient.Cache;
using BOMInventoryClient.Http;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using Microsoft.Extensions.DependencyInjection;
using Refit;

namespace BOMInventoryClient.Tests;

public class SessionTests
{
    [Fact]
    public async Task Register_then_login_and_errors_are_reported()
    {
        using var sp = TestClient.Build();
        var api = sp.GetRequiredService<IApiService>();
        // A fresh email keeps this registration from clashing with other accounts; the failing
        // second registration at the end reuses it on purpose.
        var email = TestClient.NewEmail();

        // Registration answers with the signed-in user, who belongs to exactly one organisation,
        // as its owner.
        var reg = await api.RegisterAsync(new RegisterRequest(email, "secret123", "王五"));
        Assert.Equal(0, reg.Code);
        Assert.Equal("owner", Assert.Single(reg.Data!.User.Organizations).Role);

        var login = await api.LoginAsync(new LoginRequest(email, "secret123"));
        Assert.Equal(reg.Data.User.Id, login.Data!.User.Id);
        Assert.False(string.IsNullOrEmpty(login.Data.AccessToken));

        // Server refusals surface as Refit's ApiException, and ApiErrors.Friendly turns them into
        // the user-facing text: bad credentials here, an email already taken below.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(new LoginRequest(email, "nope")));
        Assert.Equal("账号或密码错误", ApiErrors.Friendly(wrong));
        var taken = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync(new RegisterRequest(email, "secret123", "x")));
        Assert.Equal("该邮箱已注册", ApiErrors.Friendly(taken));
    }

    [Fact]
    public async Task Saved_session_is_read_back_and_an_expired_token_refreshed()
    {
        using var sp = TestClient.Build();
        // RegisterAndSignInAsync leaves this provider's UserSession signed in; t holds the
        // server's token reply, whose refresh token is used below.
        var t = await TestClient.RegisterAndSignInAsync(sp);
        var session = sp.GetRequiredService<UserSession>();
        var orgId = session.CurrentOrgId!.Value;
        // Swaps in an already expired access token but keeps the real refresh token, then saves,
        // so the reload sees a stale but refreshable session.
        session.UpdateTokens(TestClient.ExpiredToken(orgId), t.RefreshToken);
        session.PersistToDisk();

        // A new instance, not the one in the provider, proves the values come from disk.
        var restored = new UserSession();
        restored.LoadFromDisk();
        Assert.True(restored.IsAuthenticated);
        Assert.True(restored.IsTokenExpired);
        Assert.Equal(t.User.Id, restored.UserId);
        Assert.Equal(orgId, restored.CurrentOrgId);
        Assert.Equal("owner", restored.CurrentOrgRole);

        // RefreshAsync needs only the session and a base URL. It returns true on success and
        // writes the new tokens to disk, as the second reload shows.
        Assert.True(await TokenRefresher.RefreshAsync(restored, TestClient.ApiBaseUrl));
        Assert.False(restored.IsTokenExpired);
        var again = new UserSession();
        again.LoadFromDisk();
        Assert.Equal(restored.AccessToken, again.AccessToken);
        // The server rotates the refresh token on use, so the saved one differs from the token in
        // t.
        Assert.NotEqual(t.RefreshToken, again.RefreshToken);

        // The old refresh token was rotated away, so a second use is refused and the start clears the session.
        restored.UpdateTokens(TestClient.ExpiredToken(orgId), t.RefreshToken);
        Assert.False(await TokenRefresher.RefreshAsync(restored, TestClient.ApiBaseUrl));
        // Clear also removes the saved copy, so a later load finds no session.
        restored.Clear();
        var cleared = new UserSession();
        cleared.LoadFromDisk();
        Assert.False(cleared.IsAuthenticated);
    }

    [Fact]
    public async Task OrgContextEnsurer_switches_the_token_to_the_current_org()
    {
        // The owner's provider only adds the second user to its organisation; each provider has
        // its own session.
        using var owner = TestClient.Build();
        await TestClient.RegisterAndSignInAsync(owner);
        using var sp = TestClient.Build();
        var me = await TestClient.RegisterAndSignInAsync(sp);
        // AddMemberAsync acts in the owner's current organisation, and the reply names that
        // organisation's id.
        var added = await owner.GetRequiredService<IApiService>().AddMemberAsync(new AddMemberRequest(me.User.Email, "engineer"));
        Assert.Equal(0, added.Code);

        var session = sp.GetRequiredService<UserSession>();
        var before = session.AccessToken;
        // With no role given, the session names the new org while its token was still issued for
        // the user's own org. EnsureAsync detects this, fetches a token for the current org and
        // fills in the role.
        session.SetCurrentOrg(added.Data!.OrgId, null);
        Assert.True(await OrgContextEnsurer.EnsureAsync(session, TestClient.ApiBaseUrl));
        Assert.NotEqual(before, session.AccessToken);
        Assert.Equal("engineer", session.CurrentOrgRole);
        // Already right: nothing to switch.
        var switched = session.AccessToken;
        Assert.True(await OrgContextEnsurer.EnsureAsync(session, TestClient.ApiBaseUrl));
        Assert.Equal(switched, session.AccessToken);

        // An organisation the user is not in is refused.
        session.SetCurrentOrg(me.User.Organizations[0].Id + 100000, null);
        Assert.False(await OrgContextEnsurer.EnsureAsync(session, TestClient.ApiBaseUrl));
    }

    [Fact]
    public async Task Handler_sends_token_and_org_and_refreshes_once_on_401()
    {
        using var sp = TestClient.Build();
        var t = await TestClient.RegisterAndSignInAsync(sp);
        var api = sp.GetRequiredService<IApiService>();
        var session = sp.GetRequiredService<UserSession>();
        // Counts SessionExpired events; only the refused refresh at the end should raise one.
        var expired = 0;
        session.SessionExpired += () => expired++;

        // The handler attaches the bearer token and the current org's X-Org-Id, so the call
        // succeeds.
        Assert.Equal(t.User.Id, (await api.GetMeAsync()).Data!.Id);

        // X-Org-Id names the organisation: one the user is not in is refused.
        var orgId = session.CurrentOrgId!.Value;
        session.SetCurrentOrg(orgId + 100000, null);
        var forbidden = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());
        // The server answers 403, which Refit raises as ApiException.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, forbidden.StatusCode);
        // Restores the real org and role before the next case, since the handler reads them on
        // each request.
        session.SetCurrentOrg(orgId, "owner");

        // A stale token: refreshed once, the call retried and answered.
        session.UpdateTokens(TestClient.ExpiredToken(orgId), t.RefreshToken);
        Assert.Equal(0, (await api.GetMeAsync()).Code);
        // The refresh stayed silent: the token is now fresh and SessionExpired was not raised.
        Assert.False(session.IsTokenExpired);
        Assert.Equal(0, expired);

        // The organisation changes while the refresh runs: the retry names the new one.
        using var owner = TestClient.Build();
        await TestClient.RegisterAndSignInAsync(owner);
        // other is a second organisation the user belongs to, so a retry naming it is accepted.
        var other = (await owner.GetRequiredService<IApiService>().AddMemberAsync(new AddMemberRequest(t.User.Email, "engineer"))).Data!.OrgId;
        // Uses the session's current refresh token, because the one in t was rotated away by the
        // refresh above.
        session.UpdateTokens(TestClient.ExpiredToken(orgId), session.RefreshToken);
        var sent = new OrgSwitchOnFirstReply(session, other);
        // The handler wraps the recorder directly, outside Refit, so the recorder sees both the
        // first send with the stale token and the retry after the refresh.
        using (var http = new HttpClient(new AuthenticatedHttpClientHandler(session, TestClient.Config) { InnerHandler = sent }))
            Assert.Equal(System.Net.HttpStatusCode.OK, (await http.GetAsync(TestClient.ApiBaseUrl + "/api/v1/auth/me")).StatusCode);
        // Two sends, the first with the old org and the retry with the new one, so the handler
        // reads X-Org-Id again for the retry instead of reusing the first request's header.
        Assert.Equal(new[] { orgId.ToString(), other.ToString() }, sent.OrgHeaders);
        // Back to the original org so the last case's expired token matches the org it was issued
        // for.
        session.SetCurrentOrg(orgId, "owner");

        // A stale token and a refused refresh: SessionExpired, and the 401 reaches the caller.
        session.UpdateTokens(TestClient.ExpiredToken(orgId), "revoked");
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
        // One event, from the refused refresh; the successful refreshes earlier added none.
        Assert.Equal(1, expired);
    }

    /// <summary>Sends on to the server and records each X-Org-Id; after the first reply the session moves to another organisation.</summary>
    private sealed class OrgSwitchOnFirstReply(UserSession session, int switchTo) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// One entry per send, null when the request carried no X-Org-Id header.
        /// </summary>
        public readonly List<string?> OrgHeaders = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Single() throws if a request carries more than one X-Org-Id value.
            OrgHeaders.Add(request.Headers.TryGetValues("X-Org-Id", out var values) ? values.Single() : null);
            var response = await base.SendAsync(request, cancellationToken);
            // Switching only after the first reply means the handler's refresh-and-retry path is
            // what has to pick up the new org; later sends leave the session alone.
            if (OrgHeaders.Count == 1) session.SetCurrentOrg(switchTo, null);
            return response;
        }
    }

    [Fact]
    public void LocalCache_sets_gets_removes_and_clears()
    {
        var cache = new LocalCache();
        cache.Initialize();
        // Setting a twice checks that a repeated key replaces its value, so Get returns 2 and not
        // 1.
        cache.Set("a", "1");
        cache.Set("a", "2");
        cache.Set("b", "3");
        Assert.Equal("2", cache.Get("a"));
        cache.Remove("a");
        Assert.Null(cache.Get("a"));
        cache.Clear();
        Assert.Null(cache.Get("b"));
    }
}
