/*
 * Recognises game host packets by a fixed layout and rewrites the IPv4 address inside them. Both
 * methods walk the same offsets, and both require the two bytes after the address to be 224 and
 * 23, which read little-endian give port 6112. TryReplaceIpInHostPacket returns the array
 * unchanged when the layout doesn't fit.
 */
namespace LantaDor.Sniffing.RawSockets;

public class SoulstormHostPacketService
{
    public byte[] TryReplaceIpInHostPacket(byte[] data, uint virtualIp)
    {
        //Also according to https://www.gamefront.com/games/dawn-of-war-soulstorm/file/basic-2-player
        if (data.Length <= 44)
        {
            return data;
        }

        var hostNameLength = data[44];
        if (data.Length <= 48 + hostNameLength * 2)
        {
            return data;
        }

        var unkLength = data[48 + hostNameLength * 2];
        // Both lengths count two-byte units. For example, a name length of 5 and a second length
        // of 3 give ipPos 69+10+6 = 85, so at least 91 bytes are needed, and bytes 89 and 90 must
        // be 224 and 23.
        var ipPos = 69 + hostNameLength * 2 + unkLength * 2;
        if (data.Length >= ipPos + 6 && data[ipPos + 4] == 224 && data[ipPos + 5] == 23) //Port validation just to be sure we got the right 4 bytes
        {
            // Writes the address low byte first into the caller's own array, which is also
            // returned; for example, 0x0A000001 becomes 01 00 00 0A.
            data[ipPos] = (byte)(virtualIp & 0xFF);
            data[ipPos + 1] = (byte)((virtualIp >> 8) & 0xFF);
            data[ipPos + 2] = (byte)((virtualIp >> 16) & 0xFF);
            data[ipPos + 3] = (byte)(virtualIp >> 24);
        }

        return data;
    }

    public bool IsHostPacket(byte[] data)
    {
        if (data.Length <= 44)
        {
            return false;
        }
        var hostNameLength = data[44];
        if (data.Length <= 48 + hostNameLength * 2)
        {
            return false;
        }

        var unkLength = data[48 + hostNameLength * 2];

        var ipPos = 69 + hostNameLength * 2 + unkLength * 2;
        if (data.Length < ipPos + 6 || data[ipPos + 4] != 224 || data[ipPos + 5] != 23) //Port validation just to be sure we got the right 4 bytes
        {
            return false;
        }

        return true;
    }
}
