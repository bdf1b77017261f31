using System;
using System.IO;
using SyreLix;
using WELBENIX;
using Xunit;

namespace SyreLix.Tests
{
    /// <summary>
    /// The ED4 settings are stored in one file per device, so these tests share it and remove it.
    /// </summary>
    public class DevicePanelSettingsED4Tests : IDisposable
    {
        /// <summary>
        /// This must name the same per-device file that XmlRead and XmlWrite use, or old values
        /// would leak between tests.
        /// </summary>
        private readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyreLix", "ED4", new ED4().ToString() + ".xml");

        public DevicePanelSettingsED4Tests()
        {
            // Each test starts with nothing stored, so XmlRead falls back to the defaults.
            File.Delete(settingsFile);
        }

        public void Dispose()
        {
            File.Delete(settingsFile);
        }

        [Fact]
        public void XmlReadWithNothingStoredGivesTheDefaults()
        {
            DevicePanelSettingsED4 settings = DevicePanelSettingsED4.XmlRead(new ED4());

            Assert.NotNull(settings);
            Assert.Equal(500u, settings.DialMaxValue);
            Assert.True(settings.ShowDial);
        }

        [Fact]
        public void XmlWriteThenXmlReadKeepsTheValues()
        {
            ED4 ed4 = new ED4();
            DevicePanelSettingsED4 settings = DevicePanelSettingsED4.XmlRead(ed4);
            settings.EncodersType2 = ED4.EncoderType.PWM;
            settings.CounterMode1 = QuadratureMode.StepDirection;
            settings.EncoderCountUpdateMethod = UpdateMethod.Relative;
            settings.DialMaxValue = 2000;
            settings.ShowIO = false;
            settings.FirmwareDownloadPath = "/tmp/firmware.hex";
            // These values cover a large integer, a negative one and fractions, so the round trip
            // has to keep sign and decimals.
            settings.PresetValue1 = 100000;
            settings.LowValueSetpoint2 = -250;
            settings.HighValueDisplayLimit1 = 99.5;
            settings.ScaleFactor2 = 0.0254;

            Assert.True(settings.XmlWrite(ed4));
            DevicePanelSettingsED4 read = DevicePanelSettingsED4.XmlRead(ed4);

            Assert.Equal(ED4.EncoderType.PWM, read.EncodersType2);
            Assert.Equal(QuadratureMode.StepDirection, read.CounterMode1);
            Assert.Equal(UpdateMethod.Relative, read.EncoderCountUpdateMethod);
            Assert.Equal(2000u, read.DialMaxValue);
            Assert.False(read.ShowIO);
            Assert.Equal("/tmp/firmware.hex", read.FirmwareDownloadPath);
            Assert.Equal(100000, read.PresetValue1);
            Assert.Equal(-250, read.LowValueSetpoint2);
            Assert.Equal(99.5, read.HighValueDisplayLimit1);
            Assert.Equal(0.0254, read.ScaleFactor2);
            // MotorJogRate and ShowDial were never set, so the round trip must keep their
            // defaults.
            Assert.Equal(1000, read.MotorJogRate);
            Assert.True(read.ShowDial);
        }

        [Fact]
        public void XmlReadOfAFileThatIsNotXmlGivesTheDefaults()
        {
            // The directory may not exist yet, because only the file is ever removed.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            File.WriteAllText(settingsFile, "not xml");

            DevicePanelSettingsED4 settings = DevicePanelSettingsED4.XmlRead(new ED4());

            Assert.NotNull(settings);
            Assert.Equal(500u, settings.DialMaxValue);
        }
    }
}
