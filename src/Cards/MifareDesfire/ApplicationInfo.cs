/*
 * One application as GetDFNames lists it: its ID, ISO file ID and DF name.
 */
using System.Linq;

namespace ChipEncoding.Cards.MifareDesfire
{
    public class ApplicationInfo
    {
        public int ApplicationID { get; private set; }
        public int IsoFileID { get; private set; }
        public byte[] DFName { get; private set; }

        /// <summary>
        /// Reads one frame: the 3-byte application ID and the 2-byte ISO file ID, both little-endian,
        /// then the DF name. Example 56 34 12 00 E1 D1 gives 0x123456, 0xE100 and D1.
        /// </summary>
        public static ApplicationInfo Parse(byte[] data)
        {
            return new ApplicationInfo
            {
                ApplicationID = data[0] + (data[1] << 8) + (data[2] << 16),
                IsoFileID = data[3] + (data[4] << 8),
                DFName = data.Skip(5).ToArray()
            };
        }
    }
}
