// A stand-in for the ED4's USB HID bootloader device: the device list that holds it.
using System.Collections.Generic;
using HidSharp;

namespace BootloaderStub
{
    /// <summary>
    /// Lists one stand-in bootloader until it launches its application.
    /// </summary>
    public class BootloaderDeviceList : DeviceList
    {
        private readonly BootloaderDevice device = new BootloaderDevice();

        /// <summary>
        /// Makes a new stand-in bootloader, with erased flash, the one device of DeviceList.Local.
        /// </summary>
        public static void Install()
        {
            // DeviceList.Local has only a private setter.
            typeof(DeviceList).GetProperty("Local").SetValue(null, new BootloaderDeviceList(), null);
        }

        public override IEnumerable<Device> GetAllDevices()
        {
            return device.Launched ? new Device[0] : new Device[] { device };
        }

        public override bool AreDriversBeingInstalled
        {
            get { return false; }
        }
    }
}
