/*
 * Positional records carry each request's input and the sign-in result, which nests the user's
 * profile beside both tokens.
 */
namespace TaskReminder.Contracts;

/// <summary>
/// Only Email and Password must be given; if the rest are omitted, ClientType is Web and the device
/// key, name and version are null.
/// </summary>
public sealed record LoginRequest(
    string Email,
    string Password,
    ClientType ClientType = ClientType.Web,
    string? DeviceKey = null,
    string? DeviceName = null,
    string? ClientVersion = null);

public sealed record RefreshRequest(string RefreshToken);

public sealed record LogoutRequest(string RefreshToken);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record CurrentUserDto(
    Guid Id,
    string Email,
    string FullName,
    UserRole Role,
    string TimeZoneId,
    Guid? OrganizationId);

/// <summary>
/// Each token has its own expiry, so the access and refresh tokens can lapse at different times.
/// </summary>
public sealed record AuthResponse(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAt,
    CurrentUserDto User);
