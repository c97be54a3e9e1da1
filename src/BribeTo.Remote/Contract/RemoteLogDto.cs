using System;

namespace BribeTo.Remote.Contract;

/// <summary>
/// Projection of a LOG entry shipped to remote clients.
/// </summary>
public sealed record RemoteLogDto(
    string? Timestamp,
    string? Level,
    string? Action,
    string? Message);
