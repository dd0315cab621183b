using System.Net.Http.Json;
using System.Text.Json;

namespace BOMInventoryClient.Session;

/// <summary>
/// Handles /api/v1/auth/refresh. Gives callers (e.g. OrgContextEnsurer) a single shared
/// entrypoint for refreshing the session's tokens.
/// </summary>
public static class TokenRefresher
{
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Refreshes run one at a time.
    /// </summary>
    static readonly SemaphoreSlim Lock = new(1, 1);

    /// <summary>
    /// Performs a refresh using session.RefreshToken. On success the session's tokens are
    /// updated and persisted to disk. Returns false if no token is available or
    /// the backend rejected the refresh.
    /// </summary>
    public static async Task<bool> RefreshAsync(
        UserSession session, string apiBase, CancellationToken ct = default)
    {
        // Cancellation while waiting throws before the try, so finally does not release an unheld
        // slot.
        await Lock.WaitAsync(ct);
        try
        {
            // Without a refresh token, no request is sent.
            if (string.IsNullOrEmpty(session.RefreshToken)) return false;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var resp = await http.PostAsJsonAsync(
                apiBase.TrimEnd('/') + "/api/v1/auth/refresh",
                new { refresh_token = session.RefreshToken }, ct);

            if (!resp.IsSuccessStatusCode) return false;

            var body = await resp.Content.ReadAsStringAsync(ct);
            var payload = JsonSerializer.Deserialize<RefreshPayload>(body, JsonOpts);
            if (payload?.Data is null || string.IsNullOrEmpty(payload.Data.AccessToken))
                return false;

            // The refresh token returned is stored as-is, with no fallback to the previous one.
            session.UpdateTokens(payload.Data.AccessToken, payload.Data.RefreshToken);
            // The session is written to disk only after a successful refresh.
            session.PersistToDisk();
            return true;
        }
        catch when (!ct.IsCancellationRequested)
        {
            // Every exception, including timeouts and malformed JSON, becomes false; a cancelled
            // ct reaches the caller as a cancellation, not as a rejected refresh.
            return false;
        }
        finally
        {
            Lock.Release();
        }
    }

    private sealed record RefreshPayload(RefreshData? Data);
    private sealed record RefreshData(
        string AccessToken, string RefreshToken, string TokenType, int ExpiresIn);
}
