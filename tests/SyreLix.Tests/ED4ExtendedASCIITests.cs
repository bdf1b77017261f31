using System;
using SyreLix;
using Xunit;

namespace SyreLix.Tests
{
    public class ED4ExtendedASCIITests
    {
        [Fact]
        public void GetBytesGivesOneBytePerCharAndGetStringGivesTheTextBack()
        {
            byte[] bytes = ED4ExtendedASCII.GetBytes("a?°µΔ²");

            // Here '?' is a mapped character and not a replacement. The others each take a single
            // byte above 127.
            Assert.Equal(new byte[] { 0x61, 0x3F, 248, 230, 196, 253 }, bytes);
            Assert.Equal("a?°µΔ²", ED4ExtendedASCII.GetString(bytes));
        }

        [Fact]
        public void GetBytesThrowsOnAnUnsupportedChar()
        {
            Exception ex = Assert.Throws<Exception>(() => ED4ExtendedASCII.GetBytes("1€"));

            Assert.Contains("symbol is not supported", ex.Message);
        }

        [Fact]
        public void GetStringDropsUnmappedBytesAndTakesNull()
        {
            // The byte 0x80 has no mapping, so it is dropped rather than replaced.
            Assert.Equal("ab", ED4ExtendedASCII.GetString(new byte[] { 0x61, 0x80, 0x62 }));
            Assert.Equal("", ED4ExtendedASCII.GetString(null));
        }
    }
}
