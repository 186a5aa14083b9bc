/*
 * Stand-in for a Mifare Classic 1K card device: 16 sectors of 4 blocks, the last block of each
 * sector its trailer (key A, access bytes, key B), at first in the transport configuration. The
 * reader's authenticate, read and write commands reach it through the methods below.
 * Authentication compares the loaded key with the trailer's key A or key B, and opens that sector
 * alone for reads and writes. A written trailer changes the sector's keys, and key A always reads
 * back as zeros. No other access-bit rules apply.
 */
using System.Linq;

namespace ChipEncoding.Stubs
{
    public class MifareClassicCard : StandInCard
    {
        private const int BlockCount = 64;

        private readonly byte[][] _blocks = new byte[BlockCount][];

        /// <summary>
        /// The sector that the last authentication opened, or null.
        /// </summary>
        private int? _authenticatedSector;

        public MifareClassicCard(byte[] uid) : base(uid)
        {
            for (var block = 0; block < BlockCount; block++)
            {
                _blocks[block] = new byte[16];
                if (IsTrailer(block))
                {
                    // keys FF x 6, access bytes FF 07 80 and general purpose byte 69
                    _blocks[block] = Enumerable.Repeat((byte)0xFF, 16).ToArray();
                    new byte[] { 0xFF, 0x07, 0x80, 0x69 }.CopyTo(_blocks[block], 6);
                }
            }
            // manufacturer block: the UID followed by its check byte
            UID.CopyTo(_blocks[0], 0);
            _blocks[0][UID.Length] = UID.Aggregate((check, b) => (byte)(check ^ b));
        }

        public bool Authenticate(int block, bool keyB, byte[] key)
        {
            _authenticatedSector = null;
            if (block >= BlockCount || key == null)
            {
                return false;
            }
            var trailer = _blocks[block / 4 * 4 + 3];
            var storedKey = keyB ? trailer.Skip(10) : trailer.Take(6);
            if (storedKey.SequenceEqual(key))
            {
                _authenticatedSector = block / 4;
            }
            return _authenticatedSector != null;
        }

        /// <summary>
        /// Returns the block, or null when its sector is not authenticated.
        /// </summary>
        public byte[] ReadBlock(int block)
        {
            if (!IsOpen(block))
            {
                return null;
            }
            var data = _blocks[block].ToArray();
            if (IsTrailer(block))
            {
                // key A is never readable
                new byte[6].CopyTo(data, 0);
            }
            return data;
        }

        public bool WriteBlock(int block, byte[] data)
        {
            if (!IsOpen(block))
            {
                return false;
            }
            data.CopyTo(_blocks[block], 0);
            return true;
        }

        public override void Reset()
        {
            _authenticatedSector = null;
        }

        private bool IsOpen(int block)
        {
            return block < BlockCount && _authenticatedSector == block / 4;
        }

        private static bool IsTrailer(int block)
        {
            return block % 4 == 3;
        }
    }
}
