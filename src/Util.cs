/*
 * Converts identity-card byte data to and from .NET values and provides general byte-array
 * helpers. The nested Data class handles BCD. Decimal strings and dates go out through
 * HexStringToByteArray, because each decimal digit read as a hex digit gives one nibble. They come
 * back through ByteArrayToHexString, or through a digit-by-digit sum in BcdToInt. Wiegand26 packs
 * a site code and ID into four bytes, with parity bits counted by PositiveBitCount. The other
 * helpers take any byte sequence, return a new array and share no state, so they can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ChipEncoding .NativeCalls;

namespace ChipEncoding
{
    /// <summary>
    /// Utiliy methods
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Utility methods for Chip data.
        /// Data is stored in BCD format.
        /// </summary>
        public static class Data
        {
            /// <summary>
            /// Convert a string of decimal symbols to BCD data.
            /// </summary>
            /// <param name="decimalString">Tring of decimal symbols</param>
            /// <returns>BCD data</returns>
            public static byte[] DecimalStringToBcd(string decimalString)
            {
                // Check input
                if (string.IsNullOrEmpty(decimalString))
                {
                    // Null and empty input both give an empty array instead of an exception.
                    return new byte[0];
                }

                // Remove whitespaces
                decimalString = decimalString .Replace(" ", "");

                // Check if decimal string only contains valid symbols
                if (decimalString .Any(c => c < '0' || c > '9'))
                {
                    // Only spaces were stripped, so tabs, signs or hex letters such as 'A' end up
                    // here. Past this check every character is 0-9, so hex parsing gives one BCD
                    // nibble per digit: "123" is padded to "0123" and becomes 01 23.
                    throw new ArgumentException("Decimal string contains invalid characters");
                }

                // Return normal binary representation
                return HexStringToByteArray(decimalString);
            }

            /// <summary>
            /// Converts a DateTime to BCD data.
            /// </summary>
            /// <param name="date">DateTime</param>
            /// <returns>BCD data</returns>
            public static byte[] DateTimeToBcd(DateTime date)
            {
                // Padding the year to four digits and the month and day to two gives exactly eight
                // digits. The result is therefore always four bytes: two for the year, one for the
                // month and one for the day, the layout BcdToDateTime reads back.
                return DecimalStringToBcd(date .Year .ToString("D4") +
                                          date .Month .ToString("D2") +
                                          date .Day .ToString("D2"));
            }

            /// <summary>
            /// Creates Wiegand 26 data from ID and site code.
            /// </summary>
            /// <param name="id">ID</param>
            /// <param name="siteCode">Site code</param>
            /// <returns>Wiegand 26 data for ID and site code</returns>
            public static byte[] Wiegand26(int id, int siteCode)
            {
                // Get the 24-bit payload and calculate the parity bits
                var payload = ((siteCode & 0xff) << 16) | (id & 0xffff);
                // IDs above 65535 and site codes above 255 lose their high bits to the masks
                // above. Parity is taken over the upper 12 bits (the site code plus the top 4 ID
                // bits) and the lower 12 bits of the 24-bit payload. This flag is set when the
                // upper half has an odd number of ones.
                var evenParityBit = (Util .PositiveBitCount(payload & 0xfff000) % 2) != 0;
                // This flag is set when the lower 12 bits have an even number of ones. Example: id
                // 3 and site code 1 give payload 0x010003; the upper half has one set bit and the
                // lower half two, so both flags are true.
                var oddParityBit = (Util .PositiveBitCount(payload & 0x000fff) % 2) == 0;

                // Build Wiegand 26 data
                var data = (uint)(payload << 1);
                // Shifting left by one frees bit 0. The upper-half parity goes into bit 25, the
                // first bit of the 26-bit frame, and the lower-half parity into bit 0, its last,
                // while bits 26 to 31 stay zero. In the example, 0x010003 << 1 is 0x020006, which
                // becomes 0x02020007 and is returned as 02 02 00 07.
                if(evenParityBit == true)
                {
                    data |= 0x02000000;
                }
                if(oddParityBit == true)
                {
                    data |= 0x00000001;
                }

                // Return as byte array
                return new byte[4] { (byte)((data >> 24) & 0xff),
                                     (byte)((data >> 16) & 0xff),
                                     (byte)((data >>  8) & 0xff),
                                     (byte)((data      ) & 0xff)  };
            }

            /// <summary>
            /// Converts BCD data to a string of decimal symbols.
            /// </summary>
            /// <param name="bcd">BCD data</param>
            /// <returns>String of decimal symbols</returns>
            public static string BcdToDecimalString(IEnumerable<byte> bcd)
            {
                // With an empty separator each byte becomes two hex characters, which for valid
                // BCD are its two decimal digits, so 01 23 gives "0123" with the leading zero
                // kept. Nibbles above 9 come out as letters A-F rather than raising an error.
                return ByteArrayToHexString(bcd, "");
            }

            /// <summary>
            /// Converts BCD to an int.
            /// </summary>
            /// <param name="bcd">BCD data</param>
            /// <returns>int</returns>
            public static int BcdToInt(IEnumerable<byte> bcd)
            {
                // An empty sequence never enters the loop and yields 0.
                var result = 0;

                // Bytes are read most significant first, and each one shifts the running value two
                // decimal places: 12 34 gives 12, then 12*100+34 = 1234.
                foreach (var b in bcd)
                {
                    // Check for invalid values
                    if ((b >> 4) >= 10 || (b & 15) >= 10)
                    {
                        // A nibble above 9 means the byte is not BCD; for example, 0x1A fails on
                        // its low nibble.
                        throw new ArgumentException("BCD data contains invalid byte values");
                    }
                    // Add up
                    result = result * 100 + (b >> 4) * 10 + (b & 15);
                }

                return result;
            }

            /// <summary>
            /// Converts BCD to a DateTime (ignoring any following bytes).
            /// </summary>
            /// <param name="bcd">BCD data</param>
            /// <returns>DateTime</returns>
            public static DateTime BcdToDateTime(IEnumerable<byte> bcd)
            {
                // Make copy of the first 4 bytes of BCD data
                var dateBytes = bcd .Take(4) .ToArray();

                // Calculate year, month and day, and return as DateTime
                var year = BcdToInt(dateBytes .Take(2));
                // The first two bytes make the four-digit year, so 12 34 reads as year 1234; the
                // month and day each come from one byte.
                var month = BcdToInt(dateBytes .Skip(2) .Take(1));
                var day = BcdToInt(dateBytes .Skip(3) .Take(1));
                // With fewer than four bytes, the missing parts read as 0. A zero year, month or
                // day, a month above 12 or a day past the month's end makes the DateTime
                // constructor throw ArgumentOutOfRangeException.
                return new DateTime(year, month, day);
            }
        }

        /// <summary>
        /// Converts an hex string into a byte array.
        /// </summary>
        /// <param name="hexString">Hex string</param>
        /// <returns>Byte array</returns>
        public static byte[] HexStringToByteArray(string hexString)
        {
            // Return empty byte array if string is empty or null
            if (string.IsNullOrEmpty(hexString))
            {
                // Null and empty input give an empty array. Later, any character other than 0-9,
                // A-F or a-f makes Convert.ToByte throw FormatException while ToArray runs.
                return new byte[0];
            }

            // Remove whitespaces (i.e. so "0A 0B 0C" is valid)
            hexString = hexString .Replace(" ", "");

            // Make string length is an even number (i.e. so "07FFF" becomes "007FFF")
            if (hexString.Length % 2 != 0)
            {
                hexString = "0" + hexString;
            }

            // Parse nibbles into a byte array
            byte[] data = Enumerable .Range(0, hexString .Length / 2)
                                    .Select(index => Convert .ToByte(hexString .Substring(index * 2, 2), 16))
                                    .ToArray();

            return data;
        }

        /// <summary>
        /// Concatenates one or more byte arrays (also applicable to a single byte).
        /// </summary>
        /// <param name="first">First sequence</param>
        /// <param name="others">Zero or more additional sequences</param>
        /// <returns>Concatenated byte array</returns>
        public static byte[] ConcatenateBytes(IEnumerable<byte> first, params IEnumerable<byte>[] others)
        {
            // The sequences are chained lazily in argument order, and ToArray enumerates the chain
            // once. With no others, the result is simply a copy of first.
            return others .Aggregate(first, (result, other) => result .Concat(other)) .ToArray();
        }

        /// <summary>
        /// Rotates an array of bytes to left or right.
        /// </summary>
        /// <param name="bytes">Byte array</param>
        /// <param name="offset">Rotation offset in byte positions; a positive value indicates left rotation, a negative offset indicates right rotation</param>
        /// <returns>Byte array</returns>
        public static byte[] RotateBytes(IEnumerable<byte> bytes, int offset)
        {
            // Keep offset in bounds
            var count = bytes.Count();
            // Returning early on empty input also keeps the modulo below from dividing by zero.
            if (count == 0)
            {
                return new byte[0];
            }
            // The modulo turns any offset into a left rotation of 0 to count-1 places. A negative
            // remainder has count added, so offset -1 on three bytes becomes 2.
            offset %= count;
            if(offset < 0)
            {
                offset += count;
            }

            // Moving the first offset bytes to the end rotates left: a b c with offset 2 gives c a
            // b, which equals a right rotation by one.
            return bytes .Skip(offset) .Concat(bytes .Take(offset)) .ToArray();
        }

        /// <summary>
        /// Mirrors a byte array, i.e. array[0] becomes array[n-1], array[1] becomes array[n-2], etc.
        /// </summary>
        /// <param name="bytes">Byte array</param>
        /// <returns>Byte array</returns>
        public static byte[] MirrorBytes(IEnumerable<byte> bytes)
        {
            // Returns a new array and leaves the input untouched.
            return bytes .Reverse() .ToArray();
        }

        /// <summary>
        /// Converts a byte array into a hex string.
        /// </summary>
        /// <param name="data">Byte array</param>
        /// <param name="separator">Separator string</param>
        /// <returns></returns>
        public static string ByteArrayToHexString(IEnumerable<byte> data, string separator = " ")
        {
            // Each byte becomes two uppercase hex digits, so 0x0A gives "0A". Separators go only
            // between bytes, and an empty sequence gives an empty string.
            return string .Join(separator, data .Select(b => b .ToString("X2")));
        }

        /// <summary>
        /// Pads a byte array with zero or more padding values.
        /// </summary>
        /// <param name="bytes">Byte array</param>
        /// <param name="multipleOf">Pad to the nearest multiple of</param>
        /// <param name="paddingValues">Padding values; they are used in order and the last value is repeated for any remaining padding bytes; if none are given, zeros are used</param>
        /// <returns></returns>
        public static byte[] PadToNearestMultipleOf(this IEnumerable<byte> bytes, int multipleOf, params byte[] paddingValues)
        {
            // Determine how much to pad
            var paddingCount = (multipleOf - bytes .Count() % multipleOf) % multipleOf;

            // Pad with zeros
            var result = bytes .Concat(Enumerable .Repeat<byte>(0, paddingCount)) .ToArray();

            // Fill the padding with the padding values
            if (paddingValues .Length > 0)
            {
                // paddingCount is how many bytes bring the length up to the next multiple. With a
                // multiple of 4, 5 bytes give (4 - 1) % 4 = 3, and 8 bytes give (4 - 0) % 4 = 0,
                // so nothing is added. A multipleOf of 0 throws DivideByZeroException. The zeros
                // added above are overwritten in place, starting right after the original data.
                for (var n = 0; n < paddingCount; n++)
                {
                    // Index n picks the n-th padding value until the values run out, then the last
                    // one repeats: values 80 00 over three padding bytes give 80 00 00.
                    result[result .Length - paddingCount + n] = paddingValues[Math .Min(n, paddingValues .Length - 1)];
                }
            }

            // If no padding values are given, the zeros stay, so zero bytes are the default
            // padding.
            return result;
        }

        /// <summary>
        /// Removes padding from a byte array.
        /// </summary>
        /// <param name="bytes">Byte array</param>
        /// <param name="paddingValues">Padding values to be removed (will continue until any non-matching byte is found)</param>
        /// <returns></returns>
        public static byte[] RemovePadding(IEnumerable<byte> bytes, params byte[] paddingValues)
        {
            // Make copy of input
            var data = bytes .ToArray();

            // Check if any padding values are specified
            if(paddingValues .Length == 0)
            {
                // A new byte[1] holds a single zero, so with no arguments all trailing zero bytes
                // are stripped, including zeros that belong to the data.
                paddingValues = new byte[1];
            }

            // Verify padding and keep track of padding
            var paddingCounter = 0;
            // The whole array is scanned, and the counter reaches the end nonzero only if the last
            // bytes form an unbroken run matching the pattern, so it ends as the length of the
            // trailing padding. With values 80 00 on 11 80 00 00: 11 keeps the count at 0, then
            // 80, 00 and the repeated last value 00 count up to 3, leaving just 11.
            for (var i = 0; i < data .Length; i++)
            {
                if (data[i] == paddingValues[Math .Min(paddingCounter, paddingValues .Length - 1)])
                {
                    paddingCounter++;
                }
                else
                {
                    // A byte that breaks the run may itself start a new one.
                    paddingCounter = data[i] == paddingValues[0] ? 1 : 0;
                }
            }

            // Return original byte array, but without last n padding bytes (where n = paddingCounter)
            return data .Take(data .Length - paddingCounter) .ToArray();
        }

        /// <summary>
        /// XORs two byte arrays.
        /// </summary>
        /// <param name="first">First byte array</param>
        /// <param name="second">Second byte array</param>
        /// <returns></returns>
        public static byte[] XorBytes(this IEnumerable<byte> first, IEnumerable<byte> second)
        {
            // Ensure both arrays have equal length
            var firstLength = first .Count();
            var secondLength = second .Count();
            // The shorter input is extended with zero bytes, and since x ^ 0 = x, the longer
            // input's extra bytes pass through unchanged: FF with 0F 01 gives F0 01. Both inputs
            // are enumerated more than once.
            if (firstLength < secondLength)
            {
                first = first .Concat(new byte[secondLength - firstLength]);
            }
            else if (secondLength < firstLength)
            {
                second = second .Concat(new byte[firstLength - secondLength]);
            }

            // XOR and return as byte array
            return first .Zip(second, (a, b) => (byte)(a ^ b)) .ToArray();
        }

        /// <summary>
        /// Constructs a byte from a sequence of booleans.
        /// </summary>
        /// <param name="b0">Bit 7 (MSB)</param>
        /// <param name="b1">Bit 6</param>
        /// <param name="b2">Bit 5</param>
        /// <param name="b3">Bit 4</param>
        /// <param name="b4">Bit 3</param>
        /// <param name="b5">Bit 2</param>
        /// <param name="b6">Bit 1</param>
        /// <param name="b7">Bit 0 (LSB)</param>
        /// <returns></returns>
        public static byte BitsToByte(bool b0, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, bool b7)
        {
            var bits = new bool[] { b0, b1, b2, b3, b4, b5, b6, b7 };
            byte value = 0;

            for (int i = 0; i < 8; i++)
            {
                // Check if bit is positive, then calculate value from bits
                if (bits[i])
                {
                    // Position i maps to bit 7 - i, so b0 is the most significant bit: with only
                    // b0 and b7 true, the result is 0x81.
                    value |= (byte)(1 << (7 - i));
                }
            }

            return value;
        }

        /// <summary>
        /// Counts the number of bits that is positive for a 32-bit integer.
        /// </summary>
        /// <param name="number">32-bit integer</param>
        /// <returns>Numer of bits that are positive</returns>
        public static int PositiveBitCount(int number)
        {
            int count = 0;

            // Just iterate through each bit and count 
            for (int i = 0; i < 32; i++)
            {
                // The loop covers all 32 bits, including the sign bit, because 1 << 31 is
                // int.MinValue and the AND is still nonzero; -1 therefore counts 32.
                if ((number & (0x00000001 << i)) != 0)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
