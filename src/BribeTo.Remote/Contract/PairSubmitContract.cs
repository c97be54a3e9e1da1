/*
 * Records for a pairing submission from a device and the outcome sent back.
 */
namespace BribeTo.Remote.Contract;

/// <summary>
/// FcmToken is optional and defaults to null.
/// </summary>
public sealed record PairSubmitRequest(
    string PairCode,
    string DeviceId,
    string DeviceName,
    string Nickname,
    string PhonePublicKeyBase64,
    string SealedRequestBase64,
    string? FcmToken = null);

public sealed record PairSubmitResponse(PairSubmitOutcome Outcome);
