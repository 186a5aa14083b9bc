/*
 * Stand-in for the card devices: the DESFire card's side of an authentication and of the session
 * that follows it, over BouncyCastle's ciphers. In legacy sessions the card enciphers what it sends
 * in CBC mode with a zero IV, reverses the reader's send mode on what it receives, and MACs with
 * the first 4 bytes of a CBC-MAC; in ISO and AES sessions every encipherment, decipherment and
 * CMAC chains one running IV, and a CMAC is 8 bytes.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ChipEncoding.Stubs
{
    public enum DesfireAuthentication
    {
        Legacy,
        ISO,
        AES
    }

    public class DesfireCardSession
    {
        private readonly byte[] _key;
        private readonly bool _aes;
        private readonly byte[] _subkey1;
        private readonly byte[] _subkey2;
        private byte[] _initializationVector;

        public DesfireAuthentication Mode { get; private set; }
        public byte KeyNumber { get; private set; }

        public DesfireCardSession(DesfireAuthentication mode, byte keyNumber, byte[] key, bool aes)
        {
            Mode = mode;
            KeyNumber = keyNumber;
            _key = key;
            _aes = aes;
            _initializationVector = new byte[BlockSize];
            if (!IsLegacy)
            {
                var encryptedZeros = Cbc(true, new byte[BlockSize], new byte[BlockSize]);
                _subkey1 = ShiftLeftWithReduction(encryptedZeros);
                _subkey2 = ShiftLeftWithReduction(_subkey1);
            }
        }

        public bool IsLegacy
        {
            get { return Mode == DesfireAuthentication.Legacy; }
        }

        public int BlockSize
        {
            get { return _aes ? 16 : 8; }
        }

        public int MacLength
        {
            get { return IsLegacy ? 4 : 8; }
        }

        public int CrcLength
        {
            get { return IsLegacy ? 2 : 4; }
        }

        /// <summary>
        /// The session key from the reader's challenge A and the card's challenge B.
        /// </summary>
        public static byte[] SessionKey(byte cipher, byte[] key, byte[] a, byte[] b)
        {
            Func<byte[], int, byte[]> four = (challenge, start) => challenge.Skip(start).Take(4).ToArray();
            if (cipher == DesfireCipher.AES)
            {
                return Concat(four(a, 0), four(b, 0), four(a, 12), four(b, 12));
            }
            if (cipher == DesfireCipher.TripleDES3K)
            {
                return Concat(four(a, 0), four(b, 0), four(a, 6), four(b, 6), four(a, 12), four(b, 12));
            }
            var singleDes = key.Take(8).SequenceEqual(key.Skip(8).Take(8));
            return Concat(four(a, 0), four(b, 0), four(a, singleDes ? 0 : 4), four(b, singleDes ? 0 : 4));
        }

        /// <summary>
        /// Enciphers data that the card sends.
        /// </summary>
        public byte[] Encipher(byte[] plain)
        {
            var cipher = Cbc(true, _initializationVector, plain);
            FollowChain(cipher);
            return cipher;
        }

        /// <summary>
        /// Deciphers data that the reader enciphered: in legacy sessions the reader deciphers each
        /// block after XORing it with the previous output block, which the card undoes.
        /// </summary>
        public byte[] Decipher(byte[] cipher)
        {
            if (!IsLegacy)
            {
                var plain = Cbc(false, _initializationVector, cipher);
                FollowChain(cipher);
                return plain;
            }
            var engine = NewEngine();
            engine.Init(true, new KeyParameter(_key));
            var result = new byte[cipher.Length];
            var previous = new byte[BlockSize];
            for (var offset = 0; offset < cipher.Length; offset += BlockSize)
            {
                engine.ProcessBlock(cipher, offset, result, offset);
                for (var i = 0; i < BlockSize; i++)
                {
                    result[offset + i] ^= previous[i];
                }
                previous = cipher.Skip(offset).Take(BlockSize).ToArray();
            }
            return result;
        }

        public byte[] Mac(byte[] data)
        {
            if (IsLegacy)
            {
                var zeroPadded = data.Concat(new byte[(BlockSize - data.Length % BlockSize) % BlockSize]).ToArray();
                var cipher = Cbc(true, new byte[BlockSize], zeroPadded);
                return cipher.Skip(Math.Max(0, cipher.Length - BlockSize)).Take(MacLength).ToArray();
            }
            var complete = data.Length > 0 && data.Length % BlockSize == 0;
            var padded = complete ? data.ToArray() : data.Concat(new byte[] { 0x80 }).Concat(new byte[BlockSize - 1 - data.Length % BlockSize]).ToArray();
            var subkey = complete ? _subkey1 : _subkey2;
            for (var i = 0; i < BlockSize; i++)
            {
                padded[padded.Length - BlockSize + i] ^= subkey[i];
            }
            return Encipher(padded).Skip(padded.Length - BlockSize).Take(MacLength).ToArray();
        }

        /// <summary>
        /// CRC16 (ISO 14443-A, start value 0x6363) in legacy sessions, CRC32 (start value all ones,
        /// no final inversion) otherwise; low byte first.
        /// </summary>
        public byte[] Crc(byte[] data)
        {
            if (IsLegacy)
            {
                uint crc16 = 0x6363;
                foreach (var b in data)
                {
                    crc16 ^= b;
                    for (var bit = 0; bit < 8; bit++)
                    {
                        crc16 = (crc16 & 1) != 0 ? (crc16 >> 1) ^ 0x8408 : crc16 >> 1;
                    }
                }
                return new[] { (byte)crc16, (byte)(crc16 >> 8) };
            }
            var crc32 = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc32 ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc32 = (crc32 & 1) != 0 ? (crc32 >> 1) ^ 0xEDB88320 : crc32 >> 1;
                }
            }
            return BitConverter.GetBytes(crc32);
        }

        /// <summary>
        /// Zero padding to the block size.
        /// </summary>
        public int PaddedLength(int length)
        {
            return (length + BlockSize - 1) / BlockSize * BlockSize;
        }

        private void FollowChain(byte[] cipher)
        {
            if (!IsLegacy && cipher.Length > 0)
            {
                _initializationVector = cipher.Skip(cipher.Length - BlockSize).ToArray();
            }
        }

        private byte[] ShiftLeftWithReduction(byte[] block)
        {
            var shifted = new byte[block.Length];
            for (var i = 0; i < block.Length; i++)
            {
                shifted[i] = (byte)((block[i] << 1) | (i + 1 < block.Length ? block[i + 1] >> 7 : 0));
            }
            if ((block[0] & 0x80) != 0)
            {
                shifted[shifted.Length - 1] ^= (byte)(_aes ? 0x87 : 0x1B);
            }
            return shifted;
        }

        private IBlockCipher NewEngine()
        {
            return _aes ? (IBlockCipher)new AesEngine() : new DesEdeEngine();
        }

        private byte[] Cbc(bool encrypt, byte[] initializationVector, byte[] data)
        {
            var cipher = new CbcBlockCipher(NewEngine());
            cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(_key), initializationVector));
            var result = new byte[data.Length];
            for (var offset = 0; offset < data.Length; offset += BlockSize)
            {
                cipher.ProcessBlock(data, offset, result, offset);
            }
            return result;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }

    /// <summary>
    /// The key types as a DESFire card keeps them (bits 6 and 7 of a key type byte).
    /// </summary>
    public static class DesfireCipher
    {
        public const byte TripleDES = 0;
        public const byte TripleDES3K = 1;
        public const byte AES = 2;

        public static int KeyLength(byte cipher)
        {
            return cipher == TripleDES3K ? 24 : 16;
        }
    }
}
