/*
 * Holds a virtual IP and a last-received time as public fields.
 */
using Communication;
using System;

namespace LantaDor.Network
{
    public class ServerConnectionManager
    {
        public UInt32 virtualIp;
        public DateTime lastRecieved;
    }
}
