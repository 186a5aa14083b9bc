/*
 * Checks the sector trailer bytes that MifareClassicUtil and MifarePlusUtil build from keys, block
 * and trailer access conditions, a general-purpose byte and, for MIFARE Plus, per-group
 * plain-communication flags. It also reads those flags back with GetPlainCommunicationAllowed.
 * Expected trailers are written as grouped hex strings that follow the byte layout.
 */
using System.Linq;
using ChipEncoding.Cards;
using ChipEncoding.Cards.MifareClassic;
using ChipEncoding.Cards.MifarePlus;
using Xunit;

namespace ChipEncoding.Tests
{
    public class SectorTrailerTests
    {
        [Fact]
        public void MifareClassicDefaultConfigurationGivesTransportTrailer()
        {
            // A default configuration gives keys of six 0xFF bytes, access bits FF0780 and
            // general-purpose byte 00.
            var trailer = MifareClassicUtil.GetSectorTrailerData(new MifareClassicUtil.SectorAccessConfiguration());

            Assert.Equal(Util.HexStringToByteArray("FFFFFFFFFFFF FF0780 00 FFFFFFFFFFFF"), trailer);
        }

        [Fact]
        public void MifareClassicBothFormsPackKeysAccessBitsAndGeneralPurposeByte()
        {
            var keyA = Util.HexStringToByteArray("A0A1A2A3A4A5");
            var keyB = Util.HexStringToByteArray("B0B1B2B3B4B5");
            var configuration = new MifareClassicUtil.SectorAccessConfiguration
            {
                KeyA = keyA,
                KeyB = keyB,
                TrailerAccessCondition = MifareUtil.TrailerAccessCondition.KEYA_WRITE_B_ACCESSBITS_READ_AB_WRITE_B_KEYB_WRITE_B,
                GeneralPurposeByte = 0x69
            };
            // The three data blocks get the same condition, so the configuration form and the
            // parameter form below must produce identical bytes.
            for (var i = 0; i < 3; i++)
            {
                configuration.BlockAccessConditions[i] = MifareUtil.BlockAccessCondition.READ_AB_WRITE_B;
            }
            var expected = Util.HexStringToByteArray("A0A1A2A3A4A5 787788 69 B0B1B2B3B4B5");

            Assert.Equal(expected, MifareClassicUtil.GetSectorTrailerData(configuration));
            Assert.Equal(expected, MifareClassicUtil.GetSectorTrailerData(keyA, keyB,
                MifareUtil.BlockAccessCondition.READ_AB_WRITE_B, MifareUtil.BlockAccessCondition.READ_AB_WRITE_B, MifareUtil.BlockAccessCondition.READ_AB_WRITE_B,
                MifareUtil.TrailerAccessCondition.KEYA_WRITE_B_ACCESSBITS_READ_AB_WRITE_B_KEYB_WRITE_B, 0x69));
        }

        [Fact]
        public void MifareClassicEachBlockGetsItsOwnAccessBits()
        {
            // C1 C2 C3 of block 0 = 1 0 0, block 1 = 0 1 0, block 2 = 0 0 1, trailer = 1 1 1
            var trailer = MifareClassicUtil.GetSectorTrailerData(new byte[6], new byte[6],
                MifareUtil.BlockAccessCondition.READ_AB_WRITE_B, MifareUtil.BlockAccessCondition.READ_AB, MifareUtil.BlockAccessCondition.READ_AB_DECREMENT_AB,
                MifareUtil.TrailerAccessCondition.KEYA_NEVER_ACCESSBITS_READ_AB_KEYB_NEVER_ALL_BITS_SET, 0x00);

            // The access bytes are ~C2|~C1, C1|~C3 and C3|C2 as high|low nibbles, with bit n for
            // block n: C1 = 1001, C2 = 1010 and C3 = 1100 give 0x56, 0x93, 0xCA.
            Assert.Equal(new byte[] { 0x56, 0x93, 0xCA }, trailer.Skip(6).Take(3));
        }

        [Fact]
        public void MifarePlusDefaultConfigurationAllowsPlainCommunication()
        {
            var trailer = MifarePlusUtil.GetSectorTrailerData(new MifarePlusUtil.SectorAccessConfiguration());

            // The MIFARE Plus layout inserts a flag byte after the first five bytes; by default it
            // is 0x0F and allows plain communication for all four groups.
            Assert.Equal(Util.HexStringToByteArray("0000000000 0F FF0780 00 000000000000"), trailer);
            for (var group = 0; group < 4; group++)
            {
                Assert.True(MifarePlusUtil.GetPlainCommunicationAllowed(trailer, group));
            }
        }

        [Fact]
        public void MifarePlusPlainCommunicationFlagsReadBackPerGroup()
        {
            // The four booleans are the flags for groups 0 to 3.
            var trailer = MifarePlusUtil.GetSectorTrailerData(
                MifareUtil.BlockAccessCondition.READ_AB_WRITE_B, MifareUtil.BlockAccessCondition.READ_AB_WRITE_B, MifareUtil.BlockAccessCondition.READ_AB_WRITE_B,
                MifareUtil.TrailerAccessCondition.KEYA_WRITE_B_ACCESSBITS_READ_AB_WRITE_B_KEYB_WRITE_B, 0x42, true, false, true, false);

            // 0xA5 has low nibble 0101, so groups 0 and 2 are allowed, with the complement 1010 in
            // the high nibble.
            Assert.Equal(Util.HexStringToByteArray("0000000000 A5 787788 42 000000000000"), trailer);
            Assert.True(MifarePlusUtil.GetPlainCommunicationAllowed(trailer, 0));
            Assert.False(MifarePlusUtil.GetPlainCommunicationAllowed(trailer, 1));
            Assert.True(MifarePlusUtil.GetPlainCommunicationAllowed(trailer, 2));
            Assert.False(MifarePlusUtil.GetPlainCommunicationAllowed(trailer, 3));
        }
    }
}
