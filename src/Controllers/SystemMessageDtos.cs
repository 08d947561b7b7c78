/*
 * Request records for creating and updating system messages; unless given, pin and publish flags
 * default to false.
 */
namespace Ixdezo.Api.Controllers;

public record CreateSystemMessageDto(
    string Title,
    string Content,
    bool IsPinned = false,
    bool IsPublished = false);

public record UpdateSystemMessageDto(
    string Title,
    string Content,
    bool IsPinned = false,
    bool IsPublished = false);
