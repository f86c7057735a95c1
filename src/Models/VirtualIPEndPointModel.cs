/*
 * Value-type key for a virtual IPv4 address and port; it is compared, hashed and printed by those
 * two fields.
 */
using System;

namespace LantaDor.Models
{
    public struct VirtualIPEndPointModel : IEquatable<VirtualIPEndPointModel>
    {
        public UInt32 VirtualIp { get; set; }
        public UInt16 Port { get; set; }
        public bool IsBroadcast => VirtualIp == UInt32.MaxValue;

        public VirtualIPEndPointModel(uint virtualIp, ushort port)
        {
            VirtualIp = virtualIp;
            Port = port;
        }

        public override bool Equals(object obj)
        {
            return obj is VirtualIPEndPointModel model && Equals(model);
        }

        public bool Equals(VirtualIPEndPointModel other)
        {
            return VirtualIp == other.VirtualIp &&
                   Port == other.Port;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes both fields so that equal endpoints hash alike, which the dictionary keys
                // in FakeSocketManagerService need.
                return ((-1446868293 * -1521134295) + VirtualIp.GetHashCode()) * -1521134295 + Port.GetHashCode();
            }
        }

        public static bool operator ==(VirtualIPEndPointModel left, VirtualIPEndPointModel right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(VirtualIPEndPointModel left, VirtualIPEndPointModel right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return $"{VirtualIp & 0xFF}.{(VirtualIp >> 8) & 0xFF}.{(VirtualIp >> 0x10) & 0xFF}.{(VirtualIp >> 0x18)}:{Port}";
        }
    }
}
