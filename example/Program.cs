using System;
using System.IO;
using BootloaderStub;
using SyreLix;
using WELBENIX;

namespace Example
{
    /// <summary>
    /// Does the three jobs on its arguments: a firmware update from a hex file through the HID
    /// bootloader, a text in the device's character set, and the ED4's panel settings.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns 0 only when all three jobs succeed, and 1 on a wrong argument count or any
        /// failure.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example <hex file> <text>");
                return 1;
            }
            // There is no ED4 here: the stand-in bootloader from stubs/ takes its place.
            BootloaderDeviceList.Install();

            // Each job is run into its own variable first, so all three always run; putting the
            // calls straight into the && below would stop at the first failure.
            bool updated = UpdateFirmware(args[0]);
            bool converted = ConvertText(args[1]);
            bool saved = SaveSettings(args[0]);
            return updated && converted && saved ? 0 : 1;
        }

        static bool UpdateFirmware(string hexFile)
        {
            Console.WriteLine("Firmware update from " + hexFile);
            HID_USB hid = new HID_USB();
            try
            {
                // The || stops at the first failing step, so no device is searched for when the
                // hex file does not load.
                if (!Step("LoadHexFile", hid.LoadHexFile(hexFile))
                    || !Step("GetUSBDevices", hid.GetUSBDevices()))
                {
                    return false;
                }
                // Erase yields no result to check here, so it is always printed as ok; a failure
                // only shows up as an exception caught below.
                hid.EraseFlashCommand();
                Step("EraseFlashCommand", true);
                // Program and then verify run only after the erase, in this order; launch follows
                // only when both pass.
                if (!Step("ProgramFlashCommand", hid.ProgramFlashCommand())
                    || !Step("VerifyFlashCommand", hid.VerifyFlashCommand()))
                {
                    return false;
                }
                hid.LaunchApplication();
                return Step("LaunchApplication", true);
            }
            catch (Exception ex)
            {
                // HID_USB carries the first error's text, stack trace included, in the message.
                Console.WriteLine("  failed: " + ex.Message.Split('\n')[0].Trim());
                return false;
            }
        }

        /// <summary>
        /// Passes the result through unchanged, so a step can be printed inside a condition.
        /// </summary>
        static bool Step(string name, bool result)
        {
            Console.WriteLine("  " + name + ": " + (result ? "ok" : "failed"));
            return result;
        }

        static bool ConvertText(string text)
        {
            Console.WriteLine("Text \"" + text + "\" in the device's character set");
            try
            {
                byte[] bytes = ED4ExtendedASCII.GetBytes(text);
                Console.WriteLine("  GetBytes: " + BitConverter.ToString(bytes));
                Console.WriteLine("  GetString: " + ED4ExtendedASCII.GetString(bytes));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("  " + ex.Message);
                return false;
            }
        }

        static bool SaveSettings(string hexFile)
        {
            Console.WriteLine("ED4 panel settings");
            ED4 ed4 = new ED4();
            DevicePanelSettingsED4 settings = DevicePanelSettingsED4.XmlRead(ed4);
            // Storing the full path keeps the saved value independent of the working directory.
            settings.FirmwareDownloadPath = Path.GetFullPath(hexFile);
            bool written = Step("XmlWrite", settings.XmlWrite(ed4));
            // Reads the file back, so this line shows what was actually stored.
            Console.WriteLine("  XmlRead FirmwareDownloadPath: " + DevicePanelSettingsED4.XmlRead(ed4).FirmwareDownloadPath);
            return written;
        }
    }
}
