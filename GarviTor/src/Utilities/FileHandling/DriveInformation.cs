/*
 * Lists the logical drive roots on USB disks by following WMI associations from Win32_DiskDrive
 * entries with a USB interface, through Win32_DiskPartition, to Win32_LogicalDisk, returning each
 * disk's Name with a backslash appended, e.g. E:\.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace GarviTor.Utilities.FileHandling
{
    public static class DriveInformation
    {
        public static List<string> GetUsbDevices()
        {
            var usbDriveLetters = new List<string>();
            using var usbDriveSearcher = new ManagementObjectSearcher("select * from Win32_DiskDrive WHERE InterfaceType='USB'");
            using var usbDrives = usbDriveSearcher.Get();
            var usbDriveCollection = usbDrives.Cast<ManagementObject>();
            if (usbDriveCollection == null)
            {
                return usbDriveLetters;
            }
            var partitionCollection = usbDriveCollection.SelectMany(usbDrive => usbDrive.GetRelated("Win32_DiskPartition").Cast<ManagementObject>());
            if (partitionCollection == null)
            {
                return usbDriveLetters;
            }
            // ToList forces the whole lazy WMI query to run here, while the searcher and its
            // results are still undisposed.
            partitionCollection.SelectMany(partition => partition.GetRelated("Win32_LogicalDisk").Cast<ManagementObject>()).ToList().ForEach(logicalDisk =>
            {
                string letter = string.Format("{0}\\", logicalDisk["Name"]);
                usbDriveLetters.Add(letter);
            });
            return usbDriveLetters;
        }
    }
}
