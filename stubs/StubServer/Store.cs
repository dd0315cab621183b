// Stand-in for the client's web service: the in-memory data it serves, its tokens and its callers.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BOMInventoryClient.Services;

namespace StubServer;

public sealed class User
{
    public long Id { get; init; }
    public string Email { get; init; } = "";
    public string Username { get; init; } = "";
    public string? DisplayName { get; set; }
    public string PasswordHash { get; set; } = "";
    public int? DefaultOrgId { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
}

public sealed class Org
{
    public int Id { get; init; }
    public string Name { get; set; } = "";
    public OrgData Data { get; } = new();
}

public sealed class Membership
{
    public int Id { get; init; }
    public int OrgId { get; init; }
    public long UserId { get; init; }
    public string Role { get; set; } = "member";
    public DateTimeOffset JoinedAt { get; init; } = DateTimeOffset.Now;
    public string[] Permissions { get; set; } = Array.Empty<string>();
}

/// <summary>An organisation's business data; every list is the org's own.</summary>
public sealed class OrgData
{
    public List<PartDto> Parts { get; } = new();
    public Dictionary<string, List<DictItemDto>> Dicts { get; } = new();
    public List<WarehouseDto> Warehouses { get; } = new();
    public List<BatchDto> Batches { get; } = new();
    public List<InventoryTransactionDto> Transactions { get; } = new();
    public List<SupplierDto> Suppliers { get; } = new();
    public List<PartSupplierCodeDto> SupplierCodes { get; } = new();
    public List<StocktakingDto> Stocktakings { get; } = new();
    public List<InvitationDto> Invitations { get; } = new();
    public List<OperationLogDto> Logs { get; } = new();
    /// <summary>BOM headers (their Items left empty); the lines are in BomItems.</summary>
    public List<BomDetailDto> Boms { get; } = new();
    public List<BomItemDto> BomItems { get; } = new();
    public List<EditSessionDto> BomEditSessions { get; } = new();

    /// <summary>
    /// The business lists clear-data empties, by kind. Members, invitations, logs and the dictionaries
    /// (settings, not in the page's list of what is deleted) stay.
    /// </summary>
    private (string Kind, System.Collections.IList List)[] Business => new (string, System.Collections.IList)[]
    {
        ("parts", Parts), ("warehouses", Warehouses), ("batches", Batches), ("transactions", Transactions),
        ("suppliers", Suppliers), ("supplier_codes", SupplierCodes), ("stocktakings", Stocktakings),
        ("boms", Boms), ("bom_items", BomItems), ("bom_edit_sessions", BomEditSessions),
    };

    /// <summary>Empties the business data and returns how many records of each kind it removed.</summary>
    public Dictionary<string, int> Clear()
    {
        var cleared = new Dictionary<string, int>();
        foreach (var (kind, list) in Business)
        {
            cleared[kind] = list.Count;
            list.Clear();
        }
        return cleared;
    }
}

/// <summary>Who sent the request and in which organisation.</summary>
public sealed record Caller(User User, Org? Org, string? Role)
{
    public OrgData Data => Org!.Data;
    public string Name => User.DisplayName ?? User.Username;
}

/// <summary>
/// All state of the stand-in. Handlers take <see cref="Gate"/> around every read and change.
/// </summary>
public sealed class Store
{
    public object Gate { get; } = new();
    public List<User> Users { get; } = new();
    public List<Org> Orgs { get; } = new();
    public List<Membership> Members { get; } = new();
    public List<FeedbackDto> Feedback { get; } = new();
    private readonly Dictionary<string, (long UserId, int OrgId)> _refreshTokens = new();
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private long _lastId;

    public int AccessTokenSeconds { get; }

    public Store(IConfiguration config)
    {
        AccessTokenSeconds = int.TryParse(config["Stub:AccessTokenSeconds"], out var s) ? s : 1800;
    }

    public long NextId() => ++_lastId;

    public static string Hash(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("bom-stub:" + password)));

    public Membership? MembershipOf(long userId, int orgId) =>
        Members.FirstOrDefault(m => m.UserId == userId && m.OrgId == orgId);

    public UserDto ToUserDto(User u) => new(
        u.Id, u.Username, u.Email, false, false, u.DisplayName, u.DefaultOrgId, u.LastLoginAt,
        Members.Where(m => m.UserId == u.Id)
            .Select(m => Orgs.First(o => o.Id == m.OrgId))
            .Select(o => new OrgDto(o.Id, o.Name, "org-" + o.Id, MembershipOf(u.Id, o.Id)!.Role,
                Members.Count(m => m.OrgId == o.Id), true))
            .ToArray());

    /// <summary>The organisation a sign-in starts in: the default one while the user belongs to it, else the first.</summary>
    public int? StartOrg(User u) =>
        u.DefaultOrgId is int d && MembershipOf(u.Id, d) != null
            ? d
            : Members.FirstOrDefault(m => m.UserId == u.Id)?.OrgId;

    /// <summary>A new access and refresh token pair for the user in that organisation.</summary>
    public (string Access, string Refresh) IssueTokens(long userId, int? orgId)
    {
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _refreshTokens[refresh] = (userId, orgId ?? 0);
        return (SignAccessToken(userId, orgId), refresh);
    }

    /// <summary>Revokes the refresh token and returns what it was issued for.</summary>
    public (long UserId, int OrgId)? TakeRefreshToken(string? token)
    {
        if (token == null || !_refreshTokens.Remove(token, out var entry)) return null;
        return entry;
    }

    private string SignAccessToken(long userId, int? orgId)
    {
        var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + AccessTokenSeconds;
        var payload = orgId is int o
            ? JsonSerializer.Serialize(new { sub = userId.ToString(), org_id = o, exp })
            : JsonSerializer.Serialize(new { sub = userId.ToString(), exp });
        var unsigned = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(payload));
        return unsigned + "." + B64(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(unsigned)));
    }

    /// <summary>The user and organisation of a valid, unexpired access token signed here.</summary>
    public (long UserId, int? OrgId)? ReadAccessToken(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        var sig = B64(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        var json = parts[1].Replace('-', '+').Replace('_', '/');
        using var doc = JsonDocument.Parse(Convert.FromBase64String(json + new string('=', (4 - json.Length % 4) % 4)));
        var root = doc.RootElement;
        if (root.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        int? org = root.TryGetProperty("org_id", out var o) ? o.GetInt32() : null;
        return (long.Parse(root.GetProperty("sub").GetString()!), org);
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Records a change the caller made, with the record before and after it.</summary>
    public void Log(Caller c, HttpContext http, string action, string resourceType, long? resourceId,
        object? before, object? after, string? remark = null)
    {
        if (c.Org == null) return;
        c.Data.Logs.Add(new OperationLogDto(NextId(), c.Org.Id, c.User.Id, c.Name, action, resourceType, resourceId,
            before == null ? null : JsonSerializer.SerializeToElement(before, Api.Json),
            after == null ? null : JsonSerializer.SerializeToElement(after, Api.Json),
            http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), remark,
            DateTimeOffset.Now));
    }
}
