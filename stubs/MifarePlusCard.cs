/*
 * Stand-in for a Mifare Plus card device (4 KB: 40 sectors, 256 blocks, AES keys at 0x4000 +
 * sector * 2 + key type and special keys at 0x9000 to 0x9004, all at first 16 x FF). It takes the
 * native commands (command code, then the bytes; addresses and counters 2 bytes, low byte first)
 * and answers a status byte and data. At security level 0 it takes personalization writes and the
 * commit that moves it to level 3, and answers every other command INVALID_BLOCK_NR. At level 1 it
 * gives AES commands no answer. At level 3 it authenticates in the card's role and reads and writes
 * enciphered with MACs, over BouncyCastle; any authenticated session may read and write any block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ChipEncoding.Stubs
{
    public class MifarePlusCard : StandInCard
    {
        private const byte Success = 0x90;
        private const byte AuthenticationError = 0x06;
        private const byte InvalidMac = 0x08;
        private const byte InvalidBlockNumber = 0x09;
        private const byte CommandNotAvailable = 0x0B;
        private const byte LengthError = 0x0C;

        private const int BlockCount = 256;

        private readonly byte[][] _blocks = new byte[BlockCount][];
        private readonly Dictionary<int, byte[]> _keys = new Dictionary<int, byte[]>();

        /// <summary>
        /// The authentication under way: its key, the card's challenge, and whether it is a first
        /// authentication.
        /// </summary>
        private byte[] _authenticationKey;
        private byte[] _randomB;
        private bool _firstAuthentication;

        /// <summary>
        /// The session: transaction identifier (null without a session), counters and keys.
        /// </summary>
        private byte[] _transactionIdentifier;
        private int _readCounter;
        private int _writeCounter;
        private byte[] _encryptionKey;
        private byte[] _macKey;

        public int SecurityLevel { get; private set; }

        public MifarePlusCard(byte[] uid, int securityLevel) : base(uid)
        {
            SecurityLevel = securityLevel;
            for (var block = 0; block < BlockCount; block++)
            {
                _blocks[block] = new byte[16];
            }
            UID.CopyTo(_blocks[0], 0);
            foreach (var address in Enumerable.Range(0x4000, 80).Concat(Enumerable.Range(0x9000, 5)))
            {
                _keys[address] = Enumerable.Repeat((byte)0xFF, 16).ToArray();
            }
        }

        public override void Reset()
        {
            _authenticationKey = null;
            _transactionIdentifier = null;
        }

        public override byte[] Transmit(byte[] command)
        {
            if (SecurityLevel == 1 || command.Length == 0)
            {
                return null;
            }
            if (SecurityLevel == 0)
            {
                switch (command[0])
                {
                    case 0xA8:
                        return WritePersonalization(command);
                    case 0xAA:
                        SecurityLevel = 3;
                        return new[] { Success };
                }
                return new[] { InvalidBlockNumber };
            }
            switch (command[0])
            {
                case 0x70:
                case 0x76:
                    return Authenticate(command, command[0] == 0x70);
                case 0x72:
                    return FinishAuthentication(command.Skip(1).ToArray());
                case 0x78:
                    Reset();
                    return new[] { Success };
                case 0xA1:
                    return WriteEncrypted(command);
                case 0x31:
                    return ReadEncrypted(command);
            }
            return new[] { CommandNotAvailable };
        }

        /// <summary>
        /// Address, then 16 bytes for a key or a block.
        /// </summary>
        private byte[] WritePersonalization(byte[] command)
        {
            if (command.Length != 19)
            {
                return new[] { LengthError };
            }
            var address = Address(command, 1);
            if (_keys.ContainsKey(address))
            {
                _keys[address] = command.Skip(3).ToArray();
            }
            else if (address < BlockCount)
            {
                _blocks[address] = command.Skip(3).ToArray();
            }
            else
            {
                return new[] { InvalidBlockNumber };
            }
            return new[] { Success };
        }

        /// <summary>
        /// A first authentication (key address, then capabilities) or a following one within the
        /// session (key address): the card sends its challenge enciphered.
        /// </summary>
        private byte[] Authenticate(byte[] command, bool first)
        {
            byte[] key;
            if (command.Length < 3 || !_keys.TryGetValue(Address(command, 1), out key))
            {
                return new[] { InvalidBlockNumber };
            }
            if (!first && _transactionIdentifier == null)
            {
                return new[] { AuthenticationError };
            }
            _authenticationKey = key;
            _firstAuthentication = first;
            _randomB = RandomNumberGenerator.GetBytes(16);
            return new[] { Success }.Concat(Aes(true, key, first ? new byte[16] : ResponseInitializationVector(), _randomB)).ToArray();
        }

        /// <summary>
        /// The reader sends its challenge A and the rotated challenge B. The card answers with the
        /// rotated challenge A, after a first authentication preceded by a new transaction
        /// identifier and followed by the (empty) capabilities, and derives the session keys.
        /// </summary>
        private byte[] FinishAuthentication(byte[] data)
        {
            var key = _authenticationKey;
            _authenticationKey = null;
            if (key == null || data.Length != 32)
            {
                return new[] { key == null ? AuthenticationError : LengthError };
            }
            var plain = Aes(false, key, _firstAuthentication ? new byte[16] : CommandInitializationVector(), data);
            var randomA = plain.Take(16).ToArray();
            if (!plain.Skip(16).SequenceEqual(Rotate(_randomB)))
            {
                _transactionIdentifier = null;
                return new[] { AuthenticationError };
            }
            byte[] reply;
            if (_firstAuthentication)
            {
                _transactionIdentifier = RandomNumberGenerator.GetBytes(4);
                _readCounter = 0;
                _writeCounter = 0;
                reply = Aes(true, key, new byte[16], _transactionIdentifier.Concat(Rotate(randomA)).Concat(new byte[12]).ToArray());
            }
            else
            {
                reply = Aes(true, key, ResponseInitializationVector(), Rotate(randomA));
            }
            _encryptionKey = SessionKey(key, randomA, 11, 4, 0x11);
            _macKey = SessionKey(key, randomA, 7, 0, 0x22);
            return new[] { Success }.Concat(reply).ToArray();
        }

        /// <summary>
        /// Address, enciphered blocks or key, MAC over the command code, write counter, transaction
        /// identifier, address and cipher text. The reply MACs the status, the new write counter and
        /// the transaction identifier.
        /// </summary>
        private byte[] WriteEncrypted(byte[] command)
        {
            if (_transactionIdentifier == null)
            {
                return new[] { AuthenticationError };
            }
            var length = command.Length - 11;
            if (length < 16 || length % 16 != 0)
            {
                return new[] { LengthError };
            }
            var address = Address(command, 1);
            var cipherText = command.Skip(3).Take(length).ToArray();
            var mac = Mac(new byte[] { 0xA1 }.Concat(LittleEndian(_writeCounter)).Concat(_transactionIdentifier).Concat(command.Skip(1).Take(2)).Concat(cipherText));
            if (!mac.SequenceEqual(command.Skip(3 + length)))
            {
                return new[] { InvalidMac };
            }
            var plain = Aes(false, _encryptionKey, CommandInitializationVector(), cipherText);
            if (_keys.ContainsKey(address) && length == 16)
            {
                _keys[address] = plain;
            }
            else if (address + length / 16 <= BlockCount)
            {
                for (var block = 0; block < length / 16; block++)
                {
                    _blocks[address + block] = plain.Skip(16 * block).Take(16).ToArray();
                }
            }
            else
            {
                return new[] { InvalidBlockNumber };
            }
            _writeCounter++;
            return new[] { Success }.Concat(Mac(new[] { Success }.Concat(LittleEndian(_writeCounter)).Concat(_transactionIdentifier))).ToArray();
        }

        /// <summary>
        /// Address, block count, MAC over the command code, read counter, transaction identifier,
        /// address and count. The reply holds the enciphered blocks and a MAC over the status, the
        /// new read counter, the transaction identifier, address, count and cipher text.
        /// </summary>
        private byte[] ReadEncrypted(byte[] command)
        {
            if (_transactionIdentifier == null)
            {
                return new[] { AuthenticationError };
            }
            if (command.Length != 12)
            {
                return new[] { LengthError };
            }
            var address = Address(command, 1);
            var count = command[3];
            var mac = Mac(new byte[] { 0x31 }.Concat(LittleEndian(_readCounter)).Concat(_transactionIdentifier).Concat(command.Skip(1).Take(3)));
            if (!mac.SequenceEqual(command.Skip(4)))
            {
                return new[] { InvalidMac };
            }
            if (count == 0 || address + count > BlockCount)
            {
                return new[] { InvalidBlockNumber };
            }
            _readCounter++;
            var cipherText = Aes(true, _encryptionKey, ResponseInitializationVector(), _blocks.Skip(address).Take(count).SelectMany(block => block).ToArray());
            var replyMac = Mac(new[] { Success }.Concat(LittleEndian(_readCounter)).Concat(_transactionIdentifier).Concat(command.Skip(1).Take(3)).Concat(cipherText));
            return new[] { Success }.Concat(cipherText).Concat(replyMac).ToArray();
        }

        /// <summary>
        /// AES under the key of 5 bytes of A from aStart, 5 of B from aStart, 5 of A XOR B from
        /// xorStart, and the key kind.
        /// </summary>
        private byte[] SessionKey(byte[] key, byte[] randomA, int aStart, int xorStart, byte kind)
        {
            var input = randomA.Skip(aStart).Take(5)
                .Concat(_randomB.Skip(aStart).Take(5))
                .Concat(randomA.Skip(xorStart).Take(5).Zip(_randomB.Skip(xorStart).Take(5), (a, b) => (byte)(a ^ b)))
                .Concat(new[] { kind });
            return Aes(true, key, new byte[16], input.ToArray());
        }

        /// <summary>
        /// Transaction identifier, then read and write counter three times.
        /// </summary>
        private byte[] CommandInitializationVector()
        {
            return _transactionIdentifier.Concat(Counters()).ToArray();
        }

        private byte[] ResponseInitializationVector()
        {
            return Counters().Concat(_transactionIdentifier).ToArray();
        }

        private IEnumerable<byte> Counters()
        {
            var counters = LittleEndian(_readCounter).Concat(LittleEndian(_writeCounter)).ToArray();
            return counters.Concat(counters).Concat(counters);
        }

        /// <summary>
        /// The odd bytes of the AES CMAC under the session's MAC key.
        /// </summary>
        private byte[] Mac(IEnumerable<byte> data)
        {
            var cmac = new CMac(new AesEngine(), 128);
            cmac.Init(new KeyParameter(_macKey));
            var input = data.ToArray();
            cmac.BlockUpdate(input, 0, input.Length);
            var result = new byte[16];
            cmac.DoFinal(result, 0);
            return result.Where((b, index) => index % 2 == 1).ToArray();
        }

        private static byte[] Aes(bool encrypt, byte[] key, byte[] initializationVector, byte[] data)
        {
            var cipher = new CbcBlockCipher(new AesEngine());
            cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), initializationVector));
            var result = new byte[data.Length];
            for (var offset = 0; offset < data.Length; offset += 16)
            {
                cipher.ProcessBlock(data, offset, result, offset);
            }
            return result;
        }

        private static int Address(byte[] command, int start)
        {
            return command[start] | command[start + 1] << 8;
        }

        private static byte[] LittleEndian(int value)
        {
            return new[] { (byte)value, (byte)(value >> 8) };
        }

        private static byte[] Rotate(byte[] data)
        {
            return data.Skip(1).Concat(data.Take(1)).ToArray();
        }
    }
}
