using System.Buffers.Binary;
using System.Text;

namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>
/// One GMP-3 packet: [uint16 BE length][12-byte terminal serial][3-byte message type][body][LRC].
/// The length counts every byte after itself, so the smallest packet (an empty body) is 16 bytes
/// long; the LRC is the XOR of serial, type and body.
/// </summary>
public sealed class Gmp3Frame
{
    public Gmp3Frame(byte[] terminalSerial, byte[] messageType, byte[] body)
    {
        if (terminalSerial.Length != Gmp3Protocol.TerminalSerialLength)
            throw new ArgumentException("GMP-3 terminal seri numarası 12 bayt olmalıdır.", nameof(terminalSerial));
        if (messageType.Length != 3)
            throw new ArgumentException("GMP-3 mesaj tipi 3 bayt olmalıdır.", nameof(messageType));
        TerminalSerial = terminalSerial;
        MessageType = messageType;
        Body = body;
    }

    public byte[] TerminalSerial { get; }
    public byte[] MessageType { get; }
    public byte[] Body { get; }

    public bool IsType(byte[] messageType) => MessageType.AsSpan().SequenceEqual(messageType);

    public byte[] ToBytes()
    {
        var length = Gmp3Protocol.TerminalSerialLength + 3 + Body.Length + 1;
        if (length + 2 > Gmp3Protocol.MaxPacketSize)
            throw new InvalidOperationException($"GMP-3 paketi {Gmp3Protocol.MaxPacketSize} baytı aşamaz.");
        var packet = new byte[2 + length];
        BinaryPrimitives.WriteUInt16BigEndian(packet, (ushort)length);
        TerminalSerial.CopyTo(packet, 2);
        MessageType.CopyTo(packet, 2 + Gmp3Protocol.TerminalSerialLength);
        Body.CopyTo(packet, 2 + Gmp3Protocol.TerminalSerialLength + 3);
        packet[^1] = Gmp3Protocol.Lrc(packet.AsSpan(2, length - 1));
        return packet;
    }

    /// <summary>Parses a whole packet, its 2-byte length prefix included.</summary>
    public static Gmp3Frame Parse(byte[] packet)
    {
        if (packet.Length < 2 + 16 || BinaryPrimitives.ReadUInt16BigEndian(packet) != packet.Length - 2)
            throw new InvalidDataException("GMP-3 paket uzunluğu geçersiz.");
        if (Gmp3Protocol.Lrc(packet.AsSpan(2, packet.Length - 3)) != packet[^1])
            throw new InvalidDataException("GMP-3 paket LRC doğrulaması başarısız.");
        var serial = packet.AsSpan(2, Gmp3Protocol.TerminalSerialLength).ToArray();
        var type = packet.AsSpan(2 + Gmp3Protocol.TerminalSerialLength, 3).ToArray();
        var body = packet.AsSpan(2 + Gmp3Protocol.TerminalSerialLength + 3, packet.Length - (2 + Gmp3Protocol.TerminalSerialLength + 3 + 1)).ToArray();
        return new Gmp3Frame(serial, type, body);
    }

    /// <summary>
    /// The serial is written as ASCII, cut or right-padded with spaces to 12 bytes.
    /// </summary>
    public static byte[] SerialFromText(string terminalSerial)
    {
        var serial = Enumerable.Repeat((byte)' ', Gmp3Protocol.TerminalSerialLength).ToArray();
        var text = Encoding.ASCII.GetBytes(terminalSerial.Trim());
        text.AsSpan(0, Math.Min(text.Length, serial.Length)).CopyTo(serial);
        return serial;
    }
}
