/*
 * Immutable records for user data: UserDto describes a user, TokenDto pairs a token with one, and
 * the remaining records carry create, update and password input.
 */
using System.ComponentModel.DataAnnotations;

namespace Ixdezo.Api.DTOs;

public record UserDto(
    int Id,
    string Username,
    string Role,
    string FullName,
    string Position,
    int? DepartmentId,
    string? DepartmentName)
{
    public string? Phone { get; init; }
    public int? SelletorRole { get; init; }
    /// <summary>
    /// Left unset in an initializer, IsActive stays true.
    /// </summary>
    public bool IsActive { get; init; } = true;
}

public record TokenDto(string Token, UserDto User);

public record CreateUserDto(
    [Required] string Username,
    [Required] string Password,
    [Required] string Role,
    [Required] string FullName,
    string Position,
    int? DepartmentId,
    string? Phone = null,
    int? SelletorRole = null);

/// <summary>
/// Unlike CreateUserDto, no field here is marked Required, and the trailing ones default to null.
/// </summary>
public record UpdateUserDto(
    string Username,
    string Role,
    string FullName,
    string? Position,
    int? DepartmentId,
    string? Phone = null,
    int? SelletorRole = null,
    bool? IsActive = null);

public record SetPasswordDto([Required] string Password);
