/*
 * Sends commands to the card as byte lists through the card reader, and reads the first reply byte
 * as a status. Encrypted reads and writes need an AES handshake first: Authenticate1 then
 * Authenticate2, or AUTHENTICATE_NEXT for a following key. The handshake derives session
 * encryption and MAC keys and stores them in a Transaction. The Transaction also holds the card's
 * 4-byte transaction identifier and the read and write counters, which every encrypted command
 * uses for its IVs and MACs and advances after success. Personalization commands are separate:
 * they send keys, data and sector trailers unencrypted.
 */
using ChipEncoding.NativeCalls;
using ChipEncoding.CardReaders;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace ChipEncoding.Cards.MifarePlus
{
    /// <summary>
    /// One instance serves one card handle. _currentTransaction stays null until a first
    /// authentication succeeds, and each later successful first authentication replaces it.
    /// </summary>
    public class MifarePlus
    {
        // For communication through the WinSCard interface
        IntPtr _context;
        /// <summary>
        /// Passed, together with _context, to every reader call.
        /// </summary>
        IntPtr _cardHandle;
        IntPtr _activeProtocol;

        ICardReader _cardReader;

        /// <summary>
        /// Session state from the last successful authentication. While it is null,
        /// ReadDataEncrypted and WriteKeyOrDataEncrypted throw before sending anything.
        /// </summary>
        private Transaction _currentTransaction;

        /// <summary>
        /// Settable, so a different source for RndA can be injected after construction.
        /// </summary>
        public IRandomBytesGenerator RandomBytesGenerator { get; set; }

        /// <summary>
        /// The value is sent as the key number with 0x90 in Authenticate1 and
        /// WritePersonalizationSpecialKey, and is ORed into 0x9000 by WriteKeyEncrypted.
        /// </summary>
        public enum SpecialKeyType { MASTER_KEY = 0x00, CONFIGURATION_KEY = 0x01, LEVEL_2_SWITCH_KEY = 0x02, LEVEL_3_SWITCH_KEY = 0x03, SL1_CARD_AUTHENTICATION_KEY = 0x04 };

        /// <summary>
        /// The value is added to sector * 2 to form a sector key number: sector 3 with KEY_B gives
        /// 7.
        /// </summary>
        public enum SectorKeyType { KEY_A = 0x00, KEY_B = 0x01 };

        public enum SecurityLevel { SECURITY_LEVEL_0, SECURITY_LEVEL_1_OR_2, SECURITY_LEVEL_3, UNKNOWN };

        /// <summary>
        /// Each value becomes the first byte of the frame that SendCommand builds.
        /// </summary>
        public enum CommandCode
        {
            AUTHENTICATE_1 = 0x70,
            AUTHENTICATE_2 = 0x72,
            AUTHENTICATE_NEXT = 0x76,
            WRITE_PERSONALIZATION = 0xA8,
            COMMIT_PERSONALIZATION = 0xAA,
            MF_AUTHENTICATE_WITH_KEY_A = 0x60,
            MF_AUTHENTICATE_WITH_KEY_B = 0x61,
            MF_READ = 0x30,
            MF_WRITE = 0xA0,
            MF_INCREMENT_VALUE = 0xC1,
            MF_DECREMENT_VALUE = 0xC0,
            MF_RESTORE_VALUE = 0xC2,
            MF_TRANSFER_VALUE = 0xB5,
            MULTI_BLOCK_READ = 0x38,
            MULTI_BLOCK_WRITE = 0xA8,
            RESET_AUTHENTICATION = 0x78,
            READ_ENCRYPTED_WITH_MAC = 0x31,
            READ_PLAIN_WITH_MAC_ON_COMMAND = 0x32,
            READ_PLAIN_WITH_MAC = 0x33,
            READ_ENCRYPTED = 0x34,
            READ_ENCRYPTED_WITH_MAC_ON_RESPONSE = 0x35,
            READ_PLAIN = 0x36,
            READ_PLAIN_WITH_MAC_ON_RESPONSE = 0x37,
            WRITE_ENCRYPTED_WITH_MAC = 0xA1,
            WRITE_PLAIN_WITH_MAC_ON_COMMAND = 0xA2,
            WRITE_PLAIN_WITH_MAC = 0xA3,
            INCREMENT_VALUE = 0xB0,
            INCREMENT_VALUE_WITH_MAC = 0xB1,
            DECREMENT_VALUE = 0xB2,
            DECREMENT_VALUE_WITH_MAC = 0xB3,
            TRANSFER_VALUE = 0xB4,
            TRANSFER_VALUE_WITH_MAC = 0xB5,
            INCREMENT_TRANSFER_VALUE = 0xB6,
            INCREMENT_TRANSFER_VALUE_WITH_MAC = 0xB7,
            DECREMENT_TRANSFER_VALUE = 0xB8,
            DECREMENT_TRANSFER_VALUE_WITH_MAC = 0xB9,
            RESTORE_VALUE = 0xC2,
            RESTORE_VALUE_WITH_MAC = 0xC3,
            PREPARE_PROXIMITY_CHECK = 0xF0,
            PROXIMITY_CHECK = 0xF2,
            VERIFY_PROXIMITY_CHECK = 0xFD,
            CHECK_VIRTUAL_CARD_SUPPORT = 0x42,
            VIRTUAL_CARD_SUPPORT_LAST = 0x4B,
            SELECT_VIRTUAL_CARD = 0x40,
            DESELECT_VIRTUAL_CARD = 0x48,
        }

        // For communication with the card reader
        public MifarePlus(IntPtr context, IntPtr cardHandle, IntPtr activeProtocol, ICardReader cardReader)
        {
            _context = context;
            _cardHandle = cardHandle;
            _activeProtocol = activeProtocol;
            _cardReader = cardReader;

            _currentTransaction = null;

            // A default generator, so authentication works without any setup.
            RandomBytesGenerator = new RandomBytesGenerator();
        }

        //check chip version
        public SecurityLevel DetectSecurityLevel()
        {
            // Probes with a first authentication on sector 0, Key A, using a 16-byte placeholder
            // key. Only the status is used to pick the level. If the probe returns SUCCESS, a new
            // Transaction replaces _currentTransaction. Exceptions other than CardReaderException
            // propagate once the finally block has run, for example the length check in
            // AuthenticateAESSecondStep.
            try
            {
                // Start transaction
                _cardReader.BeginTransaction(_cardHandle);

                // SL1 will rise an exception due to unsupported command
                // SL0 will return 0x90 to indicate that the block is wrong
                // SL3 will return AUTHENTICATION_ERROR because there is no block 0 for key 0. The authentication will anyway fail because the key is wrong
                MifarePlusResponseCode status = FirstAuthenticateAES(0, SectorKeyType.KEY_A, new byte[16]);
                if (status == MifarePlusResponseCode.INVALID_BLOCK_NR)
                {
                    return SecurityLevel.SECURITY_LEVEL_0;
                }
                else if (status == MifarePlusResponseCode.AUTHENTICATION_ERROR || status == MifarePlusResponseCode.SUCCESS)
                {
                    return SecurityLevel.SECURITY_LEVEL_3;
                }
                else
                {
                    return SecurityLevel.UNKNOWN;
                }
            }
            catch (CardReaderException)
            {
                return SecurityLevel.SECURITY_LEVEL_1_OR_2;
            }
            finally
            {
                // Always restore state of card
                try
                {
                    // Errors while ending the transaction are swallowed, so they never replace the
                    // method's result or exception.
                    _cardReader.EndTransaction(_cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
                }
                catch (Exception) { }
            }
        }

        public MifarePlusResponseCode FirstAuthenticateAES(SpecialKeyType specialKeyType, IEnumerable<byte> key)
        {
            // The two FirstAuthenticateAES overloads differ only in the Authenticate1 frame. A
            // non-success status is returned before any crypto runs, which leaves
            // _currentTransaction unchanged.
            MifarePlusResponse response = Authenticate1(specialKeyType);

            if (response.Status != MifarePlusResponseCode.SUCCESS)
            {
                return response.Status;
            }

            return AuthenticateAESSecondStep(response.Data, key);
        }

        public MifarePlusResponseCode FirstAuthenticateAES(int sectorID, SectorKeyType sectorKeyType, IEnumerable<byte> key)
        {
            MifarePlusResponse response = Authenticate1(sectorID, sectorKeyType);

            if (response.Status != MifarePlusResponseCode.SUCCESS)
            {
                return response.Status;
            }

            return AuthenticateAESSecondStep(response.Data, key);
        }

        public MifarePlusResponseCode NextAuthenticateAES(int sectorID, SectorKeyType sectorKeyType, IEnumerable<byte> key)
        {
            MifarePlusResponse response = NextAuthenticate(sectorID, sectorKeyType);

            if (response.Status != MifarePlusResponseCode.SUCCESS)
            {
                return response.Status;
            }

            // Continues the current session: its IVs are used and only its keys are replaced.
            // Called without a prior first authentication, it fails with a NullReferenceException.
            bool firstAuthentication = false;
            return AuthenticateAESSecondStep(response.Data, key, firstAuthentication);
        }

        public MifarePlusResponseCode ResetAuthenticationAES()
        {
            MifarePlusResponse response = SendCommand(CommandCode.RESET_AUTHENTICATION);

            // On failure the old session stays in place, and later encrypted commands keep using
            // it.
            if (response.Status == MifarePlusResponseCode.SUCCESS)
            {
                _currentTransaction = null;
            }

            return response.Status;
        }

        /// <summary>
        /// Completes either handshake. It decrypts RndB, sends E[RndA || RndB'] with Authenticate2,
        /// decrypts the card's reply and checks that it holds our RndA rotated. It then derives new
        /// session keys. A wrong length or an RndA mismatch throws; a card error status is
        /// returned.
        /// </summary>
        private MifarePlusResponseCode AuthenticateAESSecondStep(IEnumerable<byte> encryptedRandomB, IEnumerable<byte> key, bool firstAuthentication = true)
        {
            // The response containing the response code followed by RndB' should be 17 bytes long
            if (encryptedRandomB.Count() != 16)
            {
                throw new Exception(String.Format("Invalid response length from Authenticate1, expected 16 bytes but got {0}",
                    encryptedRandomB.Count()));
            }

            // Key must be 16 bytes long for AES
            if (key.Count() != 16)
            {
                throw new ArgumentException(String.Format("Invalid key length, expected 16 bytes but got {0}", key.Count()));
            }

            // A first authentication uses new 16-byte IVs. A following one uses the IVs built from
            // the current transaction identifier and counters.
            var commandInitializationVector = firstAuthentication ? new byte[16] : _currentTransaction.CommandInitializationVector;
            var responseInitializationVector = firstAuthentication ? new byte[16] : _currentTransaction.ResponseInitializationVector;

            // The card responds to Authenticate1 with E[RndB] where E[] uses AES CBC with an initial vector of 0.
            // Therefore we must first decrypt that and get RndB
            var randomB = Encryption.DecryptAES_CBC(key, responseInitializationVector, encryptedRandomB);
            // RndB' is RndB rotated by one byte with Util.RotateBytes. Rotating by -1 later undoes
            // a rotation by 1.
            var rotatedRandomB = Util.RotateBytes(randomB, 1);

            // Now we must generate our own random bytes A
            var randomA = this.RandomBytesGenerator.GetRandomBytes(16);

            // Then compute E[RndA || RndB'] with nKey
            var randomABr = Util.ConcatenateBytes(randomA, rotatedRandomB);
            var encryptedRandomABr = Encryption.EncryptAES_CBC(key, commandInitializationVector, randomABr);

            // And send Authenticate2 command
            MifarePlusResponse authenticate2Response = Authenticate2(encryptedRandomABr);

            // A rejected Authenticate2 returns its status without creating or changing any session
            // state.
            if (authenticate2Response.Status != MifarePlusResponseCode.SUCCESS)
            {
                return authenticate2Response.Status;
            }

            // After a first authentication the decrypted reply is the transaction identifier (4
            // bytes) followed by rotated RndA (16 bytes). After a following authentication it is
            // rotated RndA alone.
            byte[] encryptedRandomARBr = authenticate2Response.Data;

            // Decrypt the response from the card using the response initialization vector
            byte[] randomARBr = Encryption.DecryptAES_CBC(key, responseInitializationVector, encryptedRandomARBr);

            // If this is the first authentication we need to use RndA from our message and the card's Transaction Identifier to generate new keys
            if (firstAuthentication)
            {
                // Extract Transaction Identifier from first bytes
                var transactionIdentifier = randomARBr.Take(4).ToArray();
                // Take(16) ignores any bytes after byte 20 of the reply.
                var rotatedRandomABytes = randomARBr.Skip(4).Take(16).ToArray();
                var unrotatedRandomA = Util.RotateBytes(rotatedRandomABytes, -1);
                var same = unrotatedRandomA.SequenceEqual(randomA);

                // A mismatch throws instead of returning a status, so the caller sees an exception
                // and no Transaction is created.
                if (!same)
                {
                    throw new Exception("Random A from response doesn't match own random A");
                }

                // Generate session encryption key KSesAuthENC and session MAC key KSesAuthMAC
                var sessionEncryptionKey = Transaction.GenerateEncryptionKey(key, randomA, randomB);
                var sessionMACKey = Transaction.GenerateMACKey(key, randomA, randomB);

                // A new Transaction starts both counters at 0.
                _currentTransaction = new Transaction(sessionEncryptionKey, sessionMACKey, transactionIdentifier);

            }
            else
            {
                // The whole decrypted reply is compared, so it matches only if it is exactly the
                // 16 rotated RndA bytes.
                byte[] rotatedRandomA = randomARBr;

                bool same = Util.RotateBytes(rotatedRandomA, -1).SequenceEqual(randomA);

                if (!same)
                {
                    throw new Exception("Random A from response doesn't match own random A");
                }

                // Generate session encryption key KSesAuthENC and session MAC key KSesAuthMAC
                var sessionEncryptionKey = Transaction.GenerateEncryptionKey(key, randomA, randomB);
                var sessionMACKey = Transaction.GenerateMACKey(key, randomA, randomB);

                // The transaction identifier and counters are kept, so later IVs continue from the
                // current counter values.
                _currentTransaction.UpdateKeys(sessionEncryptionKey, sessionMACKey);
            }

            return MifarePlusResponseCode.SUCCESS;

        }

        /* PRIVATE COMMAND METHODS */

        private MifarePlusResponse Authenticate1(SpecialKeyType specialKeyType)
        {
            byte[] bytes =
            {
                // param1: the key to authenticate with
                (byte)specialKeyType,
                // param2: authenticate with special key (0x90)
                // or with sector key (0x40)
                0x90,
                // LenCap - maximum nº of bytes that the PICC is able to transmit
                0x01,
                0x00
            };

            // Goes through the params overload, so the frame is 0x70 followed by the four bytes
            // above.
            return SendCommand(CommandCode.AUTHENTICATE_1, bytes);
        }

        private MifarePlusResponse Authenticate1(int sectorID, SectorKeyType sectorKeyType)
        {
            // The key number for sector 3 with KEY_B is 3 * 2 + 1 = 7. A cast to byte keeps only
            // the low 8 bits.
            byte[] bytes =
            {
                // param1: the key to authenticate with
                (byte)((sectorID * 2) + (int)sectorKeyType),
                // param2: authenticate with special key (0x90)
                // or with sector key (0x40)
                0x40,
                // LenCap - maximum nº of bytes that the PICC is able to transmit
                0x01,
                0x00
            };
            return SendCommand(CommandCode.AUTHENTICATE_1, bytes);
        }

        private MifarePlusResponse NextAuthenticate(int sectorID, SectorKeyType sectorKeyType)
        {
            // The frame is the command code, the key number and 0x40, without the LenCap bytes
            // that Authenticate1 adds. The reply data must again be 16 bytes.
            return SendCommand(CommandCode.AUTHENTICATE_NEXT,
                (byte)((sectorID * 2) + (int)sectorKeyType),
                0x40
                );
        }

        private MifarePlusResponse Authenticate2(byte[] randomABr)
        {
            // 32 bytes = 16 bytes of RndA + 16 bytes of RndB'. The check runs before anything is
            // sent.
            return randomABr.Length != 32
                ? throw new ArgumentException(String.Format("(Random A || Random B') must be 32 bytes long, got {0}", randomABr.Length))
                : SendCommand(CommandCode.AUTHENTICATE_2, randomABr);
        }

        // Level 3-specific commands

        public MifarePlusResponseCode WriteKeyEncrypted(SpecialKeyType specialKeyType, IEnumerable<byte> key)
        {
            // The key address is 0x9000 | type: CONFIGURATION_KEY gives 0x9001.
            return WriteKeyOrDataEncrypted((short)(0x9000 | (int)specialKeyType), key);
        }

        public MifarePlusResponseCode WriteKeyEncrypted(int sector, SectorKeyType keyType, IEnumerable<byte> key)
        {
            // Sector 2 with KEY_B gives key number 5, so the address is 0x4005.
            var keySubOrBlockNr = (sector * 2) + (int)keyType;
            return WriteKeyOrDataEncrypted((short)(0x4000 | keySubOrBlockNr), key);
        }

        // Block 1-15 for sector 0-31 and block 1-7 for sector 32-39
        public MifarePlusResponseCode WriteDataEncrypted(int sector, int block, IEnumerable<byte> data)
        {
            // Data addresses are plain absolute block numbers: sector 5, block 2 gives 22.
            return WriteKeyOrDataEncrypted((short)AbsoluteBlockNumber(sector, block), data);
        }

        private MifarePlusResponseCode WriteKeyOrDataEncrypted(short keyOrBlockNumber, IEnumerable<byte> data)
        {
            if (_currentTransaction == null)
            {
                throw new Exception("Can't write data without first authenticating");
            }

            // The command IV is built from the counters before this write advances them.
            var encryptedData = Encryption.EncryptAES_CBC(_currentTransaction.EncryptionKey, _currentTransaction.CommandInitializationVector, data);

            // The counter is cast to short and BitConverter turns it into 2 bytes in host byte
            // order. The same applies to the 2-byte address.
            byte[] commandCodeBytes = { (byte)CommandCode.WRITE_ENCRYPTED_WITH_MAC };
            // Write counter, transaction identifier, block number & data encrypted
            var writeCommandMAC = Util.ConcatenateBytes(commandCodeBytes,
                BitConverter.GetBytes((short)_currentTransaction.WriteCounter),
                _currentTransaction.TransactionIdentifier,
                BitConverter.GetBytes(keyOrBlockNumber), encryptedData);

            // GenerateMAC returns 8 bytes: the odd-indexed bytes of a 16-byte CMAC.
            var MAC = GenerateMAC(_currentTransaction.MACKey, writeCommandMAC);

            // The frame after the command byte is address, ciphertext and MAC. The counter and
            // transaction identifier appear only in the MAC input.
            var parameters = Util.ConcatenateBytes(BitConverter.GetBytes(keyOrBlockNumber), encryptedData, MAC);

            MifarePlusResponse response = SendCommand(CommandCode.WRITE_ENCRYPTED_WITH_MAC, parameters);

            // A failed write returns before the counter changes, so a retry uses the same counter
            // in its IV and MAC.
            if (response.Status != MifarePlusResponseCode.SUCCESS)
            {
                return response.Status;
            }

            // The counter is incremented before the response MAC is checked, and that MAC covers
            // the new value. Example: the command MAC uses write counter 0 and the response MAC
            // uses 1.
            _currentTransaction.IncrementWriteCounter();

            byte[] statusBytes = { (byte)response.Status };
            var responseMACBytes = Util.ConcatenateBytes(statusBytes,
                BitConverter.GetBytes((short)_currentTransaction.WriteCounter),
                _currentTransaction.TransactionIdentifier);

            // Everything in the reply after the status byte is treated as the MAC.
            var responseMAC = response.Data;

            bool isMACValid = VerifyMAC(responseMAC, _currentTransaction.MACKey, responseMACBytes);

            if (!isMACValid)
            {
                // The write counter stays advanced even when the MAC check fails.
                return MifarePlusResponseCode.INVALID_MAC;
            }

            return response.Status;
        }

        public MifarePlusResponse ReadDataEncrypted(int sector, int block, int blockCount)
        {
            if (_currentTransaction == null)
            {
                throw new Exception("Can't read data without first authenticating");
            }

            var absoluteBlock = AbsoluteBlockNumber(sector, block);

            // blockCount is sent as one byte, so only its low 8 bits count.
            byte[] commandCodeBytes = { (byte)CommandCode.READ_ENCRYPTED_WITH_MAC };
            var readCommandMAC = Util.ConcatenateBytes(commandCodeBytes,
                BitConverter.GetBytes((short)_currentTransaction.ReadCounter),
                _currentTransaction.TransactionIdentifier,
                BitConverter.GetBytes((short)absoluteBlock),
                new byte[] { (byte)blockCount });

            var MAC = GenerateMAC(_currentTransaction.MACKey, readCommandMAC);

            // The frame after the command byte is the 2-byte block number, the count byte and the
            // 8-byte MAC.
            var parameters = Util.ConcatenateBytes(BitConverter.GetBytes((short)absoluteBlock),
                new byte[] { (byte)blockCount }, MAC);

            MifarePlusResponse response = SendCommand(CommandCode.READ_ENCRYPTED_WITH_MAC, parameters);

            // A failure returns the status with Data left null and the read counter unchanged.
            if (response.Status != MifarePlusResponseCode.SUCCESS)
            {
                return new MifarePlusResponse
                {
                    Status = response.Status
                };
            }

            // Advanced before the response MAC is checked, because that MAC and the response IV
            // both use the new value.
            _currentTransaction.IncrementReadCounter();

            // The reply is ciphertext followed by an 8-byte MAC. For one block that is 24 bytes:
            // 16 + 8.
            var encryptedData = response.Data.Take(response.Data.Count() - 8);

            byte[] statusBytes = { (byte)response.Status };
            var responseMACBytes = Util.ConcatenateBytes(statusBytes,
                BitConverter.GetBytes((short)_currentTransaction.ReadCounter),
                _currentTransaction.TransactionIdentifier,
                BitConverter.GetBytes((short)absoluteBlock),
                new byte[] { (byte)blockCount }, encryptedData);

            // The response MAC input repeats the request fields and adds the ciphertext, so a
            // reply returned for a different block or count fails the check.
            var responseMAC = response.Data.Skip(response.Data.Count() - 8);
            bool isMACValid = VerifyMAC(responseMAC, _currentTransaction.MACKey, responseMACBytes);

            if (!isMACValid)
            {
                return new MifarePlusResponse
                {
                    Status = MifarePlusResponseCode.INVALID_MAC
                };
            }

            // Decrypts with the response IV, which is built from the already advanced read
            // counter.
            var decryptedData = Encryption.DecryptAES_CBC(_currentTransaction.EncryptionKey, _currentTransaction.ResponseInitializationVector, encryptedData);

            return new MifarePlusResponse
            {
                Status = response.Status,
                Data = decryptedData
            };
        }

        public MifarePlusResponseCode WritePersonalizationSpecialKey(SpecialKeyType specialKeyType, byte[] key)
        {
            // Needs no session. The frame is the code, the key number, 0x90 and the key bytes as
            // given.
            MifarePlusResponse response = SendCommand(CommandCode.WRITE_PERSONALIZATION, param1: (byte)specialKeyType, param2: 0x90, bytes: key);

            return response.Status;
        }

        public MifarePlusResponseCode WritePersonalizationSectorKey(int sector, SectorKeyType sectorKeyType, byte[] key)
        {
            // Same layout as the special key write, but with key number sector * 2 + type and
            // 0x40.
            MifarePlusResponse response = SendCommand(CommandCode.WRITE_PERSONALIZATION, param1: (byte)((sector * 2) + (int)sectorKeyType), param2: 0x40, bytes: key);

            return response.Status;
        }

        public MifarePlusResponseCode WritePersonalizationData(int sector, int block, byte[] data)
        {
            // Sector 0, block 0 is refused before any command is sent.
            if (sector == 0 && block == 0)
            {
                throw new Exception("Can't overwrite manufacturer data");
            }
            // Trailer blocks are written only through WritePersonalizationAccessBits, so that
            // their layout comes from GetSectorTrailerData.
            if (block == TrailerBlock(sector))
            {
                throw new Exception("To set access bits, call WritePersonalizedAccessBits");
            }

            var absoluteBlockNumber = AbsoluteBlockNumber(sector, block);

            // The absolute number is cast to one byte. Sector 39, block 15 gives 255, the largest
            // value that fits; higher numbers wrap.
            MifarePlusResponse response = SendCommand(CommandCode.WRITE_PERSONALIZATION, param1: (byte)absoluteBlockNumber, param2: 0x00, bytes: data);

            return response.Status;
        }

        public MifarePlusResponseCode WritePersonalizationAccessBits(
            int sector,
            MifareUtil.BlockAccessCondition firstBlocksAccess,
            MifareUtil.BlockAccessCondition secondBlocksAccess,
            MifareUtil.BlockAccessCondition thirdBlocksAccess,
            MifareUtil.TrailerAccessCondition trailerAccess,
            byte generalPurposeByte,
            bool firstBlocksPlainCommunicationAllowed,
            bool secondBlocksPlainCommunicationAllowed,
            bool thirdBlocksPlainCommunicationAllowed,
            bool trailerBlocksPlainCommunicationAllowed
            )
        {
            // Returns a 16-byte trailer image holding the access bits and the general purpose
            // byte.
            var accessData = MifarePlusUtil.GetSectorTrailerData(
                firstBlocksAccess,
                secondBlocksAccess,
                thirdBlocksAccess,
                trailerAccess,
                generalPurposeByte,
                firstBlocksPlainCommunicationAllowed,
                secondBlocksPlainCommunicationAllowed,
                thirdBlocksPlainCommunicationAllowed,
                trailerBlocksPlainCommunicationAllowed
                );

            var trailerBlock = TrailerBlock(sector);
            // The trailer of sector 0 is absolute block 3; the trailer of sector 32 is 128 + 15 =
            // 143.
            var absoluteBlockNumber = AbsoluteBlockNumber(sector, trailerBlock);

            MifarePlusResponse response = SendCommand(CommandCode.WRITE_PERSONALIZATION, param1: (byte)absoluteBlockNumber, param2: 0x00, bytes: accessData);

            return response.Status;
        }

        public MifarePlusResponseCode CommitPersonalization()
        {
            try
            {
                MifarePlusResponse response = SendCommand(CommandCode.COMMIT_PERSONALIZATION);
                return response.Status;
            }
            catch (Exception)
            {
                // If the normal path throws, the bare COMMIT_PERSONALIZATION byte goes through
                // WrapAndTransmitData instead. An exception there propagates.
                byte[] commandBytes = { (byte)CommandCode.COMMIT_PERSONALIZATION };
                MifarePlusResponse response = _cardReader.WrapAndTransmitData<MifarePlusResponse>(_cardHandle, _context, commandBytes);
                return response.Status;
            }
        }


        // Utilityy methods

        private int AbsoluteBlockNumber(int sector, int block)
        {
            // Sectors 0 to 31 have 4 blocks each (absolute blocks 0 to 127); later sectors have 16
            // each, starting at 128. Sector 33, block 1 gives 128 + 16 + 1 = 145. Nothing checks
            // the range.
            if (sector < 32)
            {
                return (4 * sector) + block;
            }
            else
            {
                return 128 + (16 * (sector - 32)) + block;
            }
        }

        private int TrailerBlock(int sector)
        {
            // The index of the last block in the sector: 3 in a 4-block sector, 15 in a 16-block
            // sector.
            if (sector < 32)
            {
                return 3;
            }
            else
            {
                return 15;
            }
        }

        private byte[] GenerateMAC(IEnumerable<byte> key, IEnumerable<byte> data)
        {
            // AES-CMAC with a 128-bit output.
            var mac = new Org.BouncyCastle.Crypto.Macs.CMac(new Org.BouncyCastle.Crypto.Engines.AesEngine(), 128);
            mac.Init(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key.ToArray()));

            byte[] d = data.ToArray();
            mac.BlockUpdate(d, 0, d.Length);

            byte[] result = new byte[16];

            mac.DoFinal(result, 0);

            // Keeps the bytes at indices 1, 3, …, 15, which gives an 8-byte MAC.
            return result.Where((byte b, int index) => index % 2 == 1).ToArray();
        }

        private bool VerifyMAC(IEnumerable<byte> mac, IEnumerable<byte> key, IEnumerable<byte> data)
        {
            var computedMAC = GenerateMAC(key, data);

            // SequenceEqual also compares lengths, so a received MAC of any length other than 8
            // never matches.
            return computedMAC.SequenceEqual(mac);
        }

        private MifarePlusResponse SendCommand(CommandCode commandCode, params byte[] bytes)
        {
            // Null param1 and param2 are skipped, so the frame is just the code followed by the
            // bytes.
            return SendCommand(commandCode, null, null, bytes);
        }

        private MifarePlusResponse SendCommand(CommandCode commandCode, byte? param1 = null, byte? param2 = null, params byte[] bytes)
        {
            var command = new List<byte>() { (byte)commandCode };

            if (param1 != null)
            {
                command.Add(param1.Value);
            }

            if (param2 != null)
            {
                command.Add(param2.Value);
            }

            // When bytes is omitted in the params form it is an empty array, and the frame is the
            // code plus any params.
            command.AddRange(bytes);

            return _cardReader.TransmitData<MifarePlusResponse>(_cardHandle, _context, command, false);
        }


        /* Encapsulates keys, counters and initialization vectors generation */
        protected class Transaction
        {
            public byte[] EncryptionKey { get; private set; }
            public byte[] MACKey { get; private set; }
            public byte[] TransactionIdentifier { get; private set; }
            public int ReadCounter { get; private set; }
            public int WriteCounter { get; private set; }

            // Initialization vector = TransactionIdentifier || (ReadCounter || WriteCounter)*(3)
            public byte[] CommandInitializationVector
            {
                get
                {
                    var readBytes = BitConverter.GetBytes((short)ReadCounter);
                    var writeBytes = BitConverter.GetBytes((short)WriteCounter);

                    return Util.ConcatenateBytes(TransactionIdentifier, readBytes, writeBytes, readBytes, writeBytes, readBytes, writeBytes);
                }
            }

            // Initialization vector = (ReadCounter || WriteCounter)*(3) || TransactionIdentifier
            public byte[] ResponseInitializationVector
            {
                // The same 16 bytes as the command IV, but with the transaction identifier at the
                // end instead of the start.
                get
                {
                    var readBytes = BitConverter.GetBytes((short)ReadCounter);
                    var writeBytes = BitConverter.GetBytes((short)WriteCounter);

                    return Util.ConcatenateBytes(readBytes, writeBytes, readBytes, writeBytes, readBytes, writeBytes, TransactionIdentifier);
                }
            }

            public Transaction(IEnumerable<byte> encryptionKey, IEnumerable<byte> macKey, IEnumerable<byte> transactionIdentifier)
            {
                // The identifier must be exactly 4 bytes, which keeps both IVs at 16 bytes.
                if (transactionIdentifier == null)
                {
                    throw new ArgumentNullException("Transaction identifier must not be null");
                }
                if (transactionIdentifier.Count() != 4)
                {
                    throw new ArgumentException(String.Format("Transaction identifier must be 4 bytes long, got {0}", transactionIdentifier.Count()));
                }

                // ToArray copies the inputs, so later changes to the caller's sequences don't
                // reach the session.
                EncryptionKey = encryptionKey.ToArray();
                MACKey = macKey.ToArray();
                TransactionIdentifier = transactionIdentifier.ToArray();
                ReadCounter = 0;
                WriteCounter = 0;
            }

            /// <summary>
            /// Counters and transaction identifier are left unchanged; only the keys are replaced.
            /// </summary>
            public void UpdateKeys(IEnumerable<byte> encryptionKey, IEnumerable<byte> macKey)
            {
                EncryptionKey = encryptionKey.ToArray();
                MACKey = macKey.ToArray();
            }

            public void IncrementReadCounter()
            {
                ReadCounter += 1;
            }

            public void IncrementWriteCounter()
            {
                WriteCounter += 1;
            }

            public static byte[] GenerateEncryptionKey(IEnumerable<byte> key, IEnumerable<byte> randomA, IEnumerable<byte> randomB)
            {
                // The input block is 5 bytes of RndA[11..15], 5 bytes of RndB[11..15], 5 bytes of
                // RndA[4..8] XOR RndB[4..8], and 0x11, which makes 16 bytes. It is encrypted under
                // the static key.
                var b = Util.ConcatenateBytes(randomA.Skip(11).Take(5),
                        randomB.Skip(11).Take(5),
                        Util.XorBytes(randomA.Skip(4).Take(5), randomB.Skip(4).Take(5)),
                        new byte[] { 0x11
                        /* The algorithm to be used is the AES, 128 bit block */
                        }).ToArray();

                var encryptionKey = Encryption.EncryptAES_CBC(key, new byte[16], b);

                return encryptionKey;
            }

            public static byte[] GenerateMACKey(IEnumerable<byte> key, IEnumerable<byte> randomA, IEnumerable<byte> randomB)
            {
                // The input block is 5 bytes of RndA[7..11], 5 bytes of RndB[7..11], 5 bytes of
                // RndA[0..4] XOR RndB[0..4], and 0x22, which makes 16 bytes. It is encrypted like
                // the encryption key.
                var b = Util.ConcatenateBytes(randomA.Skip(7).Take(5),
                        randomB.Skip(7).Take(5),
                        Util.XorBytes(randomA.Take(5), randomB.Take(5)),
                        new byte[] { 0x22 // The algorithm to be used is the MAC (CMAC), 128 bit based
                        }).ToArray();

                var MACKey = Encryption.EncryptAES_CBC(key, new byte[16], b);

                return MACKey;
            }
        };
    }
}
