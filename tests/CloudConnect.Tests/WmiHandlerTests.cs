/*
 * Checks that each WmiHandler getter reads its WMI class and property from an XML file whose path
 * is given by the WMI_DATA_FILE environment variable. The cases cover empty and repeated elements,
 * a missing property and an unparseable capacity.
 */
using System;
using System.IO;
using CloudConnect.Win32;
using Xunit;

namespace CloudConnect.Tests
{
    public class WmiHandlerTests
    {
        [Fact]
        public void GettersReadTheirClassAndProperty()
        {
            string file = Path.GetTempFileName();
            try
            {
                Environment.SetEnvironmentVariable("WMI_DATA_FILE", file);
                File.WriteAllText(file,
                    "<wmi><Win32_Processor Name='' ProcessorId='BFEBFBFF000906EA'/><Win32_Processor Name='Test CPU' ProcessorId='2'/>"
                    + "<Win32_BIOS SMBIOSBIOSVersion='1.2.3' SerialNumber='SN-1'/><Win32_ComputerSystem Manufacturer='Maker' Model='M-1'/>"
                    + "<Win32_DiskDrive Caption='Disk' Size='512110190592'/><Win32_ComputerSystemProduct Name='P-1'/>"
                    + "<Win32_PhysicalMemory Capacity='8589934592' DeviceLocator='DIMM0'/><Win32_PhysicalMemory Capacity='4294967296' DeviceLocator='DIMM1'/></wmi>");

                // The name comes from the second processor, past the first one's empty Name, while
                // the id below comes from the first.
                Assert.Equal("Test CPU", WmiHandler.get_ProcessorName());
                Assert.Equal("BFEBFBFF000906EA", WmiHandler.getProcessorId());
                Assert.Equal("SN-1", WmiHandler.get_BiosSerialNumber());
                Assert.Equal("Maker", WmiHandler.get_ComputerSystemManufacturer());
                Assert.Equal("M-1", WmiHandler.get_ComputerSystemModel());
                Assert.Equal("512110190592", WmiHandler.get_DiskDriveSize());
                Assert.Equal("DIMM0", WmiHandler.get_PhysicalMemoryDeviceLocator());
                // Capacities of both modules are summed: 8589934592 + 4294967296 = 12884901888.
                Assert.Equal("12884901888", WmiHandler.get_PhysicalMemoryCapacity());
                // a property the machine leaves empty (null), as a virtual machine's serial number
                Assert.Equal("", WmiHandler.get_ComputerSystemProductIdentifyingNumber());

                // One non-numeric capacity makes the whole result unknow instead of a partial sum.
                File.WriteAllText(file, "<wmi><Win32_PhysicalMemory Capacity='8589934592'/><Win32_PhysicalMemory Capacity='n/a'/></wmi>");
                Assert.Equal("unknow", WmiHandler.get_PhysicalMemoryCapacity());
            }
            finally
            {
                // Cleared in finally even on failure, since the variable is process-wide and would
                // send later tests to a deleted file.
                Environment.SetEnvironmentVariable("WMI_DATA_FILE", null);
                File.Delete(file);
            }
        }
    }
}
