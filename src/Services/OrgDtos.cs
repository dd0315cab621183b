/*
 * Immutable records for a user and their organizations, where each UserDto embeds an OrgDto array
 * carrying role, member count and active flag.
 */
namespace BOMInventoryClient.Services;

public sealed record UserDto(
    long Id,
    string Username,
    string Email,
    bool IsEmailVerified,
    bool IsPlatformAdmin,
    string? DisplayName,
    int? DefaultOrgId,
    DateTimeOffset? LastLoginAt,
    OrgDto[] Organizations);

public sealed record OrgDto(
    int Id,
    string Name,
    string Slug,
    string Role,
    int MemberCount,
    bool IsActive);
