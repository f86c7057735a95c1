/*
 * Builds a RawHWID from four WMI queries (processor, system product, disk drives, BIOS) by
 * concatenating selected property values into strings. Every query reuses the single static
 * ManagementObjectSearcher by replacing its Query before calling Get, so these methods must not
 * run at the same time. Each property read has its own try, so an unreadable property adds nothing
 * while the others are still appended, and a null value adds an empty string. Disks yield one
 * string each, while processor, product and BIOS values are concatenated across all returned
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;

namespace LantaDor
{
    static class HwidService
    {
        /// <summary>
        /// A single shared searcher: each method overwrites Query, so Get returns results for
        /// whichever query was set last.
        /// </summary>
        static ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher();
        public static RawHWID GenerateHwid()
        {
            return new RawHWID
            {
                CpuIdentifier = GetCpuIdentifier(),
                ProductIdentifier = GetSystemProductIdentifier(),
                HddIdentifier = GetHddIdentifier(),
                BiosIdentifier = GetBiosIdentifier()
            };
        }

        static string GetCpuIdentifier()
        {
            // Name, ProcessorId, UniqueId, Revision and Caption are appended in that order.
            // RawHWID.ToHWID hashes the concatenation, so changing the order or the set of
            // properties changes the resulting Guid.
            objectSearcher.Query = new ObjectQuery("SELECT Caption, MaxClockSpeed, Name, ProcessorId, Revision, UniqueId FROM Win32_Processor");
            // The using declaration disposes the result collection when the method returns.
            using var results = objectSearcher.Get();
            var sb = new StringBuilder();
            // With no instances the result is an empty string.
            if (results.Count != 0)
            {
                foreach (ManagementObject result in results)
                {
                    try
                    {
                        sb.Append(result["Name"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["ProcessorId"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["UniqueId"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Revision"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Caption"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                }
            }
            return sb.ToString();
        }
    
        static string GetSystemProductIdentifier()
        {
            // Name, UUID, Vendor and IdentifyingNumber are appended with no separator, so "AB"
            // followed by "C" and "A" followed by "BC" give the same string.
            objectSearcher.Query = new ObjectQuery("SELECT IdentifyingNumber, Name, UUID, Vendor FROM Win32_ComputerSystemProduct");
            using var results = objectSearcher.Get();
            var sb = new StringBuilder();
            if (results.Count != 0)
            {
                foreach (ManagementObject result in results)
                {
                    try
                    {
                        sb.Append(result["Name"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["UUID"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Vendor"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["IdentifyingNumber"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one string per disk, built from Model, SerialNumber, Caption, Size and
        /// Signature. The array follows WMI's enumeration order and is empty when no disks are
        /// returned.
        /// </summary>
        static string[] GetHddIdentifier()
        {
            objectSearcher.Query = new ObjectQuery("SELECT Caption, FirmwareRevision, Model, SerialNumber, Signature, Size FROM Win32_DiskDrive");
            using var results = objectSearcher.Get();
            List<string> ids = new List<string>();
            if (results.Count != 0)
            {
                foreach (ManagementObject result in results)
                {
                    var sb = new StringBuilder();
                    try
                    {
                        sb.Append(result["Model"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["SerialNumber"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Caption"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Size"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Signature"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    // Added even when every property failed, so each disk still yields an entry,
                    // possibly an empty one.
                    ids.Add(sb.ToString());
                }
            }
            return ids.ToArray();
        }

        static string GetBiosIdentifier()
        {
            // The append order is the characteristic codes, then SMBIOSBIOSVersion, SerialNumber,
            // ReleaseDate, Version, IdentificationCode and Caption.
            objectSearcher.Query = new ObjectQuery("SELECT BiosCharacteristics, Caption, IdentificationCode, ReleaseDate, SerialNumber, SMBIOSBIOSVersion, Version FROM Win32_BIOS");
            using var results = objectSearcher.Get();
            var sb = new StringBuilder();
            if (results.Count != 0)
            {
                foreach (ManagementObject result in results)
                {
                    try
                    {
                        // Each code in the ushort array is appended as decimal digits with no
                        // separator. If the array is null, the foreach throws and only this part
                        // is skipped.
                        foreach (ushort characteristic in ((ushort[])result["BiosCharacteristics"]))
                        {
                            sb.Append(characteristic.ToString());
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["SMBIOSBIOSVersion"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["SerialNumber"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["ReleaseDate"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Version"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["IdentificationCode"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        sb.Append(result["Caption"]?.ToString() ?? "");
                    }
                    catch
                    {
                    }
                }
            }
            return sb.ToString();
        }
    }
}
