/*
 * Checks the Util helpers for BCD and date conversion, Wiegand 26 packing, hex strings, byte
 * concatenation, rotation, mirroring, XOR, padding and bit counting. The tests include how each
 * helper treats null, empty, odd-length and out-of-range input.
 */
using System;
using Xunit;

namespace ChipEncoding.Tests
{
    public class UtilTests
    {
        [Fact]
        public void DecimalStringsAndDatesRoundTripThroughBcd()
        {
            // Spaces are dropped and an odd digit count gets a leading zero nibble, so "12 345"
            // becomes 01 23 45, and converting back keeps that zero.
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45 }, Util.Data.DecimalStringToBcd("12 345"));
            Assert.Equal("012345", Util.Data.BcdToDecimalString(new byte[] { 0x01, 0x23, 0x45 }));
            Assert.Equal(12345, Util.Data.BcdToInt(new byte[] { 0x01, 0x23, 0x45 }));
            Assert.Equal(new byte[] { 0x20, 0x24, 0x03, 0x09 }, Util.Data.DateTimeToBcd(new DateTime(2024, 3, 9)));
            // Bytes after the four date bytes are ignored, so the trailing 0x99 does not matter.
            Assert.Equal(new DateTime(2024, 3, 9), Util.Data.BcdToDateTime(new byte[] { 0x20, 0x24, 0x03, 0x09, 0x99 }));
            Assert.Empty(Util.Data.DecimalStringToBcd(null));
        }

        [Fact]
        public void NonDecimalInputIsRefused()
        {
            // Letters, a minus sign and BCD nibbles above 9 throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Util.Data.DecimalStringToBcd("12A4"));
            Assert.Throws<ArgumentException>(() => Util.Data.DecimalStringToBcd("-12"));
            Assert.Throws<ArgumentException>(() => Util.Data.BcdToInt(new byte[] { 0x12, 0x1A }));
            Assert.Throws<ArgumentException>(() => Util.Data.BcdToDateTime(new byte[] { 0x20, 0x24, 0xA3, 0x09 }));
        }

        [Fact]
        public void Wiegand26PacksSiteCodeIdAndParityBits()
        {
            // payload 0x010003: upper half has one set bit (parity into bit 25), lower half two (parity into bit 0)
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x07 }, Util.Data.Wiegand26(3, 1));
            // only one parity bit is set in each: the upper-half one, then the lower-half one
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x02 }, Util.Data.Wiegand26(1, 1));
            // Site code 0 leaves the upper half without set bits, so bit 25 stays clear; the lower
            // half's two bits set bit 0, giving 0x000003 << 1 | 1 = 0x07.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x07 }, Util.Data.Wiegand26(3, 0));
            // payload 0x030001: upper half even, lower half odd, so neither parity bit is set
            Assert.Equal(new byte[] { 0x00, 0x06, 0x00, 0x02 }, Util.Data.Wiegand26(1, 3));
            // ID and site code are cut to 16 and 8 bits
            Assert.Equal(Util.Data.Wiegand26(3, 1), Util.Data.Wiegand26(0x10003, 0x101));
        }

        [Fact]
        public void HexStringsConvertBothWays()
        {
            // Spaces are ignored and an odd digit count is padded in front, so "7FFFF" reads as 07
            // FF FF.
            Assert.Equal(new byte[] { 0x07, 0xFF, 0xFF }, Util.HexStringToByteArray("7F FFF"));
            Assert.Equal(new byte[] { 0x0A, 0xBC }, Util.HexStringToByteArray("0abc"));
            Assert.Empty(Util.HexStringToByteArray(""));
            Assert.Throws<FormatException>(() => Util.HexStringToByteArray("0G"));
            Assert.Equal("0A-BC", Util.ByteArrayToHexString(new byte[] { 0x0A, 0xBC }, "-"));
            // Without a separator argument, the bytes are joined by a space.
            Assert.Equal("0A BC", Util.ByteArrayToHexString(new byte[] { 0x0A, 0xBC }));
        }

        [Fact]
        public void ByteSequencesAreCombinedAndReordered()
        {
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Util.ConcatenateBytes(new byte[] { 1 }, new byte[] { 2, 3 }, new byte[] { 4 }));
            // Positive counts rotate left and negative counts rotate right; counts wrap by the
            // length, so 5 mod 3 = 2 matches a rotation of -1.
            Assert.Equal(new byte[] { 2, 3, 1 }, Util.RotateBytes(new byte[] { 1, 2, 3 }, 1));
            Assert.Equal(new byte[] { 3, 1, 2 }, Util.RotateBytes(new byte[] { 1, 2, 3 }, -1));
            Assert.Equal(new byte[] { 3, 1, 2 }, Util.RotateBytes(new byte[] { 1, 2, 3 }, 5));
            Assert.Empty(Util.RotateBytes(new byte[0], 1));
            Assert.Equal(new byte[] { 3, 2, 1 }, Util.MirrorBytes(new byte[] { 1, 2, 3 }));
            // The shorter array behaves as if zero-padded, so the result has the longer length.
            Assert.Equal(new byte[] { 0xF0, 0x01 }, new byte[] { 0xFF }.XorBytes(new byte[] { 0x0F, 0x01 }));
        }

        [Fact]
        public void PaddingIsAddedAndRemoved()
        {
            // The first fill byte marks the start of the padding and the second fills the rest;
            // input already at a multiple is returned unchanged.
            Assert.Equal(new byte[] { 1, 0x80, 0, 0 }, new byte[] { 1 }.PadToNearestMultipleOf(4, 0x80, 0x00));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new byte[] { 1, 2, 3, 4 }.PadToNearestMultipleOf(4, 0x80));
            Assert.Equal(new byte[] { 1, 0, 0 }, new byte[] { 1 }.PadToNearestMultipleOf(3));
            Assert.Equal(new byte[] { 0x11 }, Util.RemovePadding(new byte[] { 0x11, 0x80, 0x00, 0x00 }, 0x80, 0x00));
            Assert.Equal(new byte[] { 0x11, 0x80, 0x12 }, Util.RemovePadding(new byte[] { 0x11, 0x80, 0x12 }, 0x80, 0x00));
            Assert.Equal(new byte[] { 0x11 }, Util.RemovePadding(new byte[] { 0x11, 0x00, 0x00 }));
            // Trailing 0x00 bytes and then one 0x80 marker are stripped, so a second 0x80 stays,
            // and data with no trailing marker is kept whole.
            Assert.Equal(Util.HexStringToByteArray("11 22 80"), Util.RemovePadding(Util.HexStringToByteArray("11 22 80 80 00"), 0x80, 0x00));
            Assert.Equal(Util.HexStringToByteArray("5A 80 00"), Util.RemovePadding(Util.HexStringToByteArray("5A 80 00 80"), 0x80, 0x00));
        }

        [Fact]
        public void BitsAreCountedAndPacked()
        {
            Assert.Equal(0x81, Util.BitsToByte(true, false, false, false, false, false, false, true));
            // Counts the bits of the two's-complement value, so -1 has 32.
            Assert.Equal(32, Util.PositiveBitCount(-1));
            Assert.Equal(3, Util.PositiveBitCount(0x10003));
        }
    }
}
