namespace BribeTo.Remote.Contract;

public sealed record RemoteEvent(long Seq, RemoteEventType Type, string PayloadJson, DateTimeOffset Timestamp);

/// <summary>Comando do celular; <see cref="TargetId"/> e <see cref="Argument"/> conforme o tipo.</summary>
public sealed record RemoteCommand(string CommandId, RemoteCommandType Type, string? TargetId = null, string? Argument = null);

public sealed record ServerIdentity(string Hostname, string MacAddress, string IpAddress);

/// <summary>Um dispositivo na lista do relay.</summary>
public sealed record DeviceDto(string DeviceId, string Nickname, string DeviceName, DeviceStatus Status, DateTimeOffset LastSeen);
