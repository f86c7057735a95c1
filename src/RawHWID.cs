/*
 * Holds the raw hardware identifier strings and converts them into a Communication.HWID. Each
 * string becomes a Guid made from the first 16 bytes of the SHA-256 of its UTF-16 bytes, and disks
 * map one-to-one to Guids.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LantaDor
{
    public class RawHWID
    {
        public const int CpuTrust = 5;
        public const int ProductTrust = 5;
        public const int HddTrust = 4;
        public const int OsTrust = 3;
        public const int BiosTrust = 3;

        public string CpuIdentifier { get; set; }
        public string ProductIdentifier { get; set; }
        public string[] HddIdentifier { get; set; }
        public string BiosIdentifier { get; set; }

        public override string ToString()
        {
            return $"CPU >> {CpuIdentifier}\nProduct >> {ProductIdentifier}\nHDD >> {string.Join(", ", HddIdentifier)}\nBios >> {BiosIdentifier}";
        }

        public Communication.HWID ToHWID()
        {
            // One hasher is reused for every field in this conversion.
            var hasher = SHA256.Create();
            return new Communication.HWID
            {
                Assembler = StringToGuid(ProductIdentifier, hasher),
                Bios = StringToGuid(BiosIdentifier, hasher),
                Cpu = StringToGuid(CpuIdentifier, hasher),
                Disk = HddIdentifier.Select((x) => StringToGuid(x, hasher)).ToArray()
            };
        }
        Guid StringToGuid(string val, SHA256 hasher)
        {
            // Encoding.Unicode is UTF-16LE. The 32-byte digest is cut to the 16 bytes the Guid
            // constructor needs, so equal strings always give equal Guids.
            return new Guid(hasher.ComputeHash(Encoding.Unicode.GetBytes(val)).Take(16).ToArray());
        }
    }
}
