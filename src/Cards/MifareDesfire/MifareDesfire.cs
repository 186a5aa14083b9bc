/*
 * Drives a contactless card through an ICardReader by wrapping each native command byte in an APDU
 * and reading back a status and data. Authenticate runs a challenge-response exchange and leaves a
 * Session that holds the session key, a running IV and, outside legacy mode, two CMAC subkeys.
 * Each later command passes through PrepareCommand (MAC, encrypt or plain), then the framing
 * SendCommand, which splits long payloads and gathers extra response frames, then ProcessResponse
 * (MAC check, or decrypt and checksum check). The Session IV is shared state: in ISO and AES modes
 * every encryption, decryption and MAC advances it, so commands must go out in the same order the
 * card processes them. A successful application select, or a change of the key that was used to
 * authenticate, drops the session, so authentication has to be repeated before any command that
 * needs one.
 */
using ChipEncoding.CardReaders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChipEncoding.Cards.MifareDesfire
{
    /// <summary>
    /// Instances keep mutable session state (key and running IV) between calls, so calls on one
    /// instance must not interleave.
    /// </summary>
    public class MifareDesfire
    {
        /// <summary>
        /// Passed, together with the card handle, to ICardReader.TransmitData for every single
        /// frame sent.
        /// </summary>
        private IntPtr _context;
        /// <summary>
        /// Handle of the connected card; every APDU goes to this card through _cardReader.
        /// </summary>
        private IntPtr _cardHandle;
        private IntPtr _activeProtocol;
        private ICardReader _cardReader;
        /// <summary>
        /// Null until an authentication succeeds, and cleared again by a successful
        /// SelectApplication or by changing the key that was used to authenticate. Many public
        /// methods return AUTHENTICATION_ERROR while it is null, and every MAC, encryption and
        /// decryption step reads and advances its IV.
        /// </summary>
        private Session _currentSession;
        /// <summary>
        /// Application ID from the last successful SelectApplication; 0 means card level.
        /// ChangeKeySettings reads it to decide whether the high nibble of the settings byte is
        /// sent, and new sessions record it.
        /// </summary>
        private int _selectedApplication;

        /// <summary>
        /// This property can be used to overwrite the default random generator with a custom method
        /// </summary>
        public IRandomBytesGenerator RandomBytesGenerator { get; set; }

        /// <summary>
        /// Stores the reader handles as given. The default generator set here supplies the reader
        /// challenge in Authenticate unless RandomBytesGenerator is replaced before that call.
        /// </summary>
        public MifareDesfire(IntPtr context, IntPtr cardHandle, IntPtr activeProtocol, ICardReader cardReader)
        {
            this._context = context;
            this._cardHandle = cardHandle;
            this._activeProtocol = activeProtocol;
            this._cardReader = cardReader;
            RandomBytesGenerator = new RandomBytesGenerator();
        }

        /// <summary>
        /// Authenticate using the legacy DES/3DES standard
        /// </summary>
        /// <param name="key"></param>
        public MifareDesfireResponseCode Authenticate3DES(byte keyNumber, byte[] key)
        {
            // Legacy mode: the Decrypt and Encrypt helpers leave the IV at zero, so every step of
            // this exchange uses a zero IV.
            return Authenticate(keyNumber, key, AuthenticationMode.BackwardsCompatible);
        }

        /// <summary>
        /// Authenticate using the new ISO/IEC 7816-4 standard
        /// </summary>
        /// <param name="key"></param>
        public MifareDesfireResponseCode AuthenticateISO(byte keyNumber, byte[] key)
        {
            // ISO mode: both steps of the exchange chain the IV, each call using the last
            // ciphertext block of the previous one, with 16- or 24-byte 3DES keys.
            return Authenticate(keyNumber, key, AuthenticationMode.ISO);
        }

        /// <summary>
        /// Authenticate using the new AES standard
        /// </summary>
        /// <param name="key"></param>
        public MifareDesfireResponseCode AuthenticateAES(byte keyNumber, byte[] key)
        {
            // AES mode: the card challenge is 16 bytes and the IV is a 16-byte block;
            // Authenticate's length check accepts 16 or 24 bytes here as in every mode.
            return Authenticate(keyNumber, key, AuthenticationMode.AES);
        }

        /// <summary>
        /// Initiates authentication using a 3k3DES or AES key
        /// </summary>
        /// <param name="key"></param>
        private MifareDesfireResponseCode Authenticate(byte keyNumber, byte[] key, AuthenticationMode authenticationMode = AuthenticationMode.ISO)
        {
            // Only 16- or 24-byte keys pass. A 16-byte key whose two halves are equal is still
            // handled as single DES when the session key is built below.
            if (key.Length != 16 && key.Length != 24)
            {
                throw new Exception(string.Format("Invalid key length, expected 16 or 24 bytes but got {0}", key.Length));
            }

            // To start authentication the command 0x0A is sent first together with the key number
            // No error codes will be responded except the AF that says that additional bytes are expected
            CommandCode command = authenticationMode == AuthenticationMode.ISO ? CommandCode.AUTHENTICATE_ISO : authenticationMode == AuthenticationMode.BackwardsCompatible ? CommandCode.AUTHENTICATE : CommandCode.AUTHENTICATE_AES;
            // The first frame carries only the key number byte; the card answers with its
            // encrypted challenge.
            var response = SendCommand(command, keyNumber);

            // Any status other than ADDITIONAL_FRAME ends the exchange with the card's status. A
            // session that already exists is left in place, because _currentSession is only
            // replaced on full success.
            if (response.Status != MifareDesfireResponseCode.ADDITIONAL_FRAME)
            {
                return response.Status;
            }

            // The challenge length (8 bytes for DES-family ciphers, 16 for AES) also sets how many
            // random bytes the reader generates below.
            if (response.Data.Length != 8 && response.Data.Length != 16)
            {
                throw new Exception(string.Format("Invalid response length from Authenticate1, expected 8 or 16 bytes but got {0}", response.Data.Length));
            }

            var isAES = authenticationMode == AuthenticationMode.AES;

            // Zero IV sized to the cipher block. It is passed by ref, so in ISO and AES modes each
            // call leaves the last ciphertext block in it for the next call.
            var initializationVector = Enumerable.Repeat((byte)0, isAES ? 16 : 8).ToArray();
            byte[] encryptedRandomCard = response.Data;
            byte[] randomCard = Decrypt(authenticationMode, key, ref initializationVector, encryptedRandomCard);
            // The decrypted card challenge is rotated by one byte before it is sent back; the
            // unrotated randomCard is kept for the session key.
            byte[] rotatedRandomCard = Util.RotateBytes(randomCard, 1);

            int length = randomCard.Length;
            // The reader challenge matches the card challenge in length. With 3DES this gives 8 +
            // 8 = 16 plaintext bytes in the next step; with AES, 16 + 16 = 32.
            byte[] randomReader = RandomBytesGenerator.GetRandomBytes(length);

            // Plaintext is the reader challenge followed by the rotated card challenge. In ISO and
            // AES modes the IV after this call is the last ciphertext block, and the card's reply
            // is decrypted against it.
            byte[] authenticationPart2 = Encrypt(authenticationMode, key, ref initializationVector, Util.ConcatenateBytes(randomReader, rotatedRandomCard));
            // GET_NEXT_FRAME answers the pending ADDITIONAL_FRAME with the second half of the
            // exchange; the card must reply OPERATION_OK.
            var responseAuthPart2 = SendCommand(CommandCode.GET_NEXT_FRAME, authenticationPart2);

            if (responseAuthPart2.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return responseAuthPart2.Status;
            }

            // The card returns the reader challenge rotated. Rotating it back by -1 must reproduce
            // randomReader byte for byte, or the result is AUTHENTICATION_ERROR and no session is
            // created.
            byte[] rotatedRandomReader = Decrypt(authenticationMode, key, ref initializationVector, responseAuthPart2.Data);
            rotatedRandomReader = Util.RotateBytes(rotatedRandomReader, -1);

            if (!randomReader.SequenceEqual(rotatedRandomReader))
            {
                return MifareDesfireResponseCode.AUTHENTICATION_ERROR;
            }

            // Session cipher: AES mode always gives AES; otherwise a 24-byte key gives 3K3DES and
            // a 16-byte key gives DES/3DES.
            EncryptionMethod encryptionMethod = EncryptionMethod.DES_3DES;
            if (authenticationMode == AuthenticationMode.AES)
            {
                encryptionMethod = EncryptionMethod.AES;
            }
            else if (key.Length == 24)
            {
                encryptionMethod = EncryptionMethod._3K3DES;
            }

            // Example: a key whose bytes 0–7 equal bytes 8–15 sets singleDes, and the session key
            // then repeats the same 4+4 challenge bytes in both halves.
            bool singleDes = key.Length == 8 || (encryptionMethod == EncryptionMethod.DES_3DES && key.Take(8).SequenceEqual(key.Skip(8).Take(8)));
            var encryptionKey = GenerateSessionKey(encryptionMethod, randomReader, randomCard, singleDes);
            // The session records the selected application and the key number. ChangeKey compares
            // the key number to tell whether the key being changed is the one in use.
            _currentSession = new Session(_selectedApplication, authenticationMode, keyNumber, encryptionMethod, encryptionKey);
            return MifareDesfireResponseCode.OPERATION_OK;
        }

        /// <summary>
        /// NOT SUPPORTED WHEN USING ISO-ADDITIONAL-FRAMES!
        /// TRUE:
        ///     - Allow change master key
        ///     - List applications (directory listing)
        /// FALSE: Requires authentication with master key first except for this settings byte (should be the default behaviour of the card though)
        ///     - create/delete applications and files
        /// </summary>
        /// <param name="masterKeyChangeable">changing of the master key is allowed</param>
        /// <param name="freeDirectoryListAccess">Is it allowed to list the applications without authentication?</param>
        /// <param name="freeCreateDelete">Is it allowed to create and delete applications without authentication?</param>
        /// <param name="keySettingsChangeable">May the settings for the master key change (once the master key is changeable, this can also be defined (only the key itself would be chageable afterwards))</param>
        /// <returns></returns>
        public MifareDesfireResponseCode ChangeCardKeySettings(bool masterKeyChangeable, bool freeDirectoryListAccess, bool freeCreateDelete, bool keySettingsChangeable)
        {
            // The KeySettings value passed is 0, so the high nibble of the settings byte is 0 at
            // any level.
            return ChangeKeySettings(KeySettings.AuthenticateWithApplicationMasterKey, masterKeyChangeable, freeDirectoryListAccess, freeCreateDelete, keySettingsChangeable);
        }

        /// <summary>
        /// NOT SUPPORTED WHEN USING ISO-ADDITIONAL-FRAMES!
        /// Changes the application settings.
        /// TRUE:
        ///     - Allow change master key
        ///     - List applications (directory listing)
        /// FALSE: Requires authentication with master key first except for this settings byte (should be the default behaviour of the card though)
        ///     - create/delete applications and files
        /// </summary>
        /// <param name="changeKeySettings">Defines which key is needed to change the key settings (see <see cref="KeySettings"/>)</param>
        /// <param name="masterKeyChangeable">changing of the master key is allowed</param>
        /// <param name="freeDirectoryListAccess">Is it allowed to list the applications without authentication?</param>
        /// <param name="freeCreateDelete">Is it allowed to create and delete applications without authentication?</param>
        /// <param name="keySettingsChangeable">May the settings for the master key change (once the master key is changeable, this can also be defined (only the key itself would be chageable afterwards))</param>
        /// <returns></returns>
        public MifareDesfireResponseCode ChangeKeySettings(KeySettings changeKeySettings, bool masterKeyChangeable, bool freeDirectoryListAccess, bool freeCreateDelete, bool keySettingsChangeable)
        {
            // A session is needed because the settings byte goes out encrypted with the session
            // key.
            if (_currentSession == null)
            {
                return MifareDesfireResponseCode.AUTHENTICATION_ERROR;
            }

            // At card level the high nibble is forced to 0. Example inside an application:
            // AuthenticateWithKey1 (1) with keySettingsChangeable and masterKeyChangeable gives
            // 0x10 | 0x08 | 0x01 = 0x19.
            byte settings = (byte)((_selectedApplication == 0 ? 0 : ((byte)changeKeySettings) << 4));
            if (keySettingsChangeable) settings |= 1 << 3;
            if (freeCreateDelete) settings |= 1 << 2;
            if (freeDirectoryListAccess) settings |= 1 << 1;
            if (masterKeyChangeable) settings |= 1 << 0;

            // Empty header; the settings byte plus its checksum is padded to a block and
            // encrypted. Example AES: 1 + 4 checksum bytes = 5, padded to 16.
            byte[] data = PrepareCommand(CommandCode.CHANGE_KEY_SETTINGS, new byte[] { }, new byte[] { settings }, CommandAction.Encrypt);
            var response = SendCommand(CommandCode.CHANGE_KEY_SETTINGS, data);
            // The reply is always checked with VerifyMac, in legacy mode too. Its MAC is stripped
            // before the status is returned.
            return ProcessResponse(response.Status, response.Data, ResponseAction.VerifyMac).Status;
        }

        public Response<ApplicationSettings, MifareDesfireResponseCode> GetKeySettings()
        {
            // Plain command. Under an ISO or AES session the command MAC is computed to advance
            // the IV, and the reply MAC is checked and removed.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_KEY_SETTINGS);
            if (response.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return new Response<ApplicationSettings, MifareDesfireResponseCode>(response.Status, null);
            }

            // Byte 0: high nibble is the change-key setting, bits 0–3 are the four flags. Byte 1:
            // bits 6–7 are the cipher, bit 5 a flag, low nibble the key count. Example 0x0F, 0x85
            // gives setting 0, all flags set, cipher 2 (AES), bit 5 clear, 5 keys.
            var accessRights = new ApplicationSettings((KeySettings)(response.Data[0] >> 4), (response.Data[0] & 0x01) > 0, (response.Data[0] & 0x02) > 0, (response.Data[0] & 0x04) > 0, (response.Data[0] & 0x08) > 0, (EncryptionMethod)(response.Data[1] >> 6), (response.Data[1] & 0x20) > 0, response.Data[1] & 0x0F);
            return new Response<ApplicationSettings, MifareDesfireResponseCode>(response.Status, accessRights);
        }

        public MifareDesfireResponseCode ChangeCardMasterKey(EncryptionMethod keyType, byte[] newKey, byte[] currentKey, byte? aesKeyVersion = null)
        {
            // The key number byte carries the new key type in bits 6–7 and key 0 in the low
            // nibble, e.g. AES gives 0x80. ChangeKey compares only the low nibble, so while
            // authenticated with key 0 this takes the same-key path.
            return ChangeKey((byte)((byte)keyType << 6), newKey, currentKey, KeySettings.AuthenticateWithApplicationMasterKey, aesKeyVersion);
        }


        /// <summary>
        /// Builds the key cryptogram by hand rather than through PrepareCommand: the new key (XORed
        /// with the current key when changing another key), an optional AES version byte and
        /// checksums, zero-padded and encrypted with the session.
        /// </summary>
        public MifareDesfireResponseCode ChangeKey(byte keyNumber, byte[] newKey, byte[] currentKey, KeySettings changeKeySettings, byte? aesKeyVersion = null)
        {
            if (_currentSession == null)
            {
                return MifareDesfireResponseCode.AUTHENTICATION_ERROR;
            }

            // Only the low nibble is compared, because the upper bits of keyNumber may carry the
            // key type (see ChangeCardMasterKey).
            bool differentKey = _currentSession.KeyNumber != (keyNumber & 0b1111);
            var data = newKey as IEnumerable<byte>;

            if (differentKey)
            {
                // When changing a key other than the authenticated one, the old and new keys are
                // combined by XOR, so currentKey must be the key now stored in that slot.
                data = currentKey.XorBytes(newKey);
            }

            // The AES key version byte goes after the key material and is covered by the checksum
            // computed next.
            if (aesKeyVersion != null)
            {
                data = data.Concat(new byte[] { (byte)aesKeyVersion });
            }

            // Legacy mode: CRC16 over the key data including any version byte. For a different
            // key, a second CRC16 over the plain new key follows.
            if (_currentSession.AuthenticationMode == AuthenticationMode.BackwardsCompatible)
            {
                data = data.Concat(Crc16(data)).ToArray();

                if (differentKey)
                {
                    data = data.Concat(Crc16(newKey)).ToArray();
                }
            }
            else
            {
                // The CRC32 also covers the command code and key number byte, and for a different
                // key a CRC32 over the plain new key follows.
                byte[] crc = Crc32(new byte[] { (byte)CommandCode.CHANGE_KEY, keyNumber }.Concat(data));
                data = data.Concat(crc).ToArray();

                if (differentKey)
                {
                    data = data.Concat(Crc32(newKey)).ToArray();
                }
            }

            // Zero padding to the session block size. Example AES, same key: 16 + 1 version + 4
            // CRC = 21 bytes, padded to 32; ISO 3DES, same key: 16 + 4 = 20, padded to 24.
            var changeKeyDataToEncrypt = Util.PadToNearestMultipleOf(data, _currentSession.BlockSize, 0x00);
            var encryptedKey = _currentSession.Encrypt(changeKeyDataToEncrypt);
            // The key number byte goes out in plain ahead of the encrypted block; this uses the
            // single-frame sender, so the whole command must fit in one frame.
            var response = SendCommand(CommandCode.CHANGE_KEY, Util.ConcatenateBytes(new[] { keyNumber }, encryptedKey));

            if (response.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return response.Status;
            }
            else if (response.Status == MifareDesfireResponseCode.OPERATION_OK && !differentKey)
            {
                // After the authenticated key itself has changed, the session is dropped and no
                // reply MAC is checked. Until the next authentication, methods that need a session
                // return AUTHENTICATION_ERROR.
                _currentSession = null;
                return MifareDesfireResponseCode.OPERATION_OK;
            }

            // When a different key was changed the session stays, and the reply MAC is verified
            // against it.
            return ProcessResponse(response.Status, response.Data, ResponseAction.VerifyMac).Status;
        }

        public Response<byte, MifareDesfireResponseCode> GetKeyVersion(byte keyNumber)
        {
            // The key number is the only argument, sent in plain with the usual MAC upkeep for ISO
            // and AES sessions.
            byte[] data = new byte[] { keyNumber };
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_KEY_VERSION, data);
            // The first data byte is returned as the version; it only has meaning when the status
            // is OPERATION_OK.
            return new Response<byte, MifareDesfireResponseCode>(response.Status, response.Data.FirstOrDefault());
        }

        public Response<CardVersion, MifareDesfireResponseCode> GetCardVersion()
        {
            // GET_VERSION answers over several frames. The framing SendCommand gathers them into
            // one array before any MAC is checked.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_VERSION);
            if (response.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return new Response<CardVersion, MifareDesfireResponseCode>(response.Status, null);
            }

            // Fields come from fixed offsets: 0–13 single bytes, 14–20 seven bytes, 21–25 five
            // bytes, then bytes 26 and 27. A reply shorter than 28 bytes throws
            // IndexOutOfRangeException.
            var version = new CardVersion(response.Data[0], response.Data[1], response.Data[2], response.Data[3], response.Data[4], response.Data[5], response.Data[6], response.Data[7], response.Data[8], response.Data[9], response.Data[10], response.Data[11], response.Data[12], response.Data[13], response.Data.Skip(14).Take(7).ToArray(), response.Data.Skip(21).Take(5).ToArray(), (response.Data[26] >> 4) * 10 + (response.Data[26] & 0x0F), (response.Data[27] >> 4) * 10 + (response.Data[27] & 0x0F));
            return new Response<CardVersion, MifareDesfireResponseCode>(response.Status, version);
        }

        public Response<int, MifareDesfireResponseCode> GetFreeMemory()
        {
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.FREE_MEMORY);
            // A reply with fewer than 3 bytes returns 0 with the card's status, so OPERATION_OK
            // with 0 is possible.
            if (response.Status != MifareDesfireResponseCode.OPERATION_OK || response.Data.Length < 3)
            {
                return new Response<int, MifareDesfireResponseCode>(response.Status, 0);
            }

            // 24-bit little-endian size. Example 0x00, 0x1C, 0x00 gives 0x1C00 = 7168 bytes.
            var result = response.Data[0] + (response.Data[1] << 8) + (response.Data[2] << 16);
            return new Response<int, MifareDesfireResponseCode>(response.Status, result);
        }

        public MifareDesfireResponseCode SetConfiguration(bool disableCardFormatting, bool enableRandomID)
        {
            // A session is needed because the configuration byte is sent encrypted.
            if (_currentSession == null)
            {
                return MifareDesfireResponseCode.AUTHENTICATION_ERROR;
            }

            // The header option byte goes out in plain and selects the flags form; SetDefaultKey
            // uses option 0x01 of the same command.
            byte[] header = new byte[] { 0x00 };
            // Bit 0 disables formatting and bit 1 enables the random ID, e.g. both true gives
            // 0x03.
            byte[] data = new byte[] { (byte)((disableCardFormatting ? 0x01 : 0) | (enableRandomID ? 0x02 : 0)) };

            return SendCommand(CommandAction.Encrypt, ResponseAction.VerifyMacIfNewAuth, CommandCode.SET_CONFIGURATION, header, data).Status;
        }

        /// <summary>
        /// Frees the card to the default state, don't use unless really needed and only when you know what you are really doing!!
        /// </summary>
        /// <param name="key"></param>
        /// <param name="keyVersion"></param>
        public MifareDesfireResponseCode SetDefaultKey(byte[] key, byte keyVersion)
        {
            if (_currentSession == null)
            {
                return MifareDesfireResponseCode.AUTHENTICATION_ERROR;
            }

            byte[] header = new byte[] { 0x01 };
            // The key is zero-padded to a multiple of 24 bytes (16 becomes 24), and the version
            // byte follows, so a 16-byte key gives 25 bytes before checksum, padding and
            // encryption.
            byte[] data = Util.ConcatenateBytes(key.PadToNearestMultipleOf(24, 0x00), new[] { keyVersion });

            return SendCommand(CommandAction.Encrypt, ResponseAction.VerifyMacIfNewAuth, CommandCode.SET_CONFIGURATION, header, data).Status;
        }

        /// <summary>
        /// ATS defines the communication protocol with the card.
        /// Don't use unless really needed and only when you know what you are really doing!
        /// </summary>
        public MifareDesfireResponseCode SetATS()
        {
            // Always throws; there is no card command behind this method.
            throw new NotImplementedException("ATS is not necessary for normal Desfire operations.");
        }

        public MifareDesfireResponse GetCardUID()
        {
            // Without a session the reply could not be decrypted, so the call returns early
            // without talking to the card.
            if (_currentSession == null)
                return new MifareDesfireResponse(MifareDesfireResponseCode.AUTHENTICATION_ERROR, null);

            // The command itself is not encrypted, but the result is.
            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.Decrypt, CommandCode.GET_CARD_UID);
        }

        /// <summary>
        /// Format PICC is a command to throw out all applications and data on the card! Removes all files and applications as well as resetting all key settings and keys.
        /// </summary>
        /// <returns></returns>
        public MifareDesfireResponseCode FormatCard()
        {
            // Requires a session. The command itself carries no data, only MAC upkeep for ISO and
            // AES sessions.
            if (_currentSession == null)
                return MifareDesfireResponseCode.AUTHENTICATION_ERROR;

            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.FORMAT_PICC).Status;
        }

        /// <summary>
        /// Returns a list of application IDs for applications stored on the card.
        /// Each list entry consists of 3 bytes that uniquely specify the corresponding application
        /// This call is from the PICC level (must be authentified)
        /// </summary>
        /// <returns></returns>
        public Response<int[], MifareDesfireResponseCode> GetApplicationIDs()
        {
            // The reply may span frames; all frames are concatenated and MAC-stripped before
            // parsing.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_APPLICATION_IDS);

            if (response.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return new Response<int[], MifareDesfireResponseCode>(response.Status, new int[] { });
            }

            // Each ID is 3 bytes, little-endian; integer division drops any trailing partial
            // entry. On error an empty array comes back.
            int[] resultApplicationIds = new int[response.Data.Length / 3];
            for (int i = 0; i < resultApplicationIds.Length; i++)
            {
                // Example bytes 0x01, 0x02, 0x03 give 0x030201.
                resultApplicationIds[i] = response.Data[3 * i] + (response.Data[(3 * i) + 1] << 8) + (response.Data[(3 * i) + 2] << 16);
            }

            return new Response<int[], MifareDesfireResponseCode>(response.Status, resultApplicationIds);
        }

        /// <summary>
        /// Returns a list of applications with their ID, Encryption types and DF Names
        /// This call is from the PICC level (must be authentified)
        /// </summary>
        /// <returns></returns>
        public Response<ApplicationInfo[], MifareDesfireResponseCode> GetDFNames()
        {
            List<ApplicationInfo> applicationInfos = new List<ApplicationInfo>();
            // The callback receives the processed data cut back into the original frame sizes, and
            // each non-empty piece is parsed as one ApplicationInfo, so the list holds one entry
            // per frame.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_DF_NAMES, null, null, (data) =>
            {
                applicationInfos.Add(ApplicationInfo.Parse(data));
            });

            // The callback runs only on OPERATION_OK, so on error the array is empty and only the
            // status tells why.
            return new Response<ApplicationInfo[], MifareDesfireResponseCode>(response.Status, applicationInfos.ToArray());
        }

        /// <summary>
        /// Selects the PICC (card) level for future commands
        /// </summary>
        public MifareDesfireResponseCode SelectCardLevel()
        {
            // Card level is application ID 0; selecting it also drops any session.
            return SelectApplication(0);
        }

        /// <summary>
        /// Selects the Application for future commands (most commands require an authentication and verify the own access rights for a key against an applications settings)
        /// </summary>
        /// <param name="applicationID"></param>
        /// <returns></returns>
        public MifareDesfireResponseCode SelectApplication(int applicationID)
        {
            // The ID is sent as 3 bytes, little-endian: 0x123456 gives 0x56, 0x34, 0x12.
            var response = SendCommand(CommandCode.SELECT_APPLICATION, new byte[] { (byte)(applicationID & 0xff), (byte)(applicationID >> 8 & 0xff), (byte)(applicationID >> 16 & 0xff) });
            if (response.Status == MifareDesfireResponseCode.OPERATION_OK)
            {
                // Only a successful select updates the level and clears the session; a failed
                // select keeps both.
                _selectedApplication = applicationID;
                _currentSession = null;
            }

            return response.Status;
        }

        /// <summary>
        /// Creates an application with up to 14 keys for authentication and access restrictions
        /// Encryption method: always two bits: 00 = DES/3DES, 01 = 3K3DES, 10 = AES
        /// </summary>
        public MifareDesfireResponseCode CreateApplication(int applicationID, KeySettings changeKeySettings, bool masterKeyChangeable, bool freeDirectoryListAccess, bool freeCreateDelete, bool keySettingsChangeable, int numberOfKeys, bool supportIsoFileIdentifiers, EncryptionMethod applicationEncryptionMethod, int? isoFileID = null, byte[] dfName = null)
        {
            // The settings byte uses the same layout as ChangeKeySettings, but the high nibble is
            // always sent here.
            byte settings = (byte)(((byte)changeKeySettings) << 4);
            if (masterKeyChangeable) settings |= 1 << 0;
            if (freeDirectoryListAccess) settings |= 1 << 1;
            if (freeCreateDelete) settings |= 1 << 2;
            if (keySettingsChangeable) settings |= 1 << 3;

            // Low nibble holds the key count, bits 6–7 the cipher. Example: 3 AES keys give 0x83,
            // and with ISO file IDs bit 5 is set as well, giving 0xA3.
            byte keyType = (byte)((numberOfKeys & 0b1111) | (((byte)applicationEncryptionMethod) << 6));
            if (supportIsoFileIdentifiers) keyType |= 1 << 5;

            // Layout: 3-byte little-endian application ID, settings byte, key-type byte, then the
            // optional parts.
            var data = (IEnumerable<byte>)new byte[] { (byte)(applicationID & 0xff), (byte)(applicationID >> 8 & 0xff), (byte)(applicationID >> 16 & 0xff), settings, keyType };
            if (isoFileID != null)
            {
                // The optional ISO file ID adds 2 bytes, little-endian, before any DF name.
                data = data.Concat(new byte[] { (byte)(isoFileID & 0xff), (byte)(isoFileID >> 8 & 0xff) });
            }

            if (dfName != null)
            {
                // The DF name is appended last as given; when isoFileID is null it follows the
                // key-type byte directly.
                data = data.Concat(dfName);
            }

            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.CREATE_APPLICATION, data).Status;
        }

        public MifareDesfireResponseCode DeleteApplication(int applicationID)
        {
            // Same 3-byte little-endian ID encoding as SelectApplication.
            byte[] data = new byte[] { (byte)(applicationID & 0xff), (byte)(applicationID >> 8 & 0xff), (byte)(applicationID >> 16 & 0xff) };

            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.DELETE_APPLICATION, data).Status;
        }

        /// <summary>
        /// Returns the IDs of the active files within the currecnt app
        /// </summary>
        public MifareDesfireResponse GetFileIDs()
        {
            // Returns the card's raw ID bytes, with the MAC removed under an ISO or AES session.
            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_FILE_IDS);
        }

        public Response<int[], MifareDesfireResponseCode> GetIsoFileIDs()
        {
            // Sent like GetFileIDs: extra frames are gathered, and under an ISO or AES session the
            // command MAC keeps the IV in step and the reply MAC is checked and removed.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_ISO_FILE_IDS);
            var data = response.Data;

            // Each ISO file ID is 2 bytes, little-endian: 0x00, 0x3F gives 0x3F00. An error
            // leaves no data and so no IDs.
            int[] resultFileIds = new int[data.Length / 2];
            for (int i = 0; i < resultFileIds.Length; i++)
            {
                resultFileIds[i] = data[i * 2] + (data[i * 2 + 1] << 8);
            }

            return new Response<int[], MifareDesfireResponseCode>(response.Status, resultFileIds);
        }

        public Response<FileSettings, MifareDesfireResponseCode> GetFileSettings(byte fileNumber)
        {
            // Under an ISO or AES session the command MAC keeps the IV in step and the reply MAC
            // is checked and removed, as for GetFileIDs.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.GET_FILE_SETTINGS, new byte[] { fileNumber });

            if (response.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return new Response<FileSettings, MifareDesfireResponseCode>(response.Status, null);
            }

            // Byte 0 is the file type and byte 1 the communication mode; both are cast straight to
            // the enums.
            FileType fileType = (FileType)response.Data[0];
            var communicationMode = (CommunicationMode)response.Data[1];
            // Bytes 2 and 3 carry four access nibbles in ChangeFileSettings' order: byte 2 high =
            // read-and-write, byte 2 low = change settings, byte 3 high = read, byte 3 low = write.
            var readAndWriteAccess = (FileAccessRights)(response.Data[2] >> 4);
            var changeSettingsAccess = (FileAccessRights)(response.Data[2] & 0b1111);
            var readAccess = (FileAccessRights)(response.Data[3] >> 4);
            var writeAccess = (FileAccessRights)(response.Data[3] & 0b1111);
            FileSettings fileSetting = null;
            if (fileType == FileType.StandardFile || fileType == FileType.BackupFile)
            {
                // Data and backup files: a 3-byte little-endian size. Example 0x00, 0x01, 0x00
                // gives 256.
                int fileSize = response.Data[4] + (response.Data[5] << 8) + (response.Data[6] << 16);
                fileSetting = new FileSettings(fileType, communicationMode, readAndWriteAccess, changeSettingsAccess, readAccess, writeAccess, fileSize);
            }
            else if (fileType == FileType.ValueFile)
            {
                // Value files: three 4-byte little-endian signed values. In the default unchecked
                // context 0xFF, 0xFF, 0xFF, 0xFF gives -1.
                int lowerLimit = response.Data[4] + (response.Data[5] << 8) + (response.Data[6] << 16) + (response.Data[7] << 24);
                int upperLimit = response.Data[8] + (response.Data[9] << 8) + (response.Data[10] << 16) + (response.Data[11] << 24);
                int value = response.Data[12] + (response.Data[13] << 8) + (response.Data[14] << 16) + (response.Data[15] << 24);
                // Bit 0 is limited credit; bit 1 (free GetValue) does not matter here.
                bool limitedCreditEnabled = (response.Data[16] & 0x01) != 0;
                fileSetting = new FileSettings(fileType, communicationMode, readAndWriteAccess, changeSettingsAccess, readAccess, writeAccess, lowerLimit, upperLimit, value, limitedCreditEnabled);
            }
            else if (fileType == FileType.LinearRecord || fileType == FileType.CyclicRecord)
            {
                // Record files: record size, maximum count and current count, each 3 bytes
                // little-endian.
                int recordSize = response.Data[4] + (response.Data[5] << 8) + (response.Data[6] << 16);
                int maxNumberOfRecords = response.Data[7] + (response.Data[8] << 8) + (response.Data[9] << 16);
                int currentNumberOfRecords = response.Data[10] + (response.Data[11] << 8) + (response.Data[12] << 16);
                fileSetting = new FileSettings(fileType, communicationMode, readAndWriteAccess, changeSettingsAccess, readAccess, writeAccess, recordSize, maxNumberOfRecords, currentNumberOfRecords);
            }

            // An unrecognised file type returns OPERATION_OK with null settings.
            return new Response<FileSettings, MifareDesfireResponseCode>(response.Status, fileSetting);
        }

        public MifareDesfireResponseCode ChangeFileSettings(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess, FileAccessRights writeAccess, FileAccessRights readAndWriteAccess, FileAccessRights changeSettingsAccess)
        {
            // Without a session (a file with free change access) the command goes out plain and
            // the card's status comes back unchecked. In this payload the first access byte holds
            // read-and-write (high nibble) and change settings (low nibble), and the second holds
            // read (high) and write (low).
            byte[] data = new byte[] { fileNumber, (byte)communicationMode, (byte)(((byte)readAndWriteAccess << 4) | (byte)changeSettingsAccess), (byte)(((byte)readAccess << 4) | (byte)writeAccess) };

            // We process this response with the CMAC, because apparently some cards respond with an error code the payload and a second byte 0x00 at the end
            _currentSession?.CMAC(CommandCode.CHANGE_FILE_SETTINGS, data);
            // The MAC computed just above is not sent. Computing it advances the session IV, so
            // the card's reply can be checked against the right chaining value.
            var response = SendCommand(CommandCode.CHANGE_FILE_SETTINGS, data);
            bool isCmacValid = _currentSession == null || _currentSession.IsCmacValid(response.Status, response.Data);
            // A bad MAC only counts on OPERATION_OK under an ISO or AES session. Legacy sessions
            // and error statuses return the card's status unchanged.
            if (response.Status == MifareDesfireResponseCode.OPERATION_OK && !isCmacValid && !_currentSession.IsBackwardsCompatible)
            {
                return MifareDesfireResponseCode.INTEGRITY_ERROR;
            }

            return response.Status;
        }

        public MifareDesfireResponseCode CreateStandardDataFile(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess, FileAccessRights writeAccess, FileAccessRights readAndWriteAccess, FileAccessRights changeSettingsAccess, int fileSize, int? isoFileId = null)
        {
            // For the command: (2 bytes isoFile Id)
            var commandData = MifareDesfireUtil.GetCreateFileCommandArguments(fileNumber, communicationMode, readAccess, writeAccess, readAndWriteAccess, changeSettingsAccess, isoFileId);
            // Size is appended as 3 bytes, little-endian, after the shared file arguments: 256
            // gives 0x00, 0x01, 0x00.
            commandData = commandData.Concat(new byte[] { (byte)(fileSize & 0xff), (byte)(fileSize >> 8 & 0xff), (byte)(fileSize >> 16 & 0xff) });
            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.CREATE_STD_DATA_FILE, commandData).Status;
        }

        public MifareDesfireResponseCode CreateBackupDataFile(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess, FileAccessRights writeAccess, FileAccessRights readAndWriteAccess, FileAccessRights changeSettingsAccess, int fileSize, int? isoFileId = null)
        {
            // For the command: (2 bytes isoFile Id) 
            var commandData = MifareDesfireUtil.GetCreateFileCommandArguments(fileNumber, communicationMode, readAccess, writeAccess, readAndWriteAccess, changeSettingsAccess, isoFileId);
            // Same layout as the standard data file, under the backup file command code.
            commandData = commandData.Concat(new byte[] { (byte)(fileSize & 0xff), (byte)(fileSize >> 8 & 0xff), (byte)(fileSize >> 16 & 0xff) });
            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.CREATE_BACKUP_DATA_FILE, commandData).Status;
        }

        public MifareDesfireResponseCode CreateValueFile(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess, FileAccessRights writeAccess, FileAccessRights readAndWriteAccess, FileAccessRights changeSettingsAccess, int lowerLimit, int upperLimit, int initialValue, bool enableLimitedCredit, bool freeGetValue, int? isoFileId = null)
        {
            // For the command: (2 bytes isoFile Id) 
            var commandData = MifareDesfireUtil.GetCreateFileCommandArguments(fileNumber, communicationMode, readAccess, writeAccess, readAndWriteAccess, changeSettingsAccess, isoFileId);
            // The limits and initial value are 4 bytes each, little-endian (1000 gives 0xE8, 0x03,
            // 0x00, 0x00). The last byte sets bit 0 for limited credit and bit 1 for free
            // GetValue.
            commandData = commandData.Concat(new byte[] { (byte)(lowerLimit & 0xff), (byte)(lowerLimit >> 8 & 0xff), (byte)(lowerLimit >> 16 & 0xff), (byte)(lowerLimit >> 24 & 0xff), (byte)(upperLimit & 0xff), (byte)(upperLimit >> 8 & 0xff), (byte)(upperLimit >> 16 & 0xff), (byte)(upperLimit >> 24 & 0xff), (byte)(initialValue & 0xff), (byte)(initialValue >> 8 & 0xff), (byte)(initialValue >> 16 & 0xff), (byte)(initialValue >> 24 & 0xff), (byte)((enableLimitedCredit ? 0x01 : 0) | (freeGetValue ? 0x02 : 0)) });

            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.CREATE_VALUE_FILE, commandData).Status;
        }

        public MifareDesfireResponseCode CreateLinearRecordFile(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess, FileAccessRights writeAccess, FileAccessRights readAndWriteAccess, FileAccessRights changeSettingsAccess, int recordSize, int maxNumberOfRecords, int? isoFileId = null)
        {
            // For the command: (2 bytes isoFile Id) 
            var commandData = MifareDesfireUtil.GetCreateRecordCommandArguments(fileNumber, communicationMode, readAccess, writeAccess, readAndWriteAccess, changeSettingsAccess, recordSize, maxNumberOfRecords, isoFileId);
            // Record size and maximum count are encoded by the shared helper; only the command
            // code differs from the cyclic variant.
            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.CREATE_LINEAR_RECORD_FILE, commandData).Status;
        }

        public MifareDesfireResponseCode CreateCyclicRecordFile(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess, FileAccessRights writeAccess, FileAccessRights readAndWriteAccess, FileAccessRights changeSettingsAccess, int recordSize, int maxNumberOfRecords, int? isoFileId = null)
        {
            // For the command: (2 bytes isoFile Id) 
            var commandData = MifareDesfireUtil.GetCreateRecordCommandArguments(fileNumber, communicationMode, readAccess, writeAccess, readAndWriteAccess, changeSettingsAccess, recordSize, maxNumberOfRecords, isoFileId);
            return SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.CREATE_CYCLIC_RECORD_FILE, commandData).Status;
        }

        public MifareDesfireResponseCode DeleteFile(byte fileId)
        {
            // Plain command. Under an ISO or AES session the command MAC is computed and the reply
            // MAC checked, so the session IV advances as the card's does.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.DELETE_FILE, new byte[] { fileId });

            return response.Status;
        }

        public MifareDesfireResponse ReadData(byte fileNumber, int offset, int length, CommunicationMode communicationMode, FileAccessRights readAccess)
        {
            // File number, then the offset and length as 3 bytes each, little-endian: offset 300
            // gives 0x2C, 0x01, 0x00.
            byte[] data = new byte[] { fileNumber, (byte)(offset & 0xff), (byte)(offset >> 8 & 0xff), (byte)(offset >> 16 & 0xff), (byte)(length & 0xff), (byte)(length >> 8 & 0xff), (byte)(length >> 16 & 0xff) };

            // The response handling comes from the file's mode and read right, not from the card;
            // without a session the reply is returned raw.
            var responseAction = GetReadResponseAction(communicationMode, readAccess);
            // A read larger than one frame arrives over several frames that are joined before MAC
            // checking or decryption.
            return SendCommand(CommandAction.UpdateMacIfNewAuth, responseAction, CommandCode.READ_DATA, data);
        }

        public MifareDesfireResponseCode WriteData(byte fileNumber, int offset, byte[] data, CommunicationMode communicationMode)
        {
            // The length field always comes from data.Length, 3 bytes little-endian.
            byte[] header = new byte[] { fileNumber, (byte)(offset & 0xff), (byte)(offset >> 8 & 0xff), (byte)(offset >> 16 & 0xff), (byte)(data.Length & 0xff), (byte)(data.Length >> 8 & 0xff), (byte)(data.Length >> 16 & 0xff) };

            var commandAction = GetWriteCommandAction(communicationMode);

            // Encrypt and AttachMac both need the session key, so they fail early without one;
            // Plain (UpdateMacIfNewAuth) proceeds without a session.
            if (commandAction != CommandAction.UpdateMacIfNewAuth && _currentSession == null)
            {
                return MifareDesfireResponseCode.AUTHENTICATION_ERROR;
            }

            // The reply MAC is checked with VerifyMac whenever a session exists; without one the
            // status comes back unprocessed.
            return SendCommand(commandAction, ResponseAction.VerifyMac, CommandCode.WRITE_DATA, header, data).Status;
        }

        public Response<int, MifareDesfireResponseCode> GetValue(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess)
        {
            byte[] data = new byte[] { fileNumber };
            // As in ReadData, the reply is MAC-checked or deciphered as the file's mode and read
            // right ask before the value is read.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, GetReadResponseAction(communicationMode, readAccess), CommandCode.GET_VALUE, data);

            if (response.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return new Response<int, MifareDesfireResponseCode>(response.Status, 0);
            }

            // 4-byte little-endian signed value; a reply shorter than 4 bytes throws
            // IndexOutOfRangeException.
            int value = response.Data[0] + (response.Data[1] << 8) + (response.Data[2] << 16) + (response.Data[3] << 24);

            return new Response<int, MifareDesfireResponseCode>(response.Status, value);
        }

        public MifareDesfireResponseCode Credit(byte fileNumber, int value, CommunicationMode communicationMode)
        {
            byte[] header = new byte[] { fileNumber };
            // The amount is 4 bytes, little-endian: 1000 gives 0xE8, 0x03, 0x00, 0x00.
            byte[] data = new byte[] { (byte)(value & 0xff), (byte)(value >> 8 & 0xff), (byte)(value >> 16 & 0xff), (byte)(value >> 24 & 0xff) };

            // Encyphered and Mac modes use the session key in PrepareCommand, so they need an
            // authenticated session.
            var commandAction = GetWriteCommandAction(communicationMode);

            // The file number header stays plain; only the value bytes are encrypted or MACed.
            return SendCommand(commandAction, ResponseAction.VerifyMacIfNewAuth, CommandCode.CREDIT, header, data).Status;
        }

        public MifareDesfireResponseCode Debit(byte fileNumber, int value, CommunicationMode communicationMode)
        {
            byte[] header = new byte[] { fileNumber };
            // Same 4-byte encoding as Credit, sent under the debit command code.
            byte[] data = new byte[] { (byte)(value & 0xff), (byte)(value >> 8 & 0xff), (byte)(value >> 16 & 0xff), (byte)(value >> 24 & 0xff) };

            var commandAction = GetWriteCommandAction(communicationMode);

            return SendCommand(commandAction, ResponseAction.VerifyMacIfNewAuth, CommandCode.DEBIT, header, data).Status;
        }

        public MifareDesfireResponseCode LimitedCredit(byte fileNumber, int value, CommunicationMode communicationMode)
        {
            byte[] header = new byte[] { fileNumber };
            // Same 4-byte encoding as Credit, sent under the limited credit command code.
            byte[] data = new byte[] { (byte)(value & 0xff), (byte)(value >> 8 & 0xff), (byte)(value >> 16 & 0xff), (byte)(value >> 24 & 0xff) };

            var commandAction = GetWriteCommandAction(communicationMode);

            return SendCommand(commandAction, ResponseAction.VerifyMacIfNewAuth, CommandCode.LIMITED_CREDIT, header, data).Status;
        }

        public MifareDesfireResponseCode WriteRecord(byte fileNumber, int offset, int length, byte[] data, CommunicationMode communicationMode)
        {
            // The length field is taken from data.Length, not from the length parameter.
            byte[] header = new byte[] { fileNumber, (byte)(offset & 0xff), (byte)(offset >> 8 & 0xff), (byte)(offset >> 16 & 0xff), (byte)(data.Length & 0xff), (byte)(data.Length >> 8 & 0xff), (byte)(data.Length >> 16 & 0xff) };

            var commandAction = GetWriteCommandAction(communicationMode);

            return SendCommand(commandAction, ResponseAction.VerifyMacIfNewAuth, CommandCode.WRITE_RECORD, header, data).Status;
        }

        public Response<byte[][], MifareDesfireResponseCode> ReadRecords(byte fileNumber, int recordOffset, int numberOfRecords, CommunicationMode communicationMode, FileAccessRights readAccess)
        {
            // The record offset and record count are each 3 bytes, little-endian.
            byte[] data = new byte[] { fileNumber, (byte)(recordOffset & 0xff), (byte)(recordOffset >> 8 & 0xff), (byte)(recordOffset >> 16 & 0xff), (byte)(numberOfRecords & 0xff), (byte)(numberOfRecords >> 8 & 0xff), (byte)(numberOfRecords >> 16 & 0xff) };

            var responseAction = GetReadResponseAction(communicationMode, readAccess);
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, responseAction, CommandCode.READ_RECORDS, data);

            if (response.Status != MifareDesfireResponseCode.OPERATION_OK)
            {
                return new Response<byte[][], MifareDesfireResponseCode>(response.Status, new byte[][] { });
            }

            // The reply is split evenly by the requested count: 48 bytes for 3 records gives 16
            // bytes each. A count of 0 throws DivideByZeroException.
            int sizePerRecord = response.Data.Length / numberOfRecords;
            var result = new List<byte[]>();

            for (int i = 0; i < numberOfRecords; i++)
            {
                // Each slice is copied out as its own array, in the order the records arrived.
                result.Add(response.Data.Skip(i * sizePerRecord).Take(sizePerRecord).ToArray());
            }

            return new Response<byte[][], MifareDesfireResponseCode>(response.Status, result.ToArray());
        }

        public MifareDesfireResponseCode ClearRecordFile(byte fileNumber, CommunicationMode communicationMode, FileAccessRights readAccess)
        {
            byte[] data = new byte[] { fileNumber };
            // Only the file number is sent; the reply MAC is checked under an ISO or AES session.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.CLEAR_RECORDS_FILE, data);

            return response.Status;
        }

        public MifareDesfireResponseCode CommitTransaction()
        {
            // No data sent; under an ISO or AES session the command MAC keeps the IV in step and
            // the reply MAC is checked.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.COMMIT_TRANSACTION);

            return response.Status;
        }

        public MifareDesfireResponseCode AbortTransaction()
        {
            // Same exchange as CommitTransaction, with the abort command code.
            var response = SendCommand(CommandAction.UpdateMacIfNewAuth, ResponseAction.VerifyMacIfNewAuth, CommandCode.ABORT_TRANSACTION);

            return response.Status;
        }

        /// <summary>
        /// Sends a long command that's data is likely bigger than the frame can contain. That's why the command will be split up into the max size
        /// </summary>
        /// <param name="commandAction"></param>
        /// <param name="responseAction"></param>
        /// <param name="command"></param>
        /// <param name="commandHeader"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private MifareDesfireResponse SendCommand(CommandAction commandAction, ResponseAction responseAction, CommandCode command, IEnumerable<byte> commandHeader = null, IEnumerable<byte> data = null, Action<byte[]> frameCallback = null)
        {
            // Payload bytes per outgoing frame. Example: a 120-byte payload goes out as 54 bytes
            // with the real command, then 54 and 12 with GET_NEXT_FRAME.
            int maximumFrameSize = 54;
            int currentFrameSize = maximumFrameSize;
            // The whole payload is MACed or encrypted before it is split, so the checksum and MAC
            // cover all the data, not one frame.
            byte[] finalCommand = PrepareCommand(command, commandHeader ?? new byte[] { }, data ?? new byte[] { }, commandAction);
            byte[] partialFinalCommand = finalCommand.Take(maximumFrameSize).ToArray();
            // Only the first slice goes under the real command code.
            var currentResponse = SendCommand(command, partialFinalCommand);
            List<byte> resultData = new List<byte>(currentResponse.Data);

            List<int> additionalFramesSizes = new List<int>();
            // Frame sizes are recorded so the callback can receive the processed data split back
            // into the frames it arrived in.
            additionalFramesSizes.Add(currentResponse.Data.Length);

            while (currentResponse.Status == MifareDesfireResponseCode.ADDITIONAL_FRAME)
            {
                // Once the payload is used up, Skip yields an empty array, so GET_NEXT_FRAME goes
                // out with no data and only fetches more reply frames.
                currentResponse = SendCommand(CommandCode.GET_NEXT_FRAME, finalCommand.Skip(currentFrameSize).Take(maximumFrameSize).ToArray());
                currentFrameSize += maximumFrameSize;

                resultData.AddRange(currentResponse.Data);
                additionalFramesSizes.Add(currentResponse.Data.Length);
            }

            // One ProcessResponse runs over all frames joined, because a MAC or ciphertext spans
            // them; the status checked is the last frame's.
            var processedResult = ProcessResponse(currentResponse.Status, resultData.ToArray(), responseAction);

            if (frameCallback != null && processedResult.Status == MifareDesfireResponseCode.OPERATION_OK)
            {
                int totalReadBytes = 0;
                foreach (int additionalFrameSize in additionalFramesSizes)
                {
                    // The MAC was cut from the end, so the last pieces shrink. Example: frames 20,
                    // 20 and 8 with an 8-byte MAC leave 40 bytes, giving pieces of 20 and 20, and
                    // the empty last piece is skipped.
                    int length = Math.Min(processedResult.Data.Length - totalReadBytes, additionalFrameSize);
                    if (length > 0)
                    {
                        frameCallback.Invoke(processedResult.Data.Skip(totalReadBytes).Take(length).ToArray());
                    }
                    totalReadBytes += length;
                }
            }

            return processedResult;
        }

        /// <summary>
        /// Use to send a single frame command.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private MifareDesfireResponse SendCommand(CommandCode command, params byte[] data)
        {
            List<byte> commandBytes = new List<byte>();
            // ISO 7816-4 style wrapping: CLA 0x90, INS = command code, P1 and P2 zero, then Lc and
            // data only when data is present, and a zero Le.
            commandBytes.Add(0x90);
            commandBytes.Add((byte)command);
            commandBytes.Add(0x00);
            commandBytes.Add(0x00);

            if (data.Length > 0)
            {
                // Lc is a single byte; the framing caller keeps each frame at 54 bytes or less.
                commandBytes.Add((byte)data.Length);
                commandBytes.AddRange(data);
            }

            commandBytes.Add(0x00);

            // The reader returns the card's status and data already parsed into a
            // MifareDesfireResponse.
            var response = _cardReader.TransmitData<MifareDesfireResponse>(_cardHandle, _context, commandBytes, false);
            return response;
        }

        private byte[] PrepareCommand(CommandCode commandCode, IEnumerable<byte> commandHeader, IEnumerable<byte> data, CommandAction commandAction)
        {
            var commandData = data;
            // UpdateMacIfNewAuth computes a MAC only under an ISO or AES session. UpdateMac and
            // AttachMac always do and need a session.
            if (commandAction == CommandAction.UpdateMac ||
                commandAction == CommandAction.AttachMac ||
                (commandAction == CommandAction.UpdateMacIfNewAuth &&
                    _currentSession != null &&
                    _currentSession.AuthenticationMode != AuthenticationMode.BackwardsCompatible))
            {
                // The MAC is always computed in this branch because doing so advances the session
                // IV; it is only appended to the data for AttachMac.
                var mac = _currentSession.CMAC(commandCode, commandHeader, data);
                if (commandAction == CommandAction.AttachMac)
                {
                    commandData = data.Concat(mac);
                }
            }
            else if (commandAction == CommandAction.Encrypt)
            {
                // Checksum before encryption: CRC16 over the data in legacy mode, CRC32 over
                // command code, header and data otherwise.
                var crc = _currentSession.CRC(commandCode, commandHeader, data);
                // Zero padding to the block size: 5 data bytes plus a 4-byte CRC32 gives 9, padded
                // to 16 under AES or 16 under 3DES.
                var dataToEncrypt = data.Concat(crc).PadToNearestMultipleOf(_currentSession.BlockSize, 0x00);
                commandData = _currentSession.Encrypt(dataToEncrypt);
            }

            // The header always travels in plain ahead of the processed data.
            return Util.ConcatenateBytes(commandHeader, commandData);
        }

        private MifareDesfireResponse ProcessResponse(MifareDesfireResponseCode status, byte[] data, ResponseAction responseAction)
        {
            if (status != MifareDesfireResponseCode.OPERATION_OK)
            {
                // Any non-OK status drops the reply data, so callers get only the status.
                return new MifareDesfireResponse(status);
            }
            else if (_currentSession == null)
            {
                // Without a session nothing can be checked or decrypted, so the data comes back as
                // received.
                return new MifareDesfireResponse(status, data);
            }

            // VerifyMacIfNewAuth only checks in ISO or AES sessions; VerifyMac checks in legacy
            // sessions too.
            if (responseAction == ResponseAction.VerifyMac || (responseAction == ResponseAction.VerifyMacIfNewAuth && _currentSession.AuthenticationMode != AuthenticationMode.BackwardsCompatible))
            {
                if (!_currentSession.IsCmacValid(status, data))
                {
                    return new MifareDesfireResponse(MifareDesfireResponseCode.INTEGRITY_ERROR);
                }

                // The trailing MAC is stripped so callers see only the payload: 8 bytes in ISO or
                // AES, 4 in legacy.
                data = data.Take(data.Length - _currentSession.CmacLength).ToArray();
            }

            if (responseAction == ResponseAction.Decrypt && data.Length > 0)
            {
                // Decryption uses the session IV; in ISO and AES modes it leaves the last
                // ciphertext block as the new IV.
                byte[] deciphered = _currentSession.Decrypt(data);
                // Checksum length: 2 bytes of CRC16 in legacy mode, 4 bytes of CRC32 otherwise,
                // first taken from the end after trailing zero bytes are removed. The checksum may
                // itself end in zero bytes, so while it does not match, one more of the removed
                // bytes is given back.
                int checkSumSize = _currentSession.AuthenticationMode == AuthenticationMode.BackwardsCompatible ? 2 : 4;
                for (int length = Util.RemovePadding(deciphered, 0x00).Length; ; length++)
                {
                    byte[] crc = deciphered.Skip(length - checkSumSize).Take(checkSumSize).ToArray();
                    data = deciphered.Take(length - checkSumSize).ToArray();

                    // Outside legacy mode the CRC32 covers the data followed by the status byte.
                    byte[] calculatedCrc = _currentSession.AuthenticationMode == AuthenticationMode.BackwardsCompatible ? Crc16(data) : Crc32(data.Concat(new byte[] { (byte)status }));
                    if (calculatedCrc.SequenceEqual(crc))
                    {
                        break;
                    }
                    else if (length >= deciphered.Length)
                    {
                        return new MifareDesfireResponse(MifareDesfireResponseCode.INTEGRITY_ERROR);
                    }
                }
            }

            return new MifareDesfireResponse(status, data);
        }

        /// <summary>
        /// Encyphered gives Encrypt (CRC and encryption), Mac gives AttachMac (appended MAC), and
        /// Plain only keeps the MAC chain in step.
        /// </summary>
        private CommandAction GetWriteCommandAction(CommunicationMode communicationMode)
        {
            if (communicationMode == CommunicationMode.Encyphered)
            {
                return CommandAction.Encrypt;
            }
            else if (communicationMode == CommunicationMode.Mac)
            {
                return CommandAction.AttachMac;
            }

            return CommandAction.UpdateMacIfNewAuth;
        }

        /// <summary>
        /// Picks how a read reply is handled. Without a session nothing is checked, and free-access
        /// files are handled like plain ones.
        /// </summary>
        private ResponseAction GetReadResponseAction(CommunicationMode communicationMode, FileAccessRights accessRights)
        {
            if (_currentSession == null)
            {
                return ResponseAction.None;
            }

            switch (communicationMode)
            {
                case CommunicationMode.Mac:
                    if (accessRights == FileAccessRights.FreeAccess)
                    {
                        return ResponseAction.VerifyMacIfNewAuth;
                    }
                    // Mac-mode files behind a key get their reply MAC checked in every mode,
                    // legacy included.
                    return ResponseAction.VerifyMac;

                case CommunicationMode.Encyphered:
                    if (accessRights == FileAccessRights.FreeAccess)
                    {
                        return ResponseAction.VerifyMacIfNewAuth;
                    }
                    // Encyphered files behind a key are decrypted and their CRC is checked.
                    return ResponseAction.Decrypt;
            }

            return ResponseAction.VerifyMacIfNewAuth;
        }

        /// <summary>
        /// generates the session key which is build as follows
        /// 3DES: 16 bytes long
        ///  (4 bytes A1..A4) + (4 bytes B1..B4) + (4 bytes A5..A8) + (4 bytes B5..B8)
        /// </summary>
        /// <param name="encryptionMethod"></param>
        /// <param name="randomA"></param>
        /// <param name="randomB"></param>
        /// <param name="singleDes"></param>
        /// <returns></returns>
        private static byte[] GenerateSessionKey(EncryptionMethod encryptionMethod, IEnumerable<byte> randomA, IEnumerable<byte> randomB, bool singleDes = false)
        {
            // Single DES repeats the first 4 bytes of each challenge: A0..A3 B0..B3 A0..A3 B0..B3,
            // 16 bytes with equal halves.
            if (singleDes)
            {
                return Util.ConcatenateBytes(randomA.Take(4), randomB.Take(4), randomA.Take(4), randomB.Take(4));
            }

            switch (encryptionMethod)
            {
                case EncryptionMethod.DES_3DES:
                    // 3DES: A0..A3 B0..B3 A4..A7 B4..B7, 16 bytes.
                    return Util.ConcatenateBytes(randomA.Take(4), randomB.Take(4), randomA.Skip(4).Take(4), randomB.Skip(4).Take(4));

                case EncryptionMethod._3K3DES:
                    // 3K3DES: A0..A3 B0..B3 A6..A9 B6..B9 A12..A15 B12..B15, 24 bytes from 16-byte
                    // challenges.
                    return Util.ConcatenateBytes(randomA.Take(4), randomB.Take(4), randomA.Skip(6).Take(4), randomB.Skip(6).Take(4), randomA.Skip(12).Take(4), randomB.Skip(12).Take(4));

                case EncryptionMethod.AES:
                    // AES: A0..A3 B0..B3 A12..A15 B12..B15, 16 bytes.
                    return Util.ConcatenateBytes(randomA.Take(4), randomB.Take(4), randomA.Skip(12).Take(4), randomB.Skip(12).Take(4));
            }

            return Util.ConcatenateBytes(randomA.Take(4), randomB.Take(4), randomA.Skip(4).Take(4), randomB.Skip(4).Take(4));
        }

        /// <summary>
        /// Decrypts with the mode's cipher. In legacy mode the IV is left unchanged; in ISO and AES
        /// modes it becomes the last ciphertext block.
        /// </summary>
        private static byte[] Decrypt(AuthenticationMode authenticationMode, IEnumerable<byte> key, ref byte[] initializationVector, IEnumerable<byte> encryptedData)
        {
            switch (authenticationMode)
            {
                case AuthenticationMode.BackwardsCompatible:
                    return Encryption.Decrypt3DES_CBC(key, initializationVector, encryptedData);

                case AuthenticationMode.ISO:
                    var decrypted = Encryption.Decrypt3DES_CBC(key, initializationVector, encryptedData);
                    // The new IV is the last block of the ciphertext, which assumes the plaintext
                    // has the same length as the ciphertext.
                    initializationVector = encryptedData.Skip(decrypted.Length - initializationVector.Count()).ToArray();
                    return decrypted;

                case AuthenticationMode.AES:
                    var decryptedAES = Encryption.DecryptAES_CBC(key, initializationVector, encryptedData);
                    initializationVector = encryptedData.Skip(decryptedAES.Length - initializationVector.Count()).ToArray();
                    return decryptedAES;
            }

            return Encryption.Decrypt3DES_CBC(key, initializationVector, encryptedData);
        }

        /// <summary>
        /// Encrypts with the mode's cipher. In ISO and AES modes the IV becomes the last output
        /// block, keeping the chain shared with Decrypt and CMAC.
        /// </summary>
        private static byte[] Encrypt(AuthenticationMode authenticationMode, IEnumerable<byte> key, ref byte[] initializationVector, IEnumerable<byte> plainData)
        {
            switch (authenticationMode)
            {
                case AuthenticationMode.BackwardsCompatible:
                    // Legacy mode uses the library's send-mode routine with the given IV and does
                    // not update it.
                    return Encryption.Decrypt3DES_CBC_SendMode(key, initializationVector, plainData);

                case AuthenticationMode.ISO:
                    var encrypted3DES = Encryption.Encrypt3DES_CBC(key, initializationVector, plainData);
                    // The new IV is the final ciphertext block, so the next encryption or
                    // decryption chains from it.
                    initializationVector = encrypted3DES.Skip(encrypted3DES.Length - initializationVector.Count()).ToArray();
                    return encrypted3DES;

                case AuthenticationMode.AES:
                    var encryptedAES = Encryption.EncryptAES_CBC(key, initializationVector, plainData);
                    initializationVector = encryptedAES.Skip(encryptedAES.Length - initializationVector.Count()).ToArray();
                    return encryptedAES;
            }

            return Encryption.Decrypt3DES_CBC_SendMode(key, initializationVector, plainData);
        }

        /// <summary>
        /// Byte-wise 16-bit checksum used in legacy mode, starting from a fixed seed; it has no
        /// table.
        /// </summary>
        private static byte[] Crc16(IEnumerable<byte> data)
        {
            var dataArray = data.ToArray();

            ushort wCrc = 0x6363;

            foreach (byte t in dataArray)
            {
                byte t1 = (byte)(t ^ (wCrc & 0xFF));
                t1 = (byte)(t1 ^ (t1 << 4));
                wCrc = (ushort)((wCrc >> 8) ^ (t1 << 8) ^ (t1 << 3) ^ (t1 >> 4));
            }
            // Returned low byte first.
            return new[] { (byte)(wCrc & 0xff), (byte)((wCrc >> 8) & 0xff) };
        }

        /// <summary>
        /// Reflected CRC-32 with the usual polynomial and an all-ones start value, returned without
        /// a final inversion.
        /// </summary>
        private static byte[] Crc32(IEnumerable<byte> data)
        {
            const uint polynom = 0xEDB88320;
            uint crc = 0xFFFFFFFF;
            byte[] dataArray = data.ToArray();

            for (int i = 0; i < dataArray.Length; i++)
            {
                crc ^= dataArray[i];
                for (int j = 7; j >= 0; j--)    // Do eight times.
                {
                    // The mask is all ones when the low bit is set and zero otherwise, so the
                    // polynomial is XORed in only when a 1 bit shifts out.
                    uint mask = (uint)-(crc & 1);
                    crc = (crc >> 1) ^ (polynom & mask);
                }

            }

            // Returned low byte first.
            return new[] { (byte)((crc >> 0) & 0xff), (byte)((crc >> 8) & 0xff), (byte)((crc >> 16) & 0xff), (byte)((crc >> 24) & 0xff) };
        }

        /// <summary>
        /// Holds the state of one authentication: mode, key number, cipher, session key, the IV
        /// that chains every cipher and MAC operation, and the CMAC subkeys.
        /// </summary>
        protected class Session
        {
            /// <summary>
            /// Passed by ref into the static Encrypt and Decrypt, so in ISO and AES modes each
            /// session operation advances it.
            /// </summary>
            private byte[] _initializationVector;
            private int _selectedApplication;

            public AuthenticationMode AuthenticationMode { get; private set; }
            public byte KeyNumber { get; private set; }
            public EncryptionMethod KeyType { get; private set; }
            public byte[] SessionKey { get; private set; }
            public byte[] InitializationVector
            {
                get
                {
                    return _initializationVector;
                }
                private set
                {
                    _initializationVector = value;
                }
            }

            /// <summary>
            /// Equal to the IV length: 16 for AES sessions, 8 otherwise.
            /// </summary>
            public int BlockSize
            {
                get
                {
                    return _initializationVector.Length;
                }
            }

            /// <summary>
            /// Trailing MAC length on card replies: 4 bytes in legacy mode, 8 otherwise.
            /// </summary>
            public int CmacLength
            {
                get
                {
                    return this.AuthenticationMode == AuthenticationMode.BackwardsCompatible ? 4 : 8;
                }
            }

            /// <summary>
            /// CMAC subkeys, derived once per session; they stay null in legacy mode, where they
            /// are never used.
            /// </summary>
            private byte[] CmacKey1 { get; set; }
            private byte[] CmacKey2 { get; set; }

            public bool IsBackwardsCompatible
            {
                get
                {
                    return AuthenticationMode == AuthenticationMode.BackwardsCompatible;
                }
            }

            public Session(int selectedApplication, AuthenticationMode authenticationMode, byte keyNumber, EncryptionMethod keyType, byte[] encryptionKey)
            {
                _selectedApplication = selectedApplication;
                this.AuthenticationMode = authenticationMode;
                this.KeyNumber = keyNumber;
                this.KeyType = keyType;
                this.SessionKey = encryptionKey;
                bool isAES = keyType == EncryptionMethod.AES;
                // A fresh zero IV, separate from the one used during authentication.
                this.InitializationVector = Enumerable.Repeat((byte)0, isAES ? 16 : 8).ToArray();

                if (this.AuthenticationMode != AuthenticationMode.BackwardsCompatible)
                {
                    // Subkeys are derived from the session key as soon as the session exists,
                    // using their own zero IV so this IV stays at zero.
                    PrepareCMACKeys();
                }
            }

            public byte[] Encrypt(IEnumerable<byte> plainData)
            {
                // The ref to the field makes each call advance the session IV in ISO and AES
                // modes.
                return MifareDesfire.Encrypt(this.AuthenticationMode, this.SessionKey, ref _initializationVector, plainData);
            }

            public byte[] Decrypt(IEnumerable<byte> encryptedData)
            {
                return MifareDesfire.Decrypt(this.AuthenticationMode, this.SessionKey, ref _initializationVector, encryptedData);
            }

            /// <summary>
            /// Command-side MAC: in legacy mode over the data only; otherwise over the command
            /// code, header and data.
            /// </summary>
            public byte[] CMAC(CommandCode command, IEnumerable<byte> header, IEnumerable<byte> plainData = null)
            {
                plainData = plainData ?? new byte[] { };

                if (this.AuthenticationMode == AuthenticationMode.BackwardsCompatible)
                {
                    return CMAC(plainData);
                }

                byte[] data = Util.ConcatenateBytes(new byte[] { (byte)command }, header, plainData);
                return CMAC(data);
            }

            /// <summary>
            /// Reply-side MAC: in legacy mode over the data only; otherwise over the data followed
            /// by the status byte.
            /// </summary>
            public byte[] CMAC(MifareDesfireResponseCode status, IEnumerable<byte> plainData = null)
            {
                plainData = plainData ?? new byte[] { };

                if (this.AuthenticationMode == AuthenticationMode.BackwardsCompatible)
                {
                    return CMAC(plainData);
                }

                byte[] data = Util.ConcatenateBytes(plainData, new byte[] { (byte)status });
                return CMAC(data);
            }

            public bool IsCmacValid(MifareDesfireResponseCode status, IEnumerable<byte> response = null)
            {
                // The last CmacLength bytes are treated as the card's MAC, and the rest as data.
                int length = response.Count() - this.CmacLength;
                var dataWithoutMAC = response.Take(length);
                var producedMAC = response.Skip(length);

                // Computing the expected MAC advances the IV in ISO and AES modes even when the
                // comparison fails.
                byte[] expectedMAC = CMAC(status, dataWithoutMAC);

                return expectedMAC.SequenceEqual(producedMAC);
            }

            /// <summary>
            /// CRC placed before encryption: CRC16 over the data alone in legacy mode, CRC32 over
            /// command code, header and data otherwise.
            /// </summary>
            public byte[] CRC(CommandCode commandCode, IEnumerable<byte> commandHeader, IEnumerable<byte> data)
            {
                if (AuthenticationMode == AuthenticationMode.BackwardsCompatible)
                {
                    return Crc16(data);
                }

                var valueToHash = Util.ConcatenateBytes(new[] { (byte)commandCode }, commandHeader, data);
                return Crc32(valueToHash);
            }

            private byte[] CMAC(IEnumerable<byte> data)
            {
                byte[] paddedData = null;

                if (AuthenticationMode == AuthenticationMode.BackwardsCompatible)
                {
                    // Legacy mode zero-pads to the 8-byte block and uses no subkeys.
                    paddedData = data.PadToNearestMultipleOf(BlockSize, 0x00);
                }
                else
                {
                    // A whole number of blocks: the last block is XORed with the first subkey and
                    // no padding is added.
                    if ((data.Count() % BlockSize) == 0)
                    {
                        paddedData = data.ToArray();
                        Array.Copy(CmacKey1.XorBytes(paddedData.Skip(paddedData.Length - BlockSize)), 0, paddedData, paddedData.Length - BlockSize, BlockSize);
                    }
                    else
                    {
                        // A partial last block is padded with the 0x80, 0x00 pattern and XORed
                        // with the second subkey. Example AES: 5 bytes are padded to 16.
                        paddedData = data.PadToNearestMultipleOf(BlockSize, new byte[] { 0x80, 0x00 });
                        Array.Copy(CmacKey2.XorBytes(paddedData.Skip(paddedData.Length - BlockSize)), 0, paddedData, paddedData.Length - BlockSize, BlockSize);
                    }
                }

                byte[] produced = null;

                if (AuthenticationMode == AuthenticationMode.BackwardsCompatible)
                {
                    // Legacy mode passes the IV by value, so this MAC does not change the session
                    // IV.
                    produced = Encryption.Encrypt3DES_CBC(this.SessionKey, this.InitializationVector, paddedData);
                }
                else
                {
                    // ISO and AES modes encrypt through the session, so the IV becomes the last
                    // ciphertext block.
                    produced = Encrypt(paddedData);
                }

                // The MAC is the start of the last cipher block: 4 of 8 bytes in legacy mode, 8 of
                // 8 or 8 of 16 otherwise.
                return produced.Skip(produced.Length - BlockSize).Take(this.CmacLength).ToArray();
            }

            /// <summary>
            /// Encrypts one zero block with the session key, then shifts it left one bit at a time
            /// into the two subkeys, XORing a reduction constant into the last byte when the bit
            /// shifted out is set.
            /// </summary>
            private void PrepareCMACKeys()
            {
                // The reduction constant is picked by block size: one value for 8-byte blocks,
                // another for 16-byte blocks.
                byte constant = (byte)(this.BlockSize == 8 ? 0x1B : 0x87);
                // A local zero IV keeps the session IV untouched while the subkeys are derived.
                byte[] initializationVector = Enumerable.Repeat((byte)0, BlockSize).ToArray();
                byte[] buffer = Enumerable.Repeat((byte)0, BlockSize).ToArray();
                var result = MifareDesfire.Encrypt(this.AuthenticationMode, this.SessionKey, ref initializationVector, buffer);
                bool msbIsSet1 = (result[0] & 128) > 0;
                CmacKey1 = BitShiftLeft(result);

                if (msbIsSet1)
                {
                    CmacKey1[CmacKey1.Length - 1] ^= constant;
                }

                // Bit 6 of result[0] becomes the top bit of CmacKey1 after its shift, so it
                // decides the reduction for the second subkey.
                bool msbIsSet2 = (result[0] & 64) > 0;
                CmacKey2 = BitShiftLeft(CmacKey1);

                if (msbIsSet2)
                {
                    CmacKey2[CmacKey2.Length - 1] ^= constant;
                }
            }

            /// <summary>
            /// Shifts the whole array left by one bit, carrying each byte's top bit in from the
            /// next byte; the last byte gets a zero low bit. Example 0x40, 0x80 gives 0x81, 0x00.
            /// </summary>
            private static byte[] BitShiftLeft(byte[] data)
            {
                byte[] returnArray = data.ToArray();

                for (int i = 0; i < returnArray.Length - 1; i++)
                {
                    returnArray[i] = (byte)((returnArray[i] << 1) | (returnArray[i + 1] >> 7));
                }
                returnArray[returnArray.Length - 1] <<= 1;

                return returnArray;
            }
        }

        /// <summary>
        /// Picks the authentication command code, the cipher used during the exchange, and whether
        /// checksums and MACs are 16-bit and 4-byte (legacy) or 32-bit and 8-byte.
        /// </summary>
        public enum AuthenticationMode
        {
            BackwardsCompatible,
            ISO,
            AES
        }

        /// <summary>
        /// How PrepareCommand treats outgoing data: nothing, MAC only to advance the IV (always, or
        /// only in ISO and AES sessions), MAC appended, or CRC plus encryption.
        /// </summary>
        enum CommandAction
        {
            None,
            UpdateMacIfNewAuth,
            UpdateMac,
            AttachMac,
            Encrypt
        }

        /// <summary>
        /// Each value is sent as the INS byte of the APDU; GET_NEXT_FRAME also continues
        /// multi-frame commands and replies.
        /// </summary>
        public enum CommandCode : int
        {
            AUTHENTICATE = 0x0A,
            AUTHENTICATE_ISO = 0x1A,
            AUTHENTICATE_AES = 0xAA,
            CHANGE_KEY_SETTINGS = 0x54,
            SET_CONFIGURATION = 0x5C,
            CHANGE_KEY = 0xC4,
            GET_KEY_VERSION = 0x64,
            CREATE_APPLICATION = 0xCA,
            DELETE_APPLICATION = 0xDA,
            GET_APPLICATION_IDS = 0x6A,
            FREE_MEMORY = 0x6E,
            GET_DF_NAMES = 0x6D,
            GET_KEY_SETTINGS = 0x45,
            SELECT_APPLICATION = 0x5A,
            FORMAT_PICC = 0xFC,
            GET_VERSION = 0x60,
            GET_CARD_UID = 0x51,
            GET_FILE_IDS = 0x6F,
            GET_FILE_SETTINGS = 0xF5,
            CHANGE_FILE_SETTINGS = 0x5F,
            CREATE_STD_DATA_FILE = 0xCD,
            CREATE_BACKUP_DATA_FILE = 0xCB,
            CREATE_VALUE_FILE = 0xCC,
            CREATE_LINEAR_RECORD_FILE = 0xC1,
            CREATE_CYCLIC_RECORD_FILE = 0xC0,
            DELETE_FILE = 0xDF,
            GET_ISO_FILE_IDS = 0x61,
            READ_DATA = 0xBD,
            WRITE_DATA = 0x3D,
            GET_VALUE = 0x6C,
            CREDIT = 0x0C,
            DEBIT = 0xDC,
            LIMITED_CREDIT = 0x1C,
            WRITE_RECORD = 0x3B,
            READ_RECORDS = 0xBB,
            CLEAR_RECORDS_FILE = 0xEB,
            COMMIT_TRANSACTION = 0xC7,
            ABORT_TRANSACTION = 0xA7,
            GET_NEXT_FRAME = 0xAF
        }

        /// <summary>
        /// The numeric value is the communication mode byte as it is sent in file settings
        /// commands.
        /// </summary>
        public enum CommunicationMode
        {
            Plain = 0b00,
            Mac = 0b01,
            Encyphered = 0b11
        }

        /// <summary>
        /// Shifted into bits 6–7 of key-type bytes, e.g. AES (2) gives 0x80.
        /// </summary>
        public enum EncryptionMethod
        {
            DES_3DES = 0x00,
            _3K3DES = 0x01,
            AES = 0x02
        }

        /// <summary>
        /// Four-bit access nibble values 0–15: keys 0 to 13, then 14 for free access and 15 for no
        /// access.
        /// </summary>
        public enum FileAccessRights
        {
            AuthenticateWithKey0,
            AuthenticateWithKey1,
            AuthenticateWithKey2,
            AuthenticateWithKey3,
            AuthenticateWithKey4,
            AuthenticateWithKey5,
            AuthenticateWithKey6,
            AuthenticateWithKey7,
            AuthenticateWithKey8,
            AuthenticateWithKey9,
            AuthenticateWithKey10,
            AuthenticateWithKey11,
            AuthenticateWithKey12,
            AuthenticateWithKey13,
            FreeAccess,
            DenyAccess
        }

        /// <summary>
        /// Matches the file type byte at the start of a file settings reply, in enum order from 0.
        /// </summary>
        public enum FileType
        {
            StandardFile,
            BackupFile,
            ValueFile,
            LinearRecord,
            CyclicRecord
        }

        /// <summary>
        /// High nibble of the key settings byte: 0 for the master key, 1–13 for a key number, then
        /// 14 and 15.
        /// </summary>
        public enum KeySettings
        {
            AuthenticateWithApplicationMasterKey,
            AuthenticateWithKey1,
            AuthenticateWithKey2,
            AuthenticateWithKey3,
            AuthenticateWithKey4,
            AuthenticateWithKey5,
            AuthenticateWithKey6,
            AuthenticateWithKey7,
            AuthenticateWithKey8,
            AuthenticateWithKey9,
            AuthenticateWithKey10,
            AuthenticateWithKey11,
            AuthenticateWithKey12,
            AuthenticateWithKey13,
            AuthenticateWithKeyToBeChanged,
            AllKeysAreFrozenExceptMasterKey
        }

        /// <summary>
        /// How ProcessResponse treats replies: nothing, MAC check only in ISO and AES sessions, MAC
        /// check in every mode, or decryption with a CRC check.
        /// </summary>
        enum ResponseAction
        {
            None,
            VerifyMacIfNewAuth,
            VerifyMac,
            Decrypt
        }
    }
}
