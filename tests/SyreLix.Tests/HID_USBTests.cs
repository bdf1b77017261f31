using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BootloaderStub;
using Xunit;

namespace SyreLix.Tests
{
    /// <summary>
    /// Firmware update through HID_USB against the stand-in bootloader. HID_USB's buffers are
    /// static, so these tests stay in one class and run one at a time.
    /// </summary>
    public class HID_USBTests : IDisposable
    {
        private readonly string hexFile = Path.GetTempFileName();

        public HID_USBTests()
        {
            BootloaderDeviceList.Install();
        }

        public void Dispose()
        {
            File.Delete(hexFile);
        }

        /// <summary>
        /// One Intel HEX record with its checksum.
        /// </summary>
        private static string Record(byte type, int address, params byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            return ":" + BitConverter.ToString(bytes).Replace("-", "") + ((byte)-bytes.Sum(b => b)).ToString("X2");
        }

        /// <summary>
        /// An extended address record of the given type and base, data records holding the frame
        /// bytes SOH, EOT and DLE (12 of 16 bytes make two batches), and the end-of-file record.
        /// </summary>
        private HID_USB LoadFirmware(byte baseType = 4, byte baseHigh = 0x00, byte baseLow = 0x01, int records = 12, int length = 16)
        {
            List<string> lines = new List<string> { Record(baseType, 0, baseHigh, baseLow) };
            for (int i = 0; i < records; i++)
            {
                lines.Add(Record(0, i * length, Enumerable.Range(i, length).Select(b => (byte)b).ToArray()));
            }
            lines.Add(Record(1, 0));
            File.WriteAllLines(hexFile, lines);

            HID_USB hid = new HID_USB();
            Assert.True(hid.LoadHexFile(hexFile));
            return hid;
        }

        /// <summary>
        /// A linear base; a segment base, which is the segment times 16; and four 240-byte records,
        /// one batch whose frame passes 1000 bytes.
        /// </summary>
        [Theory]
        [InlineData(4, 0x00, 0x01, 12, 16)]
        [InlineData(2, 0x10, 0x00, 12, 16)]
        [InlineData(4, 0x00, 0x00, 4, 240)]
        public void FirmwareUpdateProgramsVerifiesAndLaunches(byte baseType, byte baseHigh, byte baseLow, int records, int length)
        {
            HID_USB hid = LoadFirmware(baseType, baseHigh, baseLow, records, length);

            Assert.True(hid.GetUSBDevices());
            hid.EraseFlashCommand();
            Assert.True(hid.ProgramFlashCommand());
            Assert.True(hid.VerifyFlashCommand());
            hid.LaunchApplication();

            Assert.False(hid.GetUSBDevices());
        }

        [Fact]
        public void VerifyFlashCommandFailsOnErasedFlash()
        {
            HID_USB hid = LoadFirmware();

            Assert.True(hid.GetUSBDevices());
            hid.EraseFlashCommand();

            Assert.False(hid.VerifyFlashCommand());
        }

        [Fact]
        public void LoadHexFileFailsOnALineWithoutColon()
        {
            File.WriteAllLines(hexFile, new[] { Record(0, 0, 0x12), "0100000012ED" });

            Assert.False(new HID_USB().LoadHexFile(hexFile));
        }

        [Fact]
        public void ProgramFlashCommandThrowsWithoutADevice()
        {
            HID_USB hid = LoadFirmware();

            Assert.Throws<Exception>(() => hid.ProgramFlashCommand());
        }
    }
}
