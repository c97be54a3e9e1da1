/*
 * Checks the encrypted desktop–phone channel and the JSON contract of decision events. Each side
 * establishes a SecureChannel from its own private key, the peer's public key and its role; one
 * side seals and the other opens.
 */
using System.Text;
using BribeTo.Remote.Contract;
using BribeTo.Remote.Crypto;

namespace BribeTo.Tests;

public sealed class SecureChannelTests
{
    private static (SecureChannel Desktop, SecureChannel Phone) Pair()
    {
        var desktop = RemoteKeyPair.Generate();
        var phone = RemoteKeyPair.Generate();
        // The roles differ, so an envelope sealed in one direction cannot be opened as if it came
        // from the other.
        return (SecureChannel.Establish(desktop.PrivateKeyBase64, phone.PublicKeyBase64, ChannelRole.Desktop),
                SecureChannel.Establish(phone.PrivateKeyBase64, desktop.PublicKeyBase64, ChannelRole.Mobile));
    }

    [Fact]
    public void Sealed_message_opens_on_the_other_side_only_once()
    {
        var (desktop, phone) = Pair();
        var first = desktop.Seal("olá"u8);
        var second = desktop.Seal("de novo"u8);
        Assert.Equal("olá", Encoding.UTF8.GetString(phone.Open(first)));
        Assert.Equal("de novo", Encoding.UTF8.GetString(phone.Open(second)));
        // Opening an envelope a second time throws, even after later ones were opened.
        Assert.Throws<SecureChannelException>(() => phone.Open(first));
    }

    [Fact]
    public void Reflected_tampered_and_foreign_envelopes_are_refused()
    {
        var (desktop, phone) = Pair();
        var own = desktop.Seal("x"u8);
        Assert.Throws<SecureChannelException>(() => desktop.Open(own));

        var tampered = desktop.Seal("y"u8);
        tampered[^1] ^= 1;
        Assert.Throws<SecureChannelException>(() => phone.Open(tampered));

        var (other, _) = Pair();
        Assert.Throws<SecureChannelException>(() => phone.Open(other.Seal("z"u8)));
    }

    [Fact]
    public void Decision_events_round_trip_through_remote_json()
    {
        var requested = new RemoteDecisionRequested("d1", "Laudos", "Como gerar?", "Lista", [new RemoteDecisionOption("unico", "Um")]);
        var ev = RemoteDecisions.RequestedEvent(7, requested, DateTimeOffset.UnixEpoch);
        var back = RemoteJson.Deserialize<RemoteEvent>(Encoding.UTF8.GetBytes(RemoteJson.Serialize(ev)));
        Assert.Contains("\"DecisionRequested\"", RemoteJson.Serialize(ev));
        Assert.Equal("unico", RemoteDecisions.ParseRequested(back).Options[0].Id);
        // Deserializing the literal null throws instead of returning a null command.
        Assert.Throws<System.Text.Json.JsonException>(() => RemoteJson.Deserialize<RemoteCommand>("null"u8.ToArray()));
    }
}
