/*
 * Derives a per-session AES-256-GCM key from an ephemeral P-256 ECDH exchange and uses it to seal
 * payloads. EphemeralKeyAgreement creates the key pair and publishes its public key. Once the
 * peer's key arrives, DeriveSessionCipher runs HKDF over the shared secret and passes the key to a
 * SessionCipher, which keeps its own copy. Every packet is framed as nonce, tag, then ciphertext;
 * channel payloads are bound to a channel string, and P2P datagrams to a fixed label. For P2P, two
 * rings of 64-bit nonce tags drop datagrams this side sent and immediate duplicates.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Veltevio.Core.Security;

/// <summary>
/// Negoziazione P-256 ECDH → chiave AES-256 di sessione (HKDF con salt ancorato a sessionId).
/// </summary>
public sealed class EphemeralKeyAgreement : IDisposable
{
    private readonly ECDiffieHellman _ecdh;

    /// <summary>
    /// Base64 of the SubjectPublicKeyInfo encoding, exported at construction, for sending to the
    /// peer.
    /// </summary>
    public string PublicKeySpkiBase64 { get; }

    public EphemeralKeyAgreement()
    {
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var spki = _ecdh.ExportSubjectPublicKeyInfo();
        PublicKeySpkiBase64 = Convert.ToBase64String(spki);
    }

    /// <summary>
    /// Both sides must pass the same sessionId because it is the HKDF salt; a different ID or peer
    /// key yields a key that fails every tag check. The shared secret and derived key are zeroed
    /// afterwards, which works because SessionCipher clones the key.
    /// </summary>
    public SessionCipher DeriveSessionCipher(string remotePublicKeySpkiBase64, string sessionId)
    {
        var remote = Convert.FromBase64String(remotePublicKeySpkiBase64);
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(remote, out _);

        var shared = _ecdh.DeriveRawSecretAgreement(peer.PublicKey);
        try
        {
            var salt = Encoding.UTF8.GetBytes(sessionId);
            var info = Encoding.UTF8.GetBytes("veltevio-e2e-aes256gcm-v1");
            var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, info);
            try
            {
                return new SessionCipher(aesKey);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(aesKey);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    public void Dispose() => _ecdh.Dispose();
}

/// <summary>
/// AES-256-GCM per payload logici (nonce 12, tag 16). Tutti i segmenti portano la propria coppia nonce/tag.
/// </summary>
public sealed class SessionCipher : IDisposable
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;
    /// <summary>
    /// Each direction has its own AesGcm and its own lock, so encryption and decryption only wait
    /// on each other during Dispose.
    /// </summary>
    private readonly AesGcm _encryptAes;
    private readonly AesGcm _decryptAes;
    private readonly object _encLock = new();
    private readonly object _decLock = new();

    /// <summary>Tag degli ultimi nonce in uscita: scarta i pacchetti P2P riflessi verso il mittente.</summary>
    private const int SentNonceRingSize = 128;

    /// <summary>Nonce già consegnati: scarta replay immediati (datagrammi identici).</summary>
    private const int SeenNonceRingSize = 256;

    private readonly ulong[] _sentP2pNonceTags = new ulong[SentNonceRingSize];
    private readonly ulong[] _seenInboundP2pNonceTags = new ulong[SeenNonceRingSize];
    private readonly object _sentRingLock = new();
    private int _sentRingCursor;
    private int _seenRingCursor;

    /// <summary>
    /// Checked before each lock and again inside it, so Dispose cannot release the AesGcm instances
    /// in the middle of an operation.
    /// </summary>
    private volatile bool _disposed;

    public SessionCipher(byte[] key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("La chiave di sessione AES-256 deve essere di 32 byte.", nameof(key));
        }

        _key = (byte[])key.Clone();
        _encryptAes = new AesGcm(_key, TagSize);
        _decryptAes = new AesGcm(_key, TagSize);
    }

    /// <summary>
    /// The random nonce and 16-byte tag come before ciphertext of the plaintext's length, so a
    /// 100-byte payload becomes 128 bytes; the channel string is associated data, and Decrypt must
    /// get the same one.
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext, string associatedChannel)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var packetMeta = new byte[NonceSize + TagSize];
        Span<byte> nonce = packetMeta.AsSpan(0, NonceSize);
        Span<byte> tag = packetMeta.AsSpan(NonceSize, TagSize);

        var combined = new byte[NonceSize + TagSize + plaintext.Length];
        Span<byte> outBuf = combined.AsSpan(NonceSize + TagSize);

        RandomNumberGenerator.Fill(nonce);

        var aad = Encoding.UTF8.GetBytes(associatedChannel);

        lock (_encLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _encryptAes.Encrypt(nonce, plaintext, outBuf, tag, aad);
        }

        // The tag is only filled in by Encrypt, so the nonce and tag header is copied in last.
        packetMeta.AsSpan().CopyTo(combined);
        return combined;
    }

    public byte[] Decrypt(ReadOnlySpan<byte> packet, string associatedChannel)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Under 28 bytes there is no room for nonce and tag; a wrong key, a wrong channel or an
        // altered byte instead makes AesGcm throw CryptographicException.
        if (packet.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Pacchetto cifrato Veltevio troppo corto o corrotto.");
        }

        var nonce = packet[..NonceSize];
        var tag = packet.Slice(NonceSize, TagSize);
        var cipher = packet[(NonceSize + TagSize)..];
        var plain = new byte[cipher.Length];
        var aad = Encoding.UTF8.GetBytes(associatedChannel);

        lock (_decLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _decryptAes.Decrypt(nonce, cipher, tag, plain, aad);
        }

        return plain;
    }

    /// <summary>AAD fissa per datagrammi P2P (nessun canale string header).</summary>
    private static readonly byte[] P2pAadBytes = Encoding.ASCII.GetBytes("veltevio-p2p-udp-v1");

    /// <summary>
    /// Folds the 12-byte nonce into 64 bits: the first 8 bytes are XORed with the last 4 repeated
    /// in both halves, then with a fixed constant. Zero becomes 1, so empty ring slots, which hold
    /// 0, never match.
    /// </summary>
    private static ulong ComputeNonceTag(ReadOnlySpan<byte> nonce)
    {
        var lo = BinaryPrimitives.ReadUInt64LittleEndian(nonce[..8]);
        var hi = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(8, 4));
        var sum = lo ^ (((ulong)hi << 32) | hi);
        sum ^= 0x9E3779B97F4A7C15UL;
        return sum == 0 ? 1UL : sum;
    }

    public byte[] EncryptP2pPacket(ReadOnlySpan<byte> plaintext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var packetMeta = new byte[NonceSize + TagSize];
        Span<byte> nonce = packetMeta.AsSpan(0, NonceSize);
        Span<byte> tag = packetMeta.AsSpan(NonceSize, TagSize);

        var combined = new byte[NonceSize + TagSize + plaintext.Length];
        Span<byte> outBuf = combined.AsSpan(NonceSize + TagSize);

        RandomNumberGenerator.Fill(nonce);

        // With 128 slots the cursor wraps after 128 sends, so only the most recent 128 outgoing
        // nonces are recognised as reflections.
        var tag64 = ComputeNonceTag(nonce);
        lock (_sentRingLock)
        {
            _sentP2pNonceTags[_sentRingCursor] = tag64;
            _sentRingCursor = (_sentRingCursor + 1) % SentNonceRingSize;
        }

        lock (_encLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _encryptAes.Encrypt(nonce, plaintext, outBuf, tag, P2pAadBytes);
        }

        packetMeta.AsSpan().CopyTo(combined);
        return combined;
    }

    public bool TryDecryptP2pPacket(ReadOnlySpan<byte> packet, out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();
        // Returns false rather than throwing in every failure case: disposed, short packet, a
        // nonce this side sent, one already delivered, or failed authentication.
        if (_disposed || packet.Length < NonceSize + TagSize)
        {
            return false;
        }

        try
        {
            var nonce = packet[..NonceSize];
            var tag64 = ComputeNonceTag(nonce);
            lock (_sentRingLock)
            {
                for (var si = 0; si < SentNonceRingSize; si++)
                {
                    if (_sentP2pNonceTags[si] == tag64)
                    {
                        return false;
                    }
                }
            }

            var tag = packet.Slice(NonceSize, TagSize);
            var cipher = packet[(NonceSize + TagSize)..];
            var pl = new byte[cipher.Length];

            lock (_decLock)
            {
                if (_disposed)
                {
                    return false;
                }

                for (var i = 0; i < SeenNonceRingSize; i++)
                {
                    if (_seenInboundP2pNonceTags[i] == tag64)
                    {
                        return false;
                    }
                }

                _decryptAes.Decrypt(nonce, cipher, tag, pl, P2pAadBytes);
                // Marked seen only after authentication succeeds, so forged packets cannot push
                // genuine tags out of the 256-slot ring.
                _seenInboundP2pNonceTags[_seenRingCursor] = tag64;
                _seenRingCursor = (_seenRingCursor + 1) % SeenNonceRingSize;
            }

            plaintext = pl;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string EncryptToBase64(ReadOnlySpan<byte> plaintext, string associatedChannel)
    {
        return Convert.ToBase64String(Encrypt(plaintext, associatedChannel));
    }

    public byte[] DecryptFromBase64(string packetBase64, string associatedChannel)
    {
        return Decrypt(Convert.FromBase64String(packetBase64), associatedChannel);
    }

    /// <summary>
    /// Takes both locks so no operation is running, then releases the AesGcm instances and zeroes
    /// the key once; later calls throw or return false.
    /// </summary>
    public void Dispose()
    {
        lock (_encLock)
        {
            lock (_decLock)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _encryptAes.Dispose();
                    _decryptAes.Dispose();
                    CryptographicOperations.ZeroMemory(_key);
                }
            }
        }
    }
}
