/*
 * Immutable records for remote-control messages: run and schedule counts, command results carrying
 * JSON text, registration credentials with a desktop public key, and an expiring pairing code.
 */
using System.Text.Json.Serialization;

namespace BribeTo.Remote.Contract;

public sealed record RemoteStatsDto(
    int Running,
    int Completed,
    int Failed,
    int TotalSchedules);

/// <summary>
/// Error defaults to null, so callers may omit it when building a response.
/// </summary>
public sealed record RemoteCommandResponse(
    string CommandId,
    bool Ok,
    string PayloadJson,
    string? Error = null);

public sealed record RegisterRequest(
    string AccountId,
    string Secret,
    ServerIdentity Identity,
    string DesktopPublicKeyBase64);

public sealed record RegisterResponse(
    string AccountId,
    string Secret);

public sealed record PairCodeResponse(
    string PairCode,
    DateTimeOffset ExpiresAt,
    string DesktopPublicKeyBase64);
