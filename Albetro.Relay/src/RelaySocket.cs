using System.Net.WebSockets;

namespace Albetro.Relay;

/// <summary>
/// Moves whole relay frames over a WebSocket: one frame is one binary message.
/// </summary>
public static class RelaySocket
{
    private const int ReceiveChunkBytes = 16 * 1024;

    /// <summary>
    /// The lock is shared by every writer of the socket, because a WebSocket refuses a second send
    /// while one is in flight.
    /// </summary>
    public static async Task SendAsync(
        WebSocket socket, SemaphoreSlim sendLock, RelayFrame frame, CancellationToken cancellationToken)
    {
        var message = frame.Encode();
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(message, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>
    /// Returns the next whole message, or null when the peer sent a close. Counts the bytes
    /// actually received, so a message above maxMessageBytes is refused before it is buffered whole.
    /// </summary>
    public static async Task<byte[]?> ReceiveMessageAsync(
        WebSocket socket, int maxMessageBytes, CancellationToken cancellationToken)
    {
        var chunk = new byte[ReceiveChunkBytes];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(chunk.AsMemory(), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            if (result.MessageType != WebSocketMessageType.Binary)
                throw new RelayProtocolException("İleti ikili değil.");
            if (message.Length + result.Count > maxMessageBytes)
                throw new RelayProtocolException("İleti çok büyük.");
            message.Write(chunk, 0, result.Count);
            if (result.EndOfMessage)
                return message.ToArray();
        }
    }
}
