/*
 * Block ciphers in CBC mode for the card protocols: AES, and Triple DES with 16- or 24-byte keys,
 * including keys whose halves are equal (single DES). Data is not padded, so its length must be a
 * multiple of the block size; callers pad it themselves.
 */
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ChipEncoding
{
    public static class Encryption
    {
        public static byte[] EncryptAES_CBC(IEnumerable<byte> key, IEnumerable<byte> initializationVector, IEnumerable<byte> data)
        {
            return ProcessCBC(new AesEngine(), true, key, initializationVector, data);
        }

        public static byte[] DecryptAES_CBC(IEnumerable<byte> key, IEnumerable<byte> initializationVector, IEnumerable<byte> data)
        {
            return ProcessCBC(new AesEngine(), false, key, initializationVector, data);
        }

        public static byte[] Encrypt3DES_CBC(IEnumerable<byte> key, IEnumerable<byte> initializationVector, IEnumerable<byte> data)
        {
            return ProcessCBC(new DesEdeEngine(), true, key, initializationVector, data);
        }

        public static byte[] Decrypt3DES_CBC(IEnumerable<byte> key, IEnumerable<byte> initializationVector, IEnumerable<byte> data)
        {
            return ProcessCBC(new DesEdeEngine(), false, key, initializationVector, data);
        }

        /// <summary>
        /// The legacy DESFire send mode: each plain block is XORed with the previous output block
        /// (the IV for the first one) and then deciphered.
        /// </summary>
        public static byte[] Decrypt3DES_CBC_SendMode(IEnumerable<byte> key, IEnumerable<byte> initializationVector, IEnumerable<byte> data)
        {
            var engine = new DesEdeEngine();
            engine.Init(false, new KeyParameter(key.ToArray()));
            var blockSize = engine.GetBlockSize();
            var input = data.ToArray();
            var output = new byte[input.Length];
            var previousBlock = initializationVector.ToArray();
            for (var offset = 0; offset < input.Length; offset += blockSize)
            {
                var block = previousBlock.XorBytes(input.Skip(offset).Take(blockSize));
                engine.ProcessBlock(block, 0, output, offset);
                previousBlock = output.Skip(offset).Take(blockSize).ToArray();
            }
            return output;
        }

        private static byte[] ProcessCBC(IBlockCipher engine, bool encrypt, IEnumerable<byte> key, IEnumerable<byte> initializationVector, IEnumerable<byte> data)
        {
            var cipher = new CbcBlockCipher(engine);
            cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key.ToArray()), initializationVector.ToArray()));
            var blockSize = cipher.GetBlockSize();
            var input = data.ToArray();
            var output = new byte[input.Length];
            for (var offset = 0; offset < input.Length; offset += blockSize)
            {
                cipher.ProcessBlock(input, offset, output, offset);
            }
            return output;
        }
    }
}
