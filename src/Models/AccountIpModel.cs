/*
 * Plain mutable data for one account: an id, real and virtual IPv4 addresses held as 32-bit
 * integers, two real ports and a nickname.
 */
using System;

namespace LantaDor.Models
{
    public class AccountIpModel
    {
        public int AccountId { get; set; }
        public UInt32 RealIp { get; set; }
        public UInt16 RealPortByServer { get; set; }
        public UInt16 RealPortByP2P { get; set; }
        public UInt32 VirtualIp { get; set; }
        public string Nickname { get; set; }
    }
}
