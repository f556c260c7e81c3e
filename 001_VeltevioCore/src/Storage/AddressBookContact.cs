/*
 * Immutable record holding one saved contact's identifiers, labels, folder, tags and notes, plus
 * optional network details.
 */
namespace Veltevio.Core.Storage;

public sealed record AddressBookContact(
    string ContactId,
    string Id,
    string FormattedId,
    string Alias,
    string DisplayName,
    string Folder,
    string[] Tags,
    string Notes,
    DateTimeOffset UpdatedAtUtc,
    string? MacAddress = null,
    string? LastIpAddress = null);
