using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BOMInventoryClient.Services;

/// <summary>Org member list item.</summary>
public sealed record MemberDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("orgId")] int OrgId,
    [property: JsonPropertyName("userId")] long UserId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("lastLoginAt")] DateTimeOffset? LastLoginAt,
    [property: JsonPropertyName("joinedAt")] DateTimeOffset JoinedAt,
    [property: JsonPropertyName("permissions")] string[]? Permissions = null);

/// <summary>Response envelope for the members list.</summary>
public sealed record MemberListResponse(
    [property: JsonPropertyName("items")] MemberDto[] Items);

/// <summary>Add-member request payload.</summary>
public sealed record AddMemberRequest(
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("role")] string Role);

/// <summary>Role-change request payload.</summary>
public sealed record RoleChangeRequest(
    [property: JsonPropertyName("role")] string Role);

/// <summary>Per-member permissions set/delete request payload.</summary>
public sealed record MemberPermissionsRequest(
    [property: JsonPropertyName("permissionKeys")] string[] PermissionKeys);

/// <summary>Per-member effective-permissions response.</summary>
public sealed record MemberPermissionsResult(
    [property: JsonPropertyName("keys")] string[] Keys,
    [property: JsonPropertyName("labels")] Dictionary<string, string> Labels);
