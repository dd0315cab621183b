/*
 * Declares the request and response records and a Refit interface for the login, registration,
 * organization-database, organization and invitation endpoints; Refit generates the HTTP calls
 * from each method's attributes. Methods that return a plain result type throw on a non-success
 * status. Those returning ApiResponse or IApiResponse hand the status back to the caller instead.
 * Login and register each return a UserToken. The interface-level header names only the Bearer
 * scheme, so the token value has to come from the Refit client configuration.
 */
using System.Threading;
using System.Threading.Tasks;
using Refit;

namespace BOMInventoryClient.Services;

#region Dtos
public sealed record LoginRequest(string Email, string Password);

public sealed record LoginResponse(
    long Id,
    string Email,
    string FullName,
    int CurrentOrgId,
    string CurrentOrgName,
    string Role,
    string UserToken);

public sealed record RegisterRequest(string Email, string Password, string FullName);

public sealed record RegisterResponse(
    long Id,
    string Email,
    string FullName,
    int CurrentOrgId,
    string CurrentOrgName,
    string Role,
    string UserToken);

public sealed record DatabaseFileDownload(byte[] Content, string FileName);

public sealed record OrgDatabaseListResponse(OrgDatabaseDto[] Items);

public sealed record OrgDatabaseDto(
    int Id,
    string FileId,
    string? DatabaseName,
    string? Description,
    long FileSize,
    System.DateTimeOffset UploadedAt,
    System.DateTimeOffset? UpdatedAt);

/// <summary>
/// FileSize and Found are the only non-nullable values, so check Found before reading FileSize.
/// </summary>
public sealed record LatestDatabaseResponse(
    bool Found,
    int? Id,
    string? FileId,
    string? DatabaseName,
    string? Description,
    long FileSize,
    System.DateTimeOffset? UploadedAt,
    System.DateTimeOffset? UpdatedAt);

public sealed record MyOrgResponse(
    int OrgId,
    string Name,
    string? Mpn,
    long PageCount,
    decimal? Amount,
    string Role);

public sealed record InvitationListResponse(InvitationDto[] Items);

public sealed record InvitationDto(
    long Id,
    int OrgId,
    string Email,
    string Role,
    string Token,
    string Status,
    long InviterId,
    string InviterName,
    System.DateTimeOffset ExpiresAt,
    System.DateTimeOffset? AcceptedAt,
    System.DateTimeOffset CreatedAt);

public sealed record InvitationCreateRequest(string Email, string Role);

public sealed record InvitationCreatedDto(
    long Id,
    string Email,
    string Role,
    string Token,
    int OrgId,
    string OrgName,
    System.DateTimeOffset ExpiresAt,
    bool EmailSent);

public sealed record InvitationAcceptRequest(string Token);

public sealed record InvitationAcceptResult(int OrgId, string Role);

/// <summary>
/// Body sent by IPartApiClient.AddCodeAsync when a code is added to a part.
/// </summary>
public sealed record PartCodeCreateDto(string Code, string? CodeType, bool IsPrimary);
#endregion

[Headers("Authorization: Bearer")]
public interface IAuthApiClient
{
    [Post("/api/auth/login")]
    Task<LoginResponse> LoginAsync([Body] LoginRequest request);

    [Post("/api/auth/register")]
    Task<RegisterResponse> RegisterAsync([Body] RegisterRequest request);

    [Post("/api/auth/change-password")]
    Task ChangePasswordAsync([Body] ChangePasswordRequest request);

    /// <summary>
    /// Upload and replace share one path and differ only in verb, POST versus PUT. AliasAs names
    /// the multipart form field "file". Both return the raw response, so the caller checks the
    /// status rather than catching an exception.
    /// </summary>
    [Multipart]
    [Post("/api/databases/upload")]
    Task<IApiResponse<object>> UploadDatabaseAsync(
        [AliasAs("file")] StreamPart file,
        CancellationToken cancellationToken = default);

    [Multipart]
    [Put("/api/databases/upload")]
    Task<IApiResponse<object>> ReplaceDatabaseAsync(
        [AliasAs("file")] StreamPart file,
        CancellationToken cancellationToken = default);

    [Get("/api/databases/latest")]
    Task<LatestDatabaseResponse> GetLatestDatabaseAsync();

    [Get("/api/databases")]
    Task<OrgDatabaseListResponse> GetDatabaseListAsync();

    /// <summary>
    /// The body comes back as a stream inside the response wrapper. The caller owns both, must
    /// check the status before reading, and should dispose them when done.
    /// </summary>
    [Get("/api/databases/{fileId}/download")]
    Task<ApiResponse<Stream>> DownloadDatabaseAsync(string fileId);

    [Get("/api/auth/me/orgs")]
    Task<MyOrgResponse[]> GetMyOrgsAsync();

    [Get("/api/orgs/{orgId}/invitations")]
    Task<InvitationListResponse> GetInvitationsAsync(int orgId);

    /// <summary>
    /// orgId and invitationId are bound by name to the matching route segments; revoking needs both
    /// ids.
    /// </summary>
    [Post("/api/orgs/{orgId}/invitations")]
    Task<InvitationCreatedDto> CreateInvitationAsync(int orgId, [Body] InvitationCreateRequest request);

    [Delete("/api/orgs/{orgId}/invitations/{invitationId}")]
    Task RevokeInvitationAsync(int orgId, long invitationId);

    [Get("/api/invitations/received")]
    Task<InvitationListResponse> GetReceivedInvitationsAsync();

    [Post("/api/invitations/accept")]
    Task<InvitationAcceptResult> AcceptInvitationAsync([Body] InvitationAcceptRequest request);
}
