/*
 * Exception that stores the disk string passed to its constructor and exposes it as Disk.
 */
using System;

namespace LantaDor.Mods
{
    class DiskOutOfMemoryException : Exception
    {
        public string Disk { get; }

        public DiskOutOfMemoryException(string disk)
        {
            this.Disk = disk;
        }
    }
}
