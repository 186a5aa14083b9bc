/*
 * Runs sector and block operations on a sector-based card through an ICardReader and builds the
 * 16-byte trailer block that sets a sector's keys and access bits. Each instance keeps the context
 * and card handle it was constructed with and passes them to every reader call. Every (sector,
 * block) pair is first turned into the absolute block number that the reader expects. The static
 * utility packs a SectorAccessConfiguration, or the same values given one by one, into trailer
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChipEncoding.Cards.MifareClassic {
    public class MifareClassic {

        /// <summary>
        /// These values feed the reader's arithmetic directly, as 0 or 1 times 16 and 0x60 plus 0
        /// or 1, so they must stay 0 and 1.
        /// </summary>
        public enum KeyType {
            KEY_A = 0,
            KEY_B = 1,
        }

        private IntPtr _context;
        private IntPtr _cardHandle;
        private IntPtr _activeProtocol;
        private CardReaders.ICardReader _cardReader;

        public MifareClassic(IntPtr context, IntPtr cardHandle, IntPtr activeProtocol, CardReaders.ICardReader cardReader) {
            _context = context;
            _cardHandle = cardHandle;
            _activeProtocol = activeProtocol;
            _cardReader = cardReader;
        }


        /// <summary>
        /// If loading the key fails, that status is returned and authentication is never attempted.
        /// Only status codes come back; any reply data is dropped.
        /// </summary>
        public MifareClassicResponseCode Authenticate(int sector, int block, KeyType keyType, IEnumerable<byte> key) {
            var loadKeyResponse = _cardReader.LoadKeyIntoCard(_cardHandle, _context, (byte)keyType, key);
            if (loadKeyResponse.Status != MifareClassicResponseCode.SUCCESS) {
                return loadKeyResponse.Status;
            }
            var absoluteBlockNumber = (byte)AbsoluteBlockNumber(sector, block);
            var authenticateResponse = _cardReader.AuthenticateWithCard(_cardHandle, _context, absoluteBlockNumber, (byte)keyType);
            return authenticateResponse.Status;
        }


        public MifareClassicResponse ReadBinaryData(int sector, int block, int readSize) {
            var absoluteBlockNumber = (byte)AbsoluteBlockNumber(sector, block);
            // No authentication happens here; access relies on an earlier Authenticate call for
            // the same sector through this reader.
            var readResponse = _cardReader.ReadDataFromCard(_cardHandle, _context, absoluteBlockNumber, (byte)readSize);
            return readResponse;
        }


        public MifareClassicResponse WriteBinaryData(int sector, int block, IEnumerable<byte> data) {
            var absoluteBlockNumber = (byte)AbsoluteBlockNumber(sector, block);
            var response = _cardReader.WriteDataToCard(_cardHandle, _context, absoluteBlockNumber, data);
            return response;
        }


        /// <summary>
        /// Sectors 0–31 hold four blocks each and later sectors hold sixteen. Sector 5 block 2
        /// gives 4*5+2 = 22, and sector 33 block 3 gives 128+16+3 = 147. The block number is not
        /// range-checked.
        /// </summary>
        private int AbsoluteBlockNumber(int sector, int block) {
            if (sector < 32) {
                return 4 * sector + block;
            } else {
                return 128 + 16 * (sector - 32) + block;
            }
        }

    }

    public class MifareClassicResponse : Response<byte[], MifareClassicResponseCode> {

        /// <summary>
        /// Only the status 0x9000 counts as success. Any other status, for example 0x6300, becomes
        /// FAILURE with that number in ErrorCode, and Data still gets the bytes before the status.
        /// </summary>
        public override void Parse(byte[] data) {
            if (data.Length < 2) {
                throw new ArgumentException("Response is too short");
            }
            var statusUpper = data[data.Length - 2];
            var statusLower = data[data.Length - 1];
            var statusCode = (statusUpper << 8) + statusLower;
            if (statusCode == 0x9000) {
                Status = MifareClassicResponseCode.SUCCESS;
            } else {
                Status = MifareClassicResponseCode.FAILURE;
                ErrorCode = statusCode;
            }
            Data = data.Take(data.Length - 2).ToArray();
        }
    }


    public static class MifareClassicUtil {

        /// <summary>
        /// By default both keys are six 0xFF bytes and the general purpose byte is zero. Each of
        /// the three block conditions starts as the enum's zero value, which the trailer builder
        /// turns into cleared C1–C3 bits. The private setter means callers fill the three entries
        /// in place instead of replacing the array.
        /// </summary>
        public class SectorAccessConfiguration {
            public byte[] KeyA { get; set; }
            public byte[] KeyB { get; set; }
            public MifareUtil.BlockAccessCondition[] BlockAccessConditions { get; private set; }
            public MifareUtil.TrailerAccessCondition TrailerAccessCondition { get; set; }
            public byte GeneralPurposeByte { get; set; }

            public SectorAccessConfiguration() {
                KeyA = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                KeyB = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                BlockAccessConditions = new MifareUtil.BlockAccessCondition[3];
                TrailerAccessCondition = MifareUtil.TrailerAccessCondition.KEYA_WRITE_A_ACCESSBITS_READ_A_WRITE_A_KEYB_READ_A_WRITE_A;
                GeneralPurposeByte = 0x00;
            }
        }

        /// <summary>
        /// https://www.mouser.com/datasheet/2/302/MF1S50YYX_V1-1189450.pdf
        /// see table 22
        /// </summary>
        public static byte[] GetSectorTrailerData(SectorAccessConfiguration accessConfiguration) {
            // Entries 0, 1 and 2 of BlockAccessConditions map to the sector's first, second and
            // third blocks.
            return GetSectorTrailerData(accessConfiguration.KeyA, accessConfiguration.KeyB, accessConfiguration.BlockAccessConditions[0], accessConfiguration.BlockAccessConditions[1], accessConfiguration.BlockAccessConditions[2], accessConfiguration.TrailerAccessCondition, accessConfiguration.GeneralPurposeByte);
        }

        public static byte[] GetSectorTrailerData(IEnumerable<byte> keyA, IEnumerable<byte> keyB, MifareUtil.BlockAccessCondition firstBlocksAccess, MifareUtil.BlockAccessCondition secondBlocksAccess, MifareUtil.BlockAccessCondition thirdBlocksAccess, MifareUtil.TrailerAccessCondition trailerAccess, byte generalPurposeByte) {
            // Each condition value is read as three flag bits, 1 for C1, 2 for C2 and 4 for C3.
            // For example, value 5 sets C1 and C3 and clears C2.
            const int c1 = 0x1;
            const int c2 = 0x2;
            const int c3 = 0x4;
            bool firstBlockC1 = ((int)firstBlocksAccess & c1) > 0;
            bool firstBlockC2 = ((int)firstBlocksAccess & c2) > 0;
            bool firstBlockC3 = ((int)firstBlocksAccess & c3) > 0;

            bool secondBlockC1 = ((int)secondBlocksAccess & c1) > 0;
            bool secondBlockC2 = ((int)secondBlocksAccess & c2) > 0;
            bool secondBlockC3 = ((int)secondBlocksAccess & c3) > 0;

            bool thirdBlockC1 = ((int)thirdBlocksAccess & c1) > 0;
            bool thirdBlockC2 = ((int)thirdBlocksAccess & c2) > 0;
            bool thirdBlockC3 = ((int)thirdBlocksAccess & c3) > 0;

            bool trailerBlockC1 = ((int)trailerAccess & c1) > 0;
            bool trailerBlockC2 = ((int)trailerAccess & c2) > 0;
            bool trailerBlockC3 = ((int)trailerAccess & c3) > 0;

            // The layout is bytes 0–5 for key A, 6–8 for access bits, 9 for the general purpose
            // byte and 10–15 for key B. A key longer than six bytes is cut to six, and a shorter
            // one leaves the remaining bytes zero.
            var returnData = new byte[16];
            keyA.Take(6).ToArray().CopyTo(returnData, 0);
            // Every C bit is stored twice, inverted in byte 6 or 7 and plain in byte 7 or 8, and
            // each group of four runs trailer, third, second, first. With all bits clear, byte 6
            // is built from eight true values, byte 7 from four false then four true, and byte 8
            // from eight false.
            returnData[6] = Util.BitsToByte(!trailerBlockC2, !thirdBlockC2, !secondBlockC2, !firstBlockC2, !trailerBlockC1, !thirdBlockC1, !secondBlockC1, !firstBlockC1);
            returnData[7] = Util.BitsToByte(trailerBlockC1, thirdBlockC1, secondBlockC1, firstBlockC1, !trailerBlockC3, !thirdBlockC3, !secondBlockC3, !firstBlockC3);
            returnData[8] = Util.BitsToByte(trailerBlockC3, thirdBlockC3, secondBlockC3, firstBlockC3, trailerBlockC2, thirdBlockC2, secondBlockC2, firstBlockC2);
            returnData[9] = generalPurposeByte;
            keyB.Take(6).ToArray().CopyTo(returnData, 10);
            return returnData;
        }

    }




}
