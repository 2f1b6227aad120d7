// Stand-in for Microsoft.Phone.Info.DeviceExtendedProperties (the phone's device properties), which
// MonoGame does not ship. The memory figures are this process's own.
using System;
using System.Diagnostics;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            Process process = Process.GetCurrentProcess();
            switch (propertyName)
            {
                case "DeviceTotalMemory":
                    propertyValue = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                    return true;
                case "ApplicationCurrentMemoryUsage":
                    propertyValue = process.WorkingSet64;
                    return true;
                case "ApplicationPeakMemoryUsage":
                    propertyValue = process.PeakWorkingSet64;
                    return true;
            }
            propertyValue = null;
            return false;
        }
    }
}
