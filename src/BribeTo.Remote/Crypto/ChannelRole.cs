namespace BribeTo.Remote.Crypto;

/// <summary>Papel do remetente, gravado no envelope (anti-reflexão).</summary>
public enum ChannelRole : byte
{
    Desktop = 1,
    Mobile = 2,
}
