using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace MinecraftConnectTool.Services;

/// <summary>
/// A small STUN client (RFC 5389): one Binding Request over UDP, and the mapped address from
/// XOR-MAPPED-ADDRESS, else MAPPED-ADDRESS. IPv4 only.
/// </summary>
public static class StunClient
{
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001, BindingSuccess = 0x0101;
    private const ushort MappedAddress = 0x0001, XorMappedAddress = 0x0020;

    /// <summary>
    /// Asks one server from the given socket. Throws OperationCanceledException when no answer
    /// comes within the timeout.
    /// </summary>
    public static async Task<IPEndPoint> QueryAsync(UdpClient socket, IPEndPoint server, TimeSpan timeout)
    {
        byte[] transactionId = RandomNumberGenerator.GetBytes(12);
        var request = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        transactionId.CopyTo(request, 8);
        await socket.SendAsync(request, server);

        using var cts = new CancellationTokenSource(timeout);
        while (true)
        {
            var answer = await socket.ReceiveAsync(cts.Token);
            // Late answers to an earlier request carry another transaction ID and are skipped.
            var mapped = ParseResponse(answer.Buffer, transactionId);
            if (mapped != null) return mapped;
        }
    }

    /// <summary>The mapped address of a Binding success response to this transaction, else null.</summary>
    public static IPEndPoint? ParseResponse(byte[] message, byte[] transactionId)
    {
        if (message.Length < 20
            || BinaryPrimitives.ReadUInt16BigEndian(message) != BindingSuccess
            || BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(4)) != MagicCookie
            || !message.AsSpan(8, 12).SequenceEqual(transactionId))
            return null;

        IPEndPoint? mapped = null;
        int end = Math.Min(message.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(2)));
        for (int pos = 20; pos + 4 <= end;)
        {
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(pos));
            int length = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(pos + 2));
            if (pos + 4 + length > end) break;
            var value = message.AsSpan(pos + 4, length);
            // Family 0x01 is IPv4: a reserved byte, the family, the port and four address bytes.
            if (length >= 8 && value[1] == 0x01)
            {
                int port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
                uint address = BinaryPrimitives.ReadUInt32BigEndian(value[4..]);
                if (type == XorMappedAddress)
                    return ToEndPoint(address ^ MagicCookie, port ^ (int)(MagicCookie >> 16));
                if (type == MappedAddress)
                    mapped ??= ToEndPoint(address, port);
            }
            // Attributes are padded to a multiple of four bytes.
            pos += 4 + (length + 3) / 4 * 4;
        }
        return mapped;
    }

    private static IPEndPoint ToEndPoint(uint address, int port)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, address);
        return new IPEndPoint(new IPAddress(bytes), port);
    }
}
