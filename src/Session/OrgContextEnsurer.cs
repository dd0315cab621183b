using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BOMInventoryClient.Session;

/// <summary>
/// Makes sure the access token carries an org_id claim for the session's current org.
///
/// When the token's org_id is missing or differs from the session's current org, the
/// current token and org are sent to switch-org, which returns a token that embeds the
/// right claim.
///
/// EnsureAsync() returns early when the token already carries the right org_id.
/// TokenRefresher handles the actual /auth/refresh call.
/// </summary>
public static class OrgContextEnsurer
{
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Only one EnsureAsync runs at a time. TokenRefresher has its own semaphore, so refreshing
    /// while this one is held does not deadlock.
    /// </summary>
    static readonly SemaphoreSlim Lock = new(1, 1);

    public static async Task<bool> EnsureAsync(
        UserSession session, string apiBase, CancellationToken ct = default)
    {
        // The wait sits outside the try, so cancellation while waiting throws to the caller and
        // finally never releases a slot it did not take.
        await Lock.WaitAsync(ct);
        try
        {
            // With no signed-in user or no current org there is nothing to ensure, and the result
            // is false.
            if (!session.IsAuthenticated || session.CurrentOrgId is not int orgId)
                return false;

            // Expired access token → refresh first
            if (session.IsTokenExpired)
            {
                if (!await TokenRefresher.RefreshAsync(session, apiBase, ct))
                    return false;
            }

            // If token already includes the right org_id, we're done.
            var tokenOrg = TryReadOrgIdClaim(session.AccessToken);
            // A missing or unreadable claim yields null, which never equals orgId, so the call
            // falls through to switch-org.
            if (tokenOrg == orgId) return true;

            // Ask the backend to re-sign under the current org.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var req  = new HttpRequestMessage(
                HttpMethod.Post,
                apiBase.TrimEnd('/') + "/api/v1/auth/switch-org");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            req.Headers.Add("X-Org-Id", orgId.ToString());
            req.Content = JsonContent.Create(new { org_id = orgId });

            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return false;

            var body = await resp.Content.ReadAsStringAsync(ct);
            var payload = JsonSerializer.Deserialize<SwitchPayload>(body, JsonOpts);
            if (payload?.Data is null || string.IsNullOrEmpty(payload.Data.AccessToken))
                return false;

            // If the response omits a refresh token, the existing one is kept. Nothing is
            // persisted to disk here.
            session.UpdateTokens(
                payload.Data.AccessToken,
                string.IsNullOrEmpty(payload.Data.RefreshToken)
                    ? session.RefreshToken
                    : payload.Data.RefreshToken);
            session.SetCurrentOrg(orgId, payload.Data.OrgRole ?? session.CurrentOrgRole);
            return true;
        }
        catch
        {
            // Network, timeout and JSON failures are reported as false, not thrown.
            return false;
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>Best-effort JWT payload decode for the org_id claim. No signature check.</summary>
    static int? TryReadOrgIdClaim(string accessToken)
    {
        try
        {
            if (string.IsNullOrEmpty(accessToken)) return null;
            var parts = accessToken.Split('.');
            if (parts.Length < 2) return null;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // This restores base64 padding stripped by base64url. Length 10 gives pad 2; length 12
            // gives pad 4, so nothing is appended.
            int pad = 4 - payload.Length % 4;
            if (pad < 4) payload += new string('=', pad);
            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            // A non-numeric org_id yields null. A number outside the int range throws and is
            // caught, which also yields null.
            if (doc.RootElement.TryGetProperty("org_id", out var p) &&
                p.ValueKind == JsonValueKind.Number)
                return p.GetInt32();
        }
        catch { }
        return null;
    }

    private sealed record SwitchPayload(SwitchData? Data);
    private sealed record SwitchData(
        string AccessToken,
        string RefreshToken,
        int?   OrgId,
        [property: System.Text.Json.Serialization.JsonPropertyName("role")] string OrgRole,
        int ExpiresIn);
}
