using System.Text.Json;

namespace BOMInventoryClient.Session;

/// <summary>
/// The signed-in user, the tokens and the current organisation, kept in
/// %LocalAppData%\BOMInventoryClient\session.json and read back at start. Tokens are read by the
/// HTTP handler on other threads, so every change goes through one lock.
/// </summary>
public sealed class UserSession
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BOMInventoryClient", "session.json");

    private readonly object _lock = new();
    private volatile State _state = new();

    public event Action? SessionExpired;

    public string AccessToken => _state.AccessToken ?? "";
    public string RefreshToken => _state.RefreshToken ?? "";
    public long UserId => _state.UserId;
    public string? Username => _state.Username;
    public string? Email => _state.Email;
    public string? DisplayName => _state.DisplayName;
    public int? CurrentOrgId => _state.CurrentOrgId;
    public string? CurrentOrgRole => _state.CurrentOrgRole;
    public string? CurrentOrgName => _state.CurrentOrgName;

    public bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

    /// <summary>True once the access token's exp claim has passed; a token without exp never expires here.</summary>
    public bool IsTokenExpired => ReadExpClaim(AccessToken) is long exp && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp;

    /// <summary>Replaces both tokens in memory; callers persist when they need to.</summary>
    public void UpdateTokens(string accessToken, string refreshToken) =>
        Change(s => s with { AccessToken = accessToken, RefreshToken = refreshToken });

    public void UpdateUser(long id, string? username, string? email, string? displayName) =>
        Change(s => s with { UserId = id, Username = username, Email = email, DisplayName = displayName });

    /// <summary>Switches the current organisation and keeps the known name.</summary>
    public void SetCurrentOrg(int orgId, string? role) =>
        Change(s => s with { CurrentOrgId = orgId, CurrentOrgRole = role });

    public void SetCurrentOrg(int orgId, string? role, string? name) =>
        Change(s => s with { CurrentOrgId = orgId, CurrentOrgRole = role, CurrentOrgName = name });

    public void NotifySessionExpired() => SessionExpired?.Invoke();

    public void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var loaded = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath));
            if (loaded != null) Change(_ => loaded);
        }
        catch { /* 会话文件损坏时视为未登录 */ }
    }

    public void PersistToDisk()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_state));
    }

    /// <summary>Forgets the session in memory and on disk.</summary>
    public void Clear()
    {
        Change(_ => new State());
        try { File.Delete(FilePath); } catch { /* 文件被占用时下次启动再覆盖 */ }
    }

    private void Change(Func<State, State> update)
    {
        lock (_lock) _state = update(_state);
    }

    private static long? ReadExpClaim(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2) return null;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload += new string('=', (4 - payload.Length % 4) % 4);
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.TryGetProperty("exp", out var exp) && exp.ValueKind == JsonValueKind.Number
                ? exp.GetInt64()
                : null;
        }
        catch { return null; }
    }

    private sealed record State
    {
        public string? AccessToken { get; init; }
        public string? RefreshToken { get; init; }
        public long UserId { get; init; }
        public string? Username { get; init; }
        public string? Email { get; init; }
        public string? DisplayName { get; init; }
        public int? CurrentOrgId { get; init; }
        public string? CurrentOrgRole { get; init; }
        public string? CurrentOrgName { get; init; }
    }
}
