/*
 * Encrypts traffic end to end between a desktop peer and a mobile peer. Establish turns the local
 * private key and the peer's public key into a shared AES key. Seal and Open then frame each
 * message with a role byte and a per-sender counter. Open accepts only envelopes carrying the
 * opposite role and a counter higher than any accepted so far.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace BribeTo.Remote.Crypto;

/// <summary>
/// Single exception type for invalid keys, malformed envelopes, wrong sender role, replayed
/// counters and failed authentication.
/// </summary>
public sealed class SecureChannelException : Exception
{
    public SecureChannelException(string message) : base(message) { }
}

/// <summary>
/// Canal E2EE: ECDH P-256 + HKDF-SHA256 + AES-256-GCM com contador monotônico
/// por remetente (anti-replay) e papel no AAD (anti-reflexão). O relay trafega apenas os
/// envelopes opacos — nunca possui a chave.
/// Envelope: "OERM"(4) | RoleByte(1) | Counter u64 BE(8) | nonce(12) | tag(16) | ciphertext(len).
/// </summary>
public sealed class SecureChannel : IDisposable
{
    private static readonly byte[] Magic = "OERM"u8.ToArray();
    private static readonly byte[] HkdfInfo = "BribeTo-Remote-E2EE-v1"u8.ToArray();

    private const int MagicLen = 4;
    private const int RoleLen = 1;
    private const int CounterLen = 8;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int AadLen = MagicLen + RoleLen + CounterLen; // 13
    /// <summary>
    /// A 10-byte plaintext gives a 51-byte envelope. The tag starts at offset 25 (13 + 12) and the
    /// ciphertext at 41.
    /// </summary>
    private const int HeaderSize = AadLen + NonceSize + TagSize; // 41

    private readonly byte[] _key;
    private readonly byte _localRole;
    private readonly byte _remoteRole;
    /// <summary>
    /// Seal pre-increments this counter, so the first envelope carries counter 1.
    /// </summary>
    private long _sendCounter = 0;
    /// <summary>
    /// Starts at 0, so the peer's first counter of 1 passes the strictly-greater check.
    /// </summary>
    private long _highestReceived;
    private bool _disposed;

    private SecureChannel(byte[] key, ChannelRole localRole)
    {
        _key = key;
        _localRole = (byte)localRole;
        // The remote role is the opposite of the local one, so a channel rejects envelopes it
        // sealed itself when they are echoed back.
        _remoteRole = localRole == ChannelRole.Desktop ? (byte)ChannelRole.Mobile : (byte)ChannelRole.Desktop;
    }

    /// <summary>Estabelece o canal recebendo a própria chave privada (PKCS8 Base64) e a do peer (SPKI Base64).</summary>
    public static SecureChannel Establish(string myPrivateKeyBase64, string theirPublicKeyBase64, ChannelRole localRole)
    {
        ArgumentException.ThrowIfNullOrEmpty(myPrivateKeyBase64);
        ArgumentException.ThrowIfNullOrEmpty(theirPublicKeyBase64);
        byte[] masterKey;
        try
        {
            using var me = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            me.ImportPkcs8PrivateKey(Convert.FromBase64String(myPrivateKeyBase64), out _);
            // No curve is given here; the curve comes from the imported SubjectPublicKeyInfo.
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(theirPublicKeyBase64), out _);
            using var peerPub = peer.PublicKey;
            var raw = me.DeriveRawSecretAgreement(peerPub);       // 32 bytes
            // Both sides get the same secret from ECDH, so with no salt and the fixed info string
            // they derive identical 32-byte keys.
            masterKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, raw, 32, info: HkdfInfo);
            CryptographicOperations.ZeroMemory(raw);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            throw new SecureChannelException("Não foi possível estabelecer o canal seguro (chaves inválidas).");
        }
        return new SecureChannel(masterKey, localRole);
    }

    public byte[] Seal(ReadOnlySpan<byte> plaintext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var envelope = new byte[HeaderSize + plaintext.Length];
        Magic.CopyTo(envelope, 0);
        envelope[MagicLen] = _localRole;
        // Interlocked gives each concurrent Seal call its own counter, written big-endian at
        // offset 5.
        BinaryPrimitives.WriteInt64BigEndian(envelope.AsSpan(MagicLen + RoleLen, CounterLen), Interlocked.Increment(ref _sendCounter));
        var nonce = envelope.AsSpan(AadLen, NonceSize);
        // Each message gets a fresh random 12-byte nonce; the counter is not used as the nonce.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plaintext, envelope.AsSpan(HeaderSize), envelope.AsSpan(AadLen + NonceSize, TagSize), envelope.AsSpan(0, AadLen));
        return envelope;
    }

    public byte[] Open(ReadOnlySpan<byte> envelope)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (envelope.Length < HeaderSize ||
            !envelope[..MagicLen].SequenceEqual(Magic))
        {
            throw new SecureChannelException("Envelope inválido.");
        }

        if (envelope[MagicLen] != _remoteRole)
        {
            throw new SecureChannelException("Remetente inesperado (possível reflexão).");
        }

        var counter = BinaryPrimitives.ReadInt64BigEndian(envelope.Slice(MagicLen + RoleLen, CounterLen));
        // Counters must strictly rise. After 5 is accepted, 5 or 3 is rejected, while 7 is
        // accepted even if 6 never arrived.
        if (counter <= _highestReceived)
        {
            throw new SecureChannelException("Mensagem repetida ou fora de ordem (replay).");
        }

        ReadOnlySpan<byte> aad = envelope.Slice(0, AadLen);
        ReadOnlySpan<byte> nonce = envelope.Slice(AadLen, NonceSize);
        ReadOnlySpan<byte> tag = envelope.Slice(AadLen + NonceSize, TagSize);
        ReadOnlySpan<byte> ct = envelope.Slice(HeaderSize);
        var plaintext = new byte[ct.Length];
        try
        {
            using var aes = new AesGcm(_key, TagSize);
            aes.Decrypt(nonce, ct, tag, plaintext, aad);
        }
        catch (CryptographicException)
        {
            throw new SecureChannelException("Falha de integridade/decifragem (adulterado ou MITM).");
        }

        // The counter advances only after authentication succeeds, so a forged envelope cannot
        // move the replay window.
        _highestReceived = counter;
        return plaintext;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The key is zeroed in place, and _disposed makes later Seal and Open calls throw.
        CryptographicOperations.ZeroMemory(_key);
        _disposed = true;
    }
}
