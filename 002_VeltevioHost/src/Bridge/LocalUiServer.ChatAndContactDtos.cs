/*
 * Declares the private, immutable positional record types that carry session, chat, invite,
 * contact and Wake-on-LAN values inside LocalUiServer; as records, each gets value equality and a
 * property for every constructor parameter.
 */
using System;

namespace Veltevio.Host.Bridge;

public sealed partial class LocalUiServer : IAsyncDisposable
{
    private sealed record SelectQualityDto(string SessionId, string QualityProfile);
    private sealed record SelectModeDto(string SessionId, string Mode);
    private sealed record ChatPostDto(string TargetId, string Text);
    private sealed record SendInviteDto(string Target, string Message, string Mode);
    private sealed record InviteIdDto(string InviteId);
    private sealed record IdDto(string Id);
    private sealed record FolderDto(string Folder);
    private sealed record ImportCsvDto(string Csv);
    /// <summary>
    /// The last four parameters default to null, so callers can leave them out. ForgetSavedPassword
    /// is a nullable bool, so it has three states: true, false or null.
    /// </summary>
    private sealed record UpsertContactDto(string? ContactId, string Id, string? Alias, string? DisplayName, string? Folder,
        string[]? Tags, string? Notes, string? MacAddress = null, string? LastIpAddress = null,
        string? SavedPassword = null, bool? ForgetSavedPassword = null);

    private sealed record WakeOnLanReqDto(string Id, string MacAddress, string BroadcastIp);
}
