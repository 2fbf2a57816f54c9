/*
 * Sends and receives GMP-3 frames over a stream. Writing serializes a frame, then flushes the
 * stream. Reading takes a 2-byte big-endian length, checks it, reads exactly that many more bytes,
 * and passes the length prefix plus the body to Gmp3Frame.Parse. Gmp3SerialFraming is separate: it
 * adds or strips one STX byte at the start and one ETX byte at the end, and the transport itself
 * does neither.
 */
using System;
using System.IO;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>
/// GMP-3 çerçeve taşıma: bir akış üzerinde ham (STX/ETX sarmalamasız) çerçeve yazar ve okur.
/// Tam çerçeve okunamadan akış biterse <see cref="EndOfStreamException"/> atar.
/// </summary>
public sealed class Gmp3Transport
{
    private readonly Stream _stream;

    public Gmp3Transport(Stream stream)
    {
        // The class has no Dispose, so whoever created the stream must close it.
        _stream = stream;
    }

    public async Task WriteFrameAsync(Gmp3Frame frame, CancellationToken ct)
    {
        byte[] bytes = frame.ToBytes();
        await _stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        // Without the flush, bytes held in a buffered stream may never reach the device while the
        // caller waits for a reply.
        await _stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Tam bir GMP-3 çerçevesi okur (2 baytlık uzunluk önekini takip ederek).</summary>
    public async Task<Gmp3Frame> ReadFrameAsync(CancellationToken ct)
    {
        byte[] header = await ReadExactAsync(2, ct).ConfigureAwait(false);
        // The value counts only the bytes after the prefix. Example: 0x00 0x20 means a 32-byte
        // body and a 34-byte packet.
        ushort length = BinaryPrimitives.ReadUInt16BigEndian(header);
        // Rejects bodies shorter than 16 bytes and packets whose prefix plus body exceeds
        // MaxPacketSize, before any body bytes are read.
        if (length < 16 || length + 2 > Gmp3Protocol.MaxPacketSize) // asgari çerçeve boyutu 16 bayt; çok büyük değerler bozuk bağlantı demektir
            throw new System.IO.InvalidDataException($"GMP-3 taşıma: geçersiz paket uzunluğu {length}.");

        byte[] rest = await ReadExactAsync(length, ct).ConfigureAwait(false);
        var wholePacket = new byte[2 + length];
        Buffer.BlockCopy(header, 0, wholePacket, 0, 2);
        Buffer.BlockCopy(rest, 0, wholePacket, 2, length);
        return Gmp3Frame.Parse(wholePacket);
    }

    private async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        int read = 0;
        // ReadAsync may return fewer bytes than requested, so the loop continues until count bytes
        // have arrived.
        while (read < count)
        {
            int n = await _stream.ReadAsync(buffer.AsMemory(read, count - read), ct).ConfigureAwait(false);
            // A read of zero bytes means the stream has ended.
            if (n == 0) throw new EndOfStreamException("GMP-3 taşıma: karşı taraf bağlantıyı kapattı.");
            read += n;
        }
        return buffer;
    }
}

/// <summary>Seri port üzerindeki GMP-3 çerçeve STX(0x02)...ETX(0x03) sarmalayıcısı.</summary>
public static class Gmp3SerialFraming
{
    public static byte[] Wrap(byte[] packet)
    {
        // Example: a 3-byte packet becomes 5 bytes, with STX first and ETX last.
        var framed = new byte[packet.Length + 2];
        framed[0] = Gmp3Protocol.Stx;
        Buffer.BlockCopy(packet, 0, framed, 1, packet.Length);
        framed[^1] = Gmp3Protocol.Etx;
        return framed;
    }

    public static byte[] Unwrap(ReadOnlySpan<byte> wrapped)
    {
        // At least two bytes are required. Exactly STX followed by ETX unwraps to an empty array.
        if (wrapped.Length < 2 || wrapped[0] != Gmp3Protocol.Stx || wrapped[^1] != Gmp3Protocol.Etx)
            throw new System.IO.InvalidDataException("GMP-3 seri çerçeve STX/ETX beklentisini karşılamıyor.");
        return wrapped[1..^1].ToArray();
    }
}
