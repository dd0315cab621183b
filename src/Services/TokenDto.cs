/*
 * Immutable token response pairing access and refresh tokens, type, expiry and a UserDto.
 */
namespace BOMInventoryClient.Services;

public sealed record TokenDto(
    string AccessToken,
    string RefreshToken,
    string TokenType,
    int ExpiresIn,
    UserDto User);
