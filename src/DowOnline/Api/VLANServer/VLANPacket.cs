/*
 * Defines the datagram layout used with the relay and converts it to and from bytes. The 13-byte
 * header is one kind byte, then source IP (4), source port (2), destination IP (4) and destination
 * port (2), all little-endian, and any payload follows it. ToBytes and Parse use the same offsets,
 * so a packet survives a round trip, except that an empty payload comes back as null.
 */
using System;
using System.Buffers.Binary;

namespace DowOnline.Api.VLANServer
{
    public enum VLANPacketKind : byte
    {
        /// <summary>
        /// Kind travels as one byte numbered by member order from 0 to 3, so reordering the members
        /// changes the wire values.
        /// </summary>
        Ping,
        Data,
        AntiBlock,
        Disconnect,
    }

    /// <summary>
    /// One datagram between a client and the relay: kind, source virtual IP and port, destination
    /// virtual IP and port, then the payload. Virtual IPs are in IPAddress.Address order.
    /// </summary>
    public class UDPPacketFromServ
    {
        /// <summary>
        /// The header length is 1 + 4 + 2 + 4 + 2 = 13 bytes.
        /// </summary>
        public const int HeaderLength = 13;

        public VLANPacketKind Kind;
        public uint SrcIp;
        public ushort SrcPort;
        public uint DestIp;
        public ushort DestPort;
        /// <summary>Null when the packet carries no payload.</summary>
        public byte[] Data;

        public byte[] ToBytes()
        {
            var length = Data?.Length ?? 0;
            var bytes = new byte[HeaderLength + length];
            bytes[0] = (byte)Kind;
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1), SrcIp);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(5), SrcPort);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(7), DestIp);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(11), DestPort);
            Data?.CopyTo(bytes, HeaderLength);
            return bytes;
        }

        public static UDPPacketFromServ Parse(byte[] bytes)
        {
            // Only the length is checked: an unknown kind byte is cast through unchanged.
            if (bytes.Length < HeaderLength)
                throw new FormatException("VLAN packet shorter than its header");
            return new UDPPacketFromServ
            {
                Kind = (VLANPacketKind)bytes[0],
                SrcIp = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(1)),
                SrcPort = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(5)),
                DestIp = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(7)),
                DestPort = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(11)),
                Data = bytes.Length > HeaderLength ? bytes.AsSpan(HeaderLength).ToArray() : null,
            };
        }
    }

    public class UDPReceivedData
    {
        public UDPPacketFromServ UDPPacketFromServ;
    }
}
