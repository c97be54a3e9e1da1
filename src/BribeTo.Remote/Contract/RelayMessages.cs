/*
 * Declares sealed, immutable records used as message bodies, with every payload carried as a
 * base64 string. Record equality compares list-typed members by reference, so two responses
 * holding equal but separate lists are not equal.
 */
namespace BribeTo.Remote.Contract
{
    public sealed record PairStatusResponse(DeviceStatus Status, string DeviceToken);
    public sealed record CommandDto(
        string CommandId,
        CommandKind Kind,
        string FromDeviceId,
        string PayloadBase64);
    public sealed record PollResponse(System.Collections.Generic.IReadOnlyList<CommandDto> Commands);
    public sealed record PostEventsRequest(System.Collections.Generic.IReadOnlyList<string> EventPayloadsBase64);
    public sealed record PostEventsResponse(System.Collections.Generic.IReadOnlyList<long> Seqs);
    public sealed record PostResultRequest(string ToDeviceId, string PayloadBase64);
    public sealed record SubmitCommandRequest(string CommandId, string PayloadBase64);

    /// <summary>
    /// Seq uses the same long type as the Seqs returned when events are posted.
    /// </summary>
    public sealed record DownDto(
        long Seq,
        DownKind Kind,
        string PayloadBase64);

    public sealed record SyncResponse(
        System.Collections.Generic.IReadOnlyList<DownDto> Items);
}
