/*
 * Wraps a relay stream in an authenticated-encryption layer between two peers, each of which also
 * holds a plain local stream. BridgeAsync first runs HandshakeAsync on the relay. It then starts
 * two pumps: one seals local reads into frames sent to the relay, and the other opens relay frames
 * and writes the plaintext to the local stream. Each frame is a 4-byte big-endian length, a
 * 12-byte nonce, the ciphertext and a 16-byte tag. Both ends must pass opposite isPosto values so
 * that one side's send key is the other side's receive key.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace PelnoDex.App.Services;

/// <summary>
/// Tunnel cifrado ponto-a-ponto sobre o relay. Os relays passam a servir apenas
/// encaminhamento — passam a ver bytes cifrados em vez de tráfego claro USBIP.
/// Handshake ECDH P-256 + AES-256-GCM com tags de 16 bytes e nonce aleatório de 96 bits
/// por frame.
/// </summary>
public static class EncryptedTunnel
{
    /// <summary>
    /// MaxFrame limits only the received length; the sender's chunks are at most 64 KiB, so valid
    /// frames stay well below it.
    /// </summary>
    private const int NonceSize = 12, TagSize = 16, MaxFrame = 1 * 1024 * 1024;

    /// <summary>Faz o handshake ECDH, depois bombeia bytes nos dois sentidos com cifra. isPosto define qual chave usa para TX vs RX.</summary>
    public static async Task BridgeAsync(Stream relay, Stream local, bool isPosto, CancellationToken ct)
    {
        // The handshake must finish before the pumps start, since all three use the relay.
        var (txKey, rxKey) = await HandshakeAsync(relay, isPosto, ct);
        using var tx = new AesGcm(txKey, TagSize);
        using var rx = new AesGcm(rxKey, TagSize);
        var t1 = PumpPlainToEncryptedAsync(local, relay, tx, ct);
        var t2 = PumpEncryptedToPlainAsync(relay, local, rx, ct);
        // Returns as soon as either pump ends; the other pump is not awaited here.
        await Task.WhenAny(t1, t2); // termina quando um dos sentidos acabar
    }

    /// <summary>ECDH P-256 → 2 chaves de cifra simétricas (HKDF-SHA256): uma para cada direção, evita colisão de nonce TX vs RX.</summary>
    public static async Task<(byte[]tx, byte[]rx)> HandshakeAsync(Stream relay, bool isPosto, CancellationToken ct)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var myPub = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        var lenBuf = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(lenBuf, myPub.Length);

        // Both sides write their key before reading, so neither waits for the other to speak
        // first.
        await relay.WriteAsync(lenBuf, ct);
        await relay.WriteAsync(myPub, ct);
        await relay.FlushAsync(ct);

        await ReadExactAsync(relay, lenBuf, ct);
        int peerLen = BinaryPrimitives.ReadInt32BigEndian(lenBuf);
        if (peerLen <= 0 || peerLen > 2048) throw new InvalidOperationException("handshake inválido");
        var peerPub = new byte[peerLen];
        await ReadExactAsync(relay, peerPub, ct);

        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerPub, out _);
        var ikm = ecdh.DeriveRawSecretAgreement(peer.PublicKey);

        // The same shared secret with two different info labels yields two independent 32-byte
        // keys, one per direction.
        var keyPostoToOper = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: System.Text.Encoding.ASCII.GetBytes("PelnoDex posto->operar"));
        var keyOperToPosto = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: System.Text.Encoding.ASCII.GetBytes("PelnoDex operar->posto"));
        CryptographicOperations.ZeroMemory(ikm);
        // The posto sends with the posto->operar key, and the operar side receives with that same
        // key, so the two directions pair up.
        return isPosto ? (keyPostoToOper, keyOperToPosto) : (keyOperToPosto, keyPostoToOper);
    }

    /// <summary>
    /// Any exception, including cancellation or a closed relay, ends this pump silently.
    /// </summary>
    private static async Task PumpPlainToEncryptedAsync(Stream local, Stream relay, AesGcm send, CancellationToken ct)
    {
        var plain = new byte[64 * 1024];
        var nonce = new byte[NonceSize];
        var header = new byte[4 + NonceSize];
        try
        {
            int r;
            // A read of 0 means the local stream has closed; each read of 1 to 65536 bytes becomes
            // one frame.
            while ((r = await local.ReadAsync(plain, ct)) > 0)
            {
                RandomNumberGenerator.Fill(nonce);
                var cipher = new byte[r];
                var tag = new byte[TagSize];
                send.Encrypt(nonce, plain.AsSpan(0, r), cipher, tag);
                // For example, 1000 bytes read produce a 16-byte header with length 00 00 03 E8,
                // then 1000 cipher bytes and a 16-byte tag, 1032 bytes in all.
                BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0, 4), r);
                nonce.CopyTo(header.AsSpan(4));
                await relay.WriteAsync(header, ct);
                await relay.WriteAsync(cipher, ct);
                await relay.WriteAsync(tag, ct);
                await relay.FlushAsync(ct);
            }
        }
        catch { }
    }

    private static async Task PumpEncryptedToPlainAsync(Stream relay, Stream local, AesGcm recv, CancellationToken ct)
    {
        var header = new byte[4 + NonceSize];
        var tag = new byte[TagSize];
        try
        {
            while (true)
            {
                // A clean end of stream before a header stops the pump; a stream cut off mid-frame
                // throws EndOfStreamException, which the catch absorbs.
                if (!await TryReadExactAsync(relay, header, ct)) break;
                int len = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(0, 4));
                if (len <= 0 || len > MaxFrame) break; // frame inválido: termina
                var cipher = new byte[len];
                await ReadExactAsync(relay, cipher, ct);
                await ReadExactAsync(relay, tag, ct);
                var plain = new byte[len];
                // A tag mismatch throws and ends the pump, so a tampered frame never reaches the
                // local stream.
                recv.Decrypt(header.AsSpan(4, NonceSize), cipher, tag, plain);
                await local.WriteAsync(plain, ct);
                await local.FlushAsync(ct);
            }
        }
        catch { }
    }

    private static async Task ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        if (!await TryReadExactAsync(s, buf, ct)) throw new EndOfStreamException();
    }

    private static async Task<bool> TryReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int off = 0;
        while (off < buf.Length)
        {
            // ReadAsync may return fewer bytes than requested, so the loop continues until the
            // buffer is full or the stream ends.
            int r = await s.ReadAsync(buf.AsMemory(off), ct);
            if (r == 0) return false;
            off += r;
        }
        return true;
    }
}
