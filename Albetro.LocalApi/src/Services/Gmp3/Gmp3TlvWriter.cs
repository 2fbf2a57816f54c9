using System;
using System.Collections.Generic;
using System.Buffers.Binary;

namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>
/// GMP-3 TLV (Tag-Length-Value) serileştirme. Length'in ilk baytı: 7-bit form (&lt;=127) veya
/// 0x81/0x82 ile sonraki 1/2 byte uzantılı form.
/// </summary>
public sealed class Gmp3TlvWriter
{
    private readonly List<byte> _buffer = new(64);

    /// <summary>Düz bir alan yazar: tag + len(1, 2 ya da 3) + value.</summary>
    public Gmp3TlvWriter Field(byte[] tag, ReadOnlySpan<byte> value)
    {
        _buffer.AddRange(tag);
        // For example, a 200-byte value gets the length 0x81 0xC8, and a 300-byte value gets 0x82
        // 0x01 0x2C.
        WriteLength(_buffer, value.Length);
        foreach (byte b in value) _buffer.Add(b);
        return this;
    }

    /// <summary>Grup alanı yazar: groupTag + len + (ilgili alt alanlar inşa edilerek).</summary>
    public Gmp3TlvWriter Group(byte[] groupTag, Action<Gmp3TlvWriter> build)
    {
        // The inner fields are built first because the group length must be known before the group
        // tag is written.
        var inner = new Gmp3TlvWriter();
        build(inner);
        byte[] innerBytes = inner.ToArray();
        _buffer.AddRange(groupTag);
        WriteLength(_buffer, innerBytes.Length);
        _buffer.AddRange(innerBytes);
        return this;
    }

    public byte[] ToArray() => _buffer.ToArray();

    /// <summary>
    /// Lengths from 0 to 127 use one byte. Lengths up to 255 take the 0x81 prefix, lengths up to
    /// 65535 take 0x82 plus a big-endian 16-bit value, and anything larger throws.
    /// </summary>
    internal static void WriteLength(List<byte> target, int length)
    {
        if (length <= 127)
        {
            target.Add((byte)length);
        }
        else if (length <= 255)
        {
            target.Add(0x81);
            target.Add((byte)length);
        }
        else if (length <= 65535)
        {
            target.Add(0x82);
            Span<byte> tmp = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(tmp, checked((ushort)length));
            target.Add(tmp[0]);
            target.Add(tmp[1]);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(length), "GMP-3 alan uzunluğu 65535 byte'ı aşamaz.");
        }
    }
}
