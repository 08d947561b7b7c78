/*
 * Defines immutable record types for login, its token-and-user response, user data, user creation,
 * user updates and password resets.
 */
namespace Ixdezo.Api.Selletor.DTOs;

public record LoginRequest(string Login, string Password);
public record LoginResponse(string Token, UserDto User);
public record UserDto(string Id, string Login, string FullName, string Role, bool IsActive, List<string> Permissions);
public record CreateUserRequest(string Login, string Password, string FullName, string Role);
/// <summary>
/// Every member is nullable, so an update request can carry any subset of these fields.
/// </summary>
public record UpdateUserRequest(string? FullName, string? Role, bool? IsActive, string? Password);
public record ResetPasswordRequest(string Login, string NewPassword);
