/*
 * Reads hardware and operating-system properties through WMI. Each public getter pairs one
 * property with one WMI class and returns the result as a string. getWmiValue returns the first
 * non-empty value among the query's instances, or "" when there is none, and lets query exceptions
 * reach the caller. getWmiValueSum adds a numeric property across all instances and returns
 * "unknow" on any failure.
 */
using System.Management;

namespace CloudConnect.Win32
{
    public class WmiHandler
    {
        static string getWmiValue(string item, string cate)
        {
        	string ret = "";
			// The query is built as "SELECT item FROM cate" in the default namespace. Every
			// returned object, the collection and the searcher are disposed.
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + item + " FROM " + cate))
			using (ManagementObjectCollection queryObjects = searcher.Get())
			foreach(System.Management.ManagementObject queryObject in queryObjects)
			using (queryObject)
			{
				// a property the machine leaves empty is null: ""
				ret =  System.Convert.ToString(queryObject[item]);
				// Convert.ToString turns a null property into "", so the loop stops at the first
				// instance with a value. For example, if the first CD drive has an empty caption
				// and the second has one, the second drive's caption is returned.
				if(ret.Length>0) break;
			}
			return ret; 
		}
        
		static string getWmiValueSum(string item, string cate)
		{
			try
			{
				// Queries every property of the class in root\CIMV2 but adds up only the named
				// one.
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " +cate))
				using (ManagementObjectCollection objs = searcher.Get())
				{
					long ret = 0;
					foreach (System.Management.ManagementObject obj in objs)
					using (obj)
					{
						// A missing or non-numeric value throws and makes the whole result
						// "unknow". For example, two modules of 8589934592 bytes give
						// "17179869184".
						ret = ret + long.Parse(obj[item].ToString());
					}
					return ret.ToString();
				}
			}
			catch
			{
				return "unknow";
			}
		}
        
        public static string get_CDROMDriveCaption()
        {
            return getWmiValue("Caption",  "Win32_CDROMDrive");
        }
        public static string get_CDROMDriveName()
        {
            return getWmiValue("Name",  "Win32_CDROMDrive");
        }

        public static string getPNPDeviceID()
        {
            return getWmiValue("PNPDeviceID",  "Win32_DiskDrive");
        }
        public static string getProcessorId()
        {
            return getWmiValue("ProcessorId",  "Win32_Processor");
        }

        public static string get_BiosSMBIOSBIOSVersion()
        {
            return getWmiValue("SMBIOSBIOSVersion",  "Win32_BIOS");
        }
        public static string get_BiosSerialNumber()
        {
            return getWmiValue("SerialNumber",  "Win32_BIOS");
        }

        public static string get_ComputerSystemModel()
        {
            return getWmiValue("Model",  "Win32_ComputerSystem");
        }
        public static string get_ComputerSystemManufacturer()
        {
            return getWmiValue("Manufacturer",  "Win32_ComputerSystem");
        }
        public static string get_ComputerSystemTotalPhysicalMemory()
        {
            return getWmiValue("TotalPhysicalMemory",  "Win32_ComputerSystem");
        }

        public static string get_ComputerSystemProductIdentifyingNumber()
        {
            return getWmiValue("IdentifyingNumber",  "Win32_ComputerSystemProduct");
        }
        public static string get_ComputerSystemProductName()
        {
            return getWmiValue("Name",  "Win32_ComputerSystemProduct");
        }
        public static string get_ComputerSystemProductUUID()
        {
            return getWmiValue("UUID",  "Win32_ComputerSystemProduct");
        }

        public static string get_DiskDriveCaption()
        {
            return getWmiValue("Caption",  "Win32_DiskDrive");
        }
        public static string get_DiskDriveModel()
        {
            return getWmiValue("Model",  "Win32_DiskDrive");
        }
        public static string get_DiskDriveSize()
        {
            return getWmiValue("Size",  "Win32_DiskDrive");
        }
        public static string get_OperatingSystemCaption()
        {
            return getWmiValue("Caption",  "Win32_OperatingSystem");
        }

        /// <summary>
        /// The installed memory is the total of all modules' Capacity values, not a single
        /// instance's value.
        /// </summary>
        public static string get_PhysicalMemoryCapacity()
        {
            return getWmiValueSum("Capacity",  "Win32_PhysicalMemory");
        }
        public static string get_PhysicalMemoryDeviceLocator()
        {
            return getWmiValue("DeviceLocator",  "Win32_PhysicalMemory");
        }

        public static string get_ProcessorName()
        {
            return getWmiValue("Name",  "Win32_Processor");
        }
    }
}
