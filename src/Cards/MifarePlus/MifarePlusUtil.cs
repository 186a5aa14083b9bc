/*
 * Builds the 16-byte sector trailer image from access conditions, per-group plain-communication
 * flags and a general purpose byte, and reads a plain flag back from such an image.
 * SectorAccessConfiguration groups these settings, and its overload simply unpacks them by index.
 */
using System;

namespace ChipEncoding.Cards.MifarePlus
{
    public static class MifarePlusUtil
    {
        /// <summary>
        /// Index 0 to 2 of BlockAccessConditions are the three data block groups. Index 0 to 3 of
        /// PlainCommunications are those groups plus the trailer.
        /// </summary>
        public class SectorAccessConfiguration
        {
            public MifareUtil.BlockAccessCondition[] BlockAccessConditions { get; private set; }
            public MifareUtil.TrailerAccessCondition TrailerAccessCondition { get; set; }
            public bool[] PlainCommunications { get; private set; }
            public Byte GeneralPurposeByte { get; set; }

            public SectorAccessConfiguration()
            {
                // Data block conditions start at the enum's default value; plain communication is
                // allowed for all four groups.
                BlockAccessConditions = new MifareUtil.BlockAccessCondition[3];
                TrailerAccessCondition = MifareUtil.TrailerAccessCondition.KEYA_WRITE_A_ACCESSBITS_READ_A_WRITE_A_KEYB_READ_A_WRITE_A;
                PlainCommunications = new bool[] { true, true, true, true };
                GeneralPurposeByte = 0x00;
            }
        }

        public static Byte[] GetSectorTrailerData(SectorAccessConfiguration accessConfiguration)
        {
            // Reads fixed indices, so the arrays must keep their constructor lengths of 3 and 4.
            return GetSectorTrailerData(
                accessConfiguration.BlockAccessConditions[0],
                accessConfiguration.BlockAccessConditions[1],
                accessConfiguration.BlockAccessConditions[2],
                accessConfiguration.TrailerAccessCondition,
                accessConfiguration.GeneralPurposeByte,
                accessConfiguration.PlainCommunications[0],
                accessConfiguration.PlainCommunications[1],
                accessConfiguration.PlainCommunications[2],
                accessConfiguration.PlainCommunications[3]
                );
        }


        public static Byte[] GetSectorTrailerData(
            MifareUtil.BlockAccessCondition firstBlocksAccess,
            MifareUtil.BlockAccessCondition secondBlocksAccess,
            MifareUtil.BlockAccessCondition thirdBlocksAccess,
            MifareUtil.TrailerAccessCondition trailerAccess,
            Byte generalPurposeByte,
            bool firstBlocksPlainCommunicationAllowed,
            bool secondBlocksPlainCommunicationAllowed,
            bool thirdBlocksPlainCommunicationAllowed,
            bool trailerBlocksPlainCommunicationAllowed
            )
        {
            var trailerBlockNotPlain = !trailerBlocksPlainCommunicationAllowed;
            var thirdBlockNotPlain = !thirdBlocksPlainCommunicationAllowed;
            var secondBlockNotPlain = !secondBlocksPlainCommunicationAllowed;
            var firstBlockNotPlain = !firstBlocksPlainCommunicationAllowed;

            // Each access condition supplies its low three bits as separate flags. A condition
            // whose value is 5 (binary 101) gives IsR100 true, IsR010 false and IsR001 true.
            const int blockBit0 = 1;
            const int blockBit1 = 2;
            const int blockBit2 = 4;

            var firstBlockIsR100 = ((byte)firstBlocksAccess & blockBit0) > 0;
            var firstBlockIsR010 = ((byte)firstBlocksAccess & blockBit1) > 0;
            var firstBlockIsR001 = ((byte)firstBlocksAccess & blockBit2) > 0;

            var secondBlockIsR100 = ((byte)secondBlocksAccess & blockBit0) > 0;
            var secondBlockIsR010 = ((byte)secondBlocksAccess & blockBit1) > 0;
            var secondBlockIsR001 = ((byte)secondBlocksAccess & blockBit2) > 0;

            var thirdBlockIsR100 = ((byte)thirdBlocksAccess & blockBit0) > 0;
            var thirdBlockIsR010 = ((byte)thirdBlocksAccess & blockBit1) > 0;
            var thirdBlockIsR001 = ((byte)thirdBlocksAccess & blockBit2) > 0;
            
            var trailerBlockIsR100 = ((byte)trailerAccess & blockBit0) > 0;
            var trailerBlockIsR010 = ((byte)trailerAccess & blockBit1) > 0;
            var trailerBlockIsR001 = ((byte)trailerAccess & blockBit2) > 0;

            // Byte 5 gets the four inverted plain flags followed by the four plain flags, each set
            // ordered trailer, third, second, first. The bit order within the byte depends on
            // Util.BitsToByte. Bytes 0 to 4 stay zero.
            byte[] trailerData = new byte[16];

            // Last 6 bytes are unused - included for completeness of data

            trailerData[5] = Util.BitsToByte(trailerBlockNotPlain, thirdBlockNotPlain, secondBlockNotPlain, firstBlockNotPlain,
                                             trailerBlocksPlainCommunicationAllowed, thirdBlocksPlainCommunicationAllowed, secondBlocksPlainCommunicationAllowed, firstBlocksPlainCommunicationAllowed);

            // Bytes 6 to 8 carry every access bit twice, once inverted and once as is: byte 6 has
            // inverted bit1 and bit0 flags, byte 7 bit0 flags and inverted bit2 flags, byte 8 bit2
            // and bit1 flags.
            trailerData[6] = Util.BitsToByte(!trailerBlockIsR010, !thirdBlockIsR010, !secondBlockIsR010, !firstBlockIsR010,
                                             !trailerBlockIsR100, !thirdBlockIsR100, !secondBlockIsR100, !firstBlockIsR100);

            trailerData[7] = Util.BitsToByte(trailerBlockIsR100, thirdBlockIsR100, secondBlockIsR100, firstBlockIsR100,
                                             !trailerBlockIsR001, !thirdBlockIsR001, !secondBlockIsR001, !firstBlockIsR001);

            trailerData[8] = Util.BitsToByte(trailerBlockIsR001, thirdBlockIsR001, secondBlockIsR001, firstBlockIsR001,
                                             trailerBlockIsR010, thirdBlockIsR010, secondBlockIsR010, firstBlockIsR010);

            trailerData[9] = generalPurposeByte;

            return trailerData;
        }

        public static bool GetPlainCommunicationAllowed(byte[] trailerData, int blockGroup)
        {
            // Tests bit blockGroup of byte 5: group 0 uses mask 1 and group 2 uses mask 4. The
            // array must have at least 6 bytes.
            return (trailerData[5] & (1 << blockGroup)) > 0;
        }
    }
}
