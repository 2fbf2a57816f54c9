/*
 * Decodes a GMP-3 TLV byte buffer into a tree of nodes. Parse reads a tag, then a length, then
 * that many value bytes, and repeats until the buffer is used up. When the tag matches an entry in
 * GroupTags, Parse calls itself on the value to build child nodes. Find then searches the tree
 * depth-first for the first node with a given tag. A bad length prefix, or a length that runs past
 * the buffer, raises InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;

namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>Ayrıştırılmış tek TLV alanı. Grup alanlarının alt alanları <see cref="Children"/> ile erişilir.</summary>
public sealed record Gmp3TlvNode(byte[] Tag, byte[] Value, IReadOnlyList<Gmp3TlvNode> Children)
{
    /// <summary>
    /// Uppercase hex of the raw tag bytes, for example { 0x5A } gives "5A".
    /// </summary>
    public string TagHex => Convert.ToHexString(Tag);

    /// <summary>
    /// Byte-wise comparison, so the two tags must also have the same length to match.
    /// </summary>
    public bool TagEquals(byte[] other) => Tag.AsSpan().SequenceEqual(other);
}

/// <summary>
/// GMP-3 TLV okuyucu. Bilinen grup etiketlerini bulunca içeriklerini alt alanlar olarak
/// iç içe ayrıştırır; böylece üst düzey yanıt/işlem çözümleyicisi içeriği gezinebilir.
/// </summary>
public static class Gmp3TlvReader
{
    /// <summary>
    /// ReadTag compares only the first two bytes of each entry, so a group tag is always read as a
    /// two-byte tag.
    /// </summary>
    private static readonly byte[][] GroupTags =
    {
        Gmp3Protocol.Tag.TransactionGroup,
        Gmp3Protocol.Tag.PairingGroup,
        Gmp3Protocol.Tag.BankingGroup,
        Gmp3Protocol.Tag.ValidationGroup,
    };

    public static IReadOnlyList<Gmp3TlvNode> Parse(ReadOnlySpan<byte> data)
    {
        var nodes = new List<Gmp3TlvNode>();
        int pos = 0;
        // An empty span returns an empty list. Each pass consumes exactly one tag, one length and
        // one value.
        while (pos < data.Length)
        {
            (byte[] tag, bool isGroup) = ReadTag(data, ref pos);
            int length = ReadLength(data, ref pos);
            // Checked before slicing, so an overrun gives a protocol error instead of a span
            // exception. Example: with 3 bytes left and a length of 5, this throws.
            if (pos + length > data.Length)
                throw new System.IO.InvalidDataException("GMP-3 TLV: alan uzunluğu paket sınırını aşıyor.");
            byte[] value = data.Slice(pos, length).ToArray();
            pos += length;

            // Only group values are parsed again. An error inside a group propagates and aborts
            // the whole parse.
            IReadOnlyList<Gmp3TlvNode> children = isGroup ? Parse(value) : Array.Empty<Gmp3TlvNode>();
            nodes.Add(new Gmp3TlvNode(tag, value, children));
        }
        return nodes;
    }

    /// <summary>
    /// Pre-order search. A matching node is returned before its own children, and a match inside an
    /// earlier node's children wins over a later sibling.
    /// </summary>
    public static Gmp3TlvNode? Find(IReadOnlyList<Gmp3TlvNode> nodes, byte[] tag)
    {
        foreach (var node in nodes)
        {
            if (node.TagEquals(tag)) return node;
            if (node.Children.Count > 0)
            {
                var deep = Find(node.Children, tag);
                if (deep != null) return deep;
            }
        }
        return null;
    }

    private static (byte[] Tag, bool IsGroup) ReadTag(ReadOnlySpan<byte> data, ref int pos)
    {
        // After 0xDF, the tag is two bytes if it matches a group tag. Otherwise it is always three
        // bytes.
        if (data[pos] == 0xDF)
        {
            byte[] two = new[] { data[pos], data[pos + 1] };
            foreach (var groupTag in GroupTags)
            {
                if (two[0] == groupTag[0] && two[1] == groupTag[1])
                {
                    pos += 2;
                    return (two, true);
                }
            }
            byte[] three = new[] { data[pos], data[pos + 1], data[pos + 2] };
            pos += 3;
            return (three, false);
        }
        // Any first byte other than 0xDF is a complete one-byte tag.
        byte[] one = new[] { data[pos] };
        pos += 1;
        return (one, false);
    }

    private static int ReadLength(ReadOnlySpan<byte> data, ref int pos)
    {
        byte b = data[pos++];
        // Short form: the byte itself is the length, from 0 to 127.
        if (b <= 0x7F) return b;
        // Example: 0x81 0xC8 gives 200. This mirrors the forms that Gmp3TlvWriter.WriteLength
        // produces.
        if (b == 0x81) return data[pos++];
        if (b == 0x82)
        {
            // Example: 0x82 0x01 0x2C gives 300.
            ushort len = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(pos, 2));
            pos += 2;
            return len;
        }
        // Any other prefix, such as 0x80 or 0x83, is rejected.
        throw new System.IO.InvalidDataException($"GMP-3 TLV: desteklenmeyen uzunluk öneki 0x{b:X2}.");
    }
}
