/*
 * Checks that RelayFrame carries its header fields and body through Encode and Decode, and that
 * malformed input is refused with RelayProtocolException.
 */
using System.Buffers.Binary;
using System.Text;
using Albetro.Relay;

namespace Albetro.Tests;

public sealed class RelayFrameTests
{
    [Fact]
    public void A_frame_survives_encode_and_decode_with_its_header_and_body()
    {
        // The non-ASCII character makes the body comparison cover multi-byte UTF-8 bytes.
        var body = Encoding.UTF8.GetBytes("{\"ad\":\"Çay\"}");
        var frame = new RelayFrame(
            new RelayHeader { Type = "request", Id = "r1", Method = "GET", Path = "/health/live", LocalBusinessId = Guid.Empty },
            body);

        var decoded = RelayFrame.Decode(frame.Encode());

        Assert.Equal("request", decoded.Header.Type);
        Assert.Equal("r1", decoded.Header.Id);
        Assert.Equal("/health/live", decoded.Header.Path);
        // Status is never set on the encoded header, so it must still be null after decoding.
        Assert.Null(decoded.Header.Status);
        Assert.Equal(body, decoded.Body.ToArray());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1000)]
    [InlineData(RelayFrame.MaxHeaderBytes + 1)]
    public void A_header_length_that_does_not_fit_the_message_is_refused(int headerLength)
    {
        var message = new byte[16];
        // The first four bytes hold the header length in big-endian order. Zero is refused, 1000
        // exceeds the message's 16 bytes, and the last case exceeds MaxHeaderBytes.
        BinaryPrimitives.WriteInt32BigEndian(message, headerLength);

        var failure = Assert.Throws<RelayProtocolException>(() => RelayFrame.Decode(message));
        Assert.Equal("İleti başlığının uzunluğu geçersiz.", failure.Message);
    }

    [Fact]
    public void A_header_without_a_type_is_refused()
    {
        var frame = new RelayFrame(new RelayHeader { Id = "x" });

        // Encode and Decode both run inside the asserted call, so either one may raise the
        // exception.
        Assert.Throws<RelayProtocolException>(() => RelayFrame.Decode(frame.Encode()));
    }
}
