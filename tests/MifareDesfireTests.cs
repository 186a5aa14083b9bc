/*
 * Defines MifareDesfireTest, the base fixture that puts a simulated DESFire card with a fixed UID
 * on the SCM reader and wraps it in MifareDesfire. Also defines MifareDesfireTests, which covers
 * authentication, key changes, key settings, card information, configuration, applications and
 * message integrity. xUnit runs the constructor for every test, so each test starts at card level
 * with no session on a new card. Commands that change keys or settings, and GetCardUID, need a
 * session from an Authenticate call. Changing the key in use or selecting an application ends that
 * session.
 */
using System;
using System.Linq;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.MifareDesfire;
using ChipEncoding.Stubs;
using Xunit;
using static ChipEncoding.Cards.MifareDesfire.MifareDesfire;

namespace ChipEncoding.Tests
{
    /// <summary>
    /// A DESFire card on an SCM reader, through MifareDesfire.
    /// </summary>
    public abstract class MifareDesfireTest : StandInTest
    {
        /// <summary>
        /// Seven-byte UID that GetCardUID and GetCardVersion must return for this card.
        /// </summary>
        protected static readonly byte[] Uid = { 0x04, 0x52, 0x6A, 0x1B, 0x3C, 0x4D, 0x80 };
        /// <summary>
        /// Keys sized by cipher: 16 bytes for DES and AES, 24 for three-key 3DES; the tests use
        /// them as the keys the card and new applications start with.
        /// </summary>
        protected static readonly byte[] DesKey = new byte[16];
        protected static readonly byte[] TripleDes3KKey = new byte[24];
        protected static readonly byte[] AesKey = new byte[16];

        protected readonly MifareDesfire Card;
        /// <summary>
        /// Kept next to Card so a test can query the reader directly, as the random-ID check does.
        /// </summary>
        protected readonly ICardReader Reader;
        protected readonly IntPtr CardHandle;

        protected MifareDesfireTest()
        {
            // Connect fills CardHandle, and Card and Reader share that one handle.
            Reader = Connect(SCMName, new MifareDesfireCard(Uid), out CardHandle);
            Card = new MifareDesfire(Context, CardHandle, IntPtr.Zero, Reader);
        }

        /// <summary>
        /// Key(0x10) gives 0x10, 0x11 … 0x1F and Key(0x40, 24) gives 0x40 … 0x57, so each start
        /// value yields a distinct key.
        /// </summary>
        protected static byte[] Key(byte value, int length = 16)
        {
            return Enumerable.Range(value, length).Select(b => (byte)b).ToArray();
        }

        /// <summary>
        /// Creates an application with two keys of the cipher and selects it.
        /// </summary>
        protected void CreateAndSelect(int applicationId, EncryptionMethod cipher)
        {
            // The assert makes a duplicate application ID fail the test, so each test uses its own
            // IDs. Selecting ends any session, so callers authenticate after this call.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateApplication(applicationId, KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true, 2, false, cipher));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.SelectApplication(applicationId));
        }
    }

    public class MifareDesfireTests : MifareDesfireTest
    {
        [Fact]
        public void AuthenticatesInEachModeAndRefusesAWrongKey()
        {
            // Sixteen bytes of 0x22, which no key in these tests is set to.
            var wrongKey = Enumerable.Repeat((byte)0x22, 16).ToArray();
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Authenticate3DES(0, DesKey));
            // GetCardUID needs a session, so the UID it returns confirms the session just opened.
            Assert.Equal(Uid, Card.GetCardUID().Data);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateISO(0, DesKey));
            Assert.Equal(Uid, Card.GetCardUID().Data);

            // Key 1 of the 3K3DES application takes the 24-byte key; the wrong key is doubled and
            // cut to 24 bytes to match.
            CreateAndSelect(0x000001, EncryptionMethod._3K3DES);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateISO(1, TripleDes3KKey));
            Assert.Equal(Uid, Card.GetCardUID().Data);
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.AuthenticateISO(1, wrongKey.Concat(wrongKey).Take(24).ToArray()));

            Card.SelectCardLevel();
            CreateAndSelect(0x000002, EncryptionMethod.AES);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateAES(1, AesKey));
            Assert.Equal(Uid, Card.GetCardUID().Data);
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.AuthenticateAES(1, wrongKey));

            Card.SelectCardLevel();
            // Back at card level, the wrong key also fails key 0 in legacy and ISO modes.
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.Authenticate3DES(0, wrongKey));
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.AuthenticateISO(0, wrongKey));
        }

        [Fact]
        public void KeysChangeInEachModeAndTheNewOnesAuthenticate()
        {
            // With no session yet, even a key change is refused.
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.ChangeKey(1, Key(1), DesKey, KeySettings.AuthenticateWithApplicationMasterKey));

            // legacy session, DES application: another key, then the key in use
            CreateAndSelect(0x000010, EncryptionMethod.DES_3DES);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Authenticate3DES(0, DesKey));
            // ChangeKey takes the key number, the new key, the old key and the settings; changing
            // key 1 leaves the session on key 0 open.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeKey(1, Key(0x10), DesKey, KeySettings.AuthenticateWithApplicationMasterKey));
            // Changing key 0, the key in use, ends the session, so the next ChangeKey fails and
            // both new keys must be authenticated afresh.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeKey(0, Key(0x20), DesKey, KeySettings.AuthenticateWithApplicationMasterKey));
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.ChangeKey(1, Key(0x30), Key(0x10), KeySettings.AuthenticateWithApplicationMasterKey));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Authenticate3DES(1, Key(0x10)));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Authenticate3DES(0, Key(0x20)));

            // ISO session, 3K3DES application: another key
            Card.SelectCardLevel();
            CreateAndSelect(0x000011, EncryptionMethod._3K3DES);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateISO(0, TripleDes3KKey));
            // Key lengths follow the application's cipher: 24 bytes here.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeKey(1, Key(0x40, 24), TripleDes3KKey, KeySettings.AuthenticateWithApplicationMasterKey));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateISO(1, Key(0x40, 24)));

            // AES session: another key and the key in use, with their versions
            Card.SelectCardLevel();
            CreateAndSelect(0x000012, EncryptionMethod.AES);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateAES(0, AesKey));
            // The last argument is stored as the key's version and read back by GetKeyVersion.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeKey(1, Key(0x50), AesKey, KeySettings.AuthenticateWithApplicationMasterKey, 0x21));
            Assert.Equal(0x21, Card.GetKeyVersion(1).Data);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeKey(0, Key(0x60), AesKey, KeySettings.AuthenticateWithApplicationMasterKey, 0x30));
            // After key 0 changes, the old AesKey no longer authenticates, while key 1 and the new
            // key 0 do.
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.AuthenticateAES(0, AesKey));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateAES(1, Key(0x50)));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateAES(0, Key(0x60)));
            Assert.Equal(0x30, Card.GetKeyVersion(0).Data);
            // The application has only keys 0 and 1, so key 2 reports NO_SUCH_KEY.
            Assert.Equal(MifareDesfireResponseCode.NO_SUCH_KEY, Card.GetKeyVersion(2).Status);
        }

        [Fact]
        public void CardMasterKeyChangesItsType()
        {
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Authenticate3DES(0, DesKey));
            // Switches the card master key from DES to AES with version 5, so ISO authentication
            // with the old key then fails.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeCardMasterKey(EncryptionMethod.AES, Key(0x70), DesKey, 0x05));

            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.AuthenticateISO(0, DesKey));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateAES(0, Key(0x70)));
            Assert.Equal(0x05, Card.GetKeyVersion(0).Data);
            // The card-level key settings now report AES as the cipher.
            Assert.Equal(EncryptionMethod.AES, Card.GetKeySettings().Data.ApplicationEncryptionMethod);
        }

        [Fact]
        public void KeySettingsRoundTripAndNeedASession()
        {
            CreateAndSelect(0x000020, EncryptionMethod.AES);
            // Without a session ChangeKeySettings fails; the same call succeeds once key 0 is
            // authenticated.
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.ChangeKeySettings(KeySettings.AuthenticateWithKey1, false, true, false, true));
            Card.AuthenticateAES(0, AesKey);

            // Arguments in order: the change-key-settings key, master key changeable, free
            // directory list, free create and delete, key settings changeable, matching the fields
            // read back below.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeKeySettings(KeySettings.AuthenticateWithKey1, false, true, false, true));
            var settings = Card.GetKeySettings().Data;

            Assert.Equal(KeySettings.AuthenticateWithKey1, settings.ChangeKeySettings);
            Assert.False(settings.MasterKeyChangeable);
            Assert.True(settings.FreeDirectoryListAccess);
            Assert.False(settings.FreeCreateDelete);
            Assert.True(settings.KeySettingsChangeable);
            Assert.Equal(EncryptionMethod.AES, settings.ApplicationEncryptionMethod);
            Assert.Equal(2, settings.NumberOfKeys);

            Card.SelectCardLevel();
            Card.Authenticate3DES(0, DesKey);
            // The card-level variant takes only the four flags; the first three are checked below.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeCardKeySettings(true, false, true, true));
            settings = Card.GetKeySettings().Data;
            Assert.True(settings.MasterKeyChangeable);
            Assert.False(settings.FreeDirectoryListAccess);
            Assert.True(settings.FreeCreateDelete);
        }

        [Fact]
        public void CardInformationIsRead()
        {
            // Its status is not checked. GetCardVersion and CreateApplication still work, yet
            // GetCardUID fails with AUTHENTICATION_ERROR until AuthenticateISO succeeds.
            Card.AuthenticateAES(0, AesKey);
            var version = Card.GetCardVersion();
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, version.Status);
            Assert.Equal(Uid, version.Data.UID);
            Assert.Equal(0x1A, version.Data.HardwareStorageSize);
            Assert.Equal(52, version.Data.ProductionWeek);
            Assert.Equal(19, version.Data.ProductionYear);

            var freeMemory = Card.GetFreeMemory().Data;
            Card.CreateApplication(0x000030, KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true, 2, false, EncryptionMethod.AES);
            // Creating an application must lower the free memory the card reports.
            Assert.True(Card.GetFreeMemory().Data < freeMemory);

            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.GetCardUID().Status);
            Card.AuthenticateISO(0, DesKey);
            Assert.Equal(Uid, Card.GetCardVersion().Data.UID);
            Assert.Equal(Uid, Card.GetCardUID().Data);
        }

        [Fact]
        public void ConfigurationSetsDefaultKeyAndFlagsAndFormats()
        {
            // SetConfiguration needs a session.
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.SetConfiguration(true, false));
            Assert.Throws<NotImplementedException>(() => Card.SetATS());
            Card.AuthenticateISO(0, DesKey);

            // SetDefaultKey sets the key and version that later applications' keys start with: key
            // 1 of the next application authenticates with Key(0x80) at version 7.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.SetDefaultKey(Key(0x80), 0x07));
            CreateAndSelect(0x000040, EncryptionMethod.AES);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AuthenticateAES(1, Key(0x80)));
            Assert.Equal(0x07, Card.GetKeyVersion(1).Data);

            Card.SelectCardLevel();
            Card.Authenticate3DES(0, DesKey);
            // Formatting removes every application, so the ID list comes back empty.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.FormatCard());
            Assert.Empty(Card.GetApplicationIDs().Data);

            // After this setting FormatCard is denied, and the reader reports a four-byte serial
            // starting with 0x08 instead of the seven-byte Uid. GetCardUID under the session still
            // returns Uid.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.SetConfiguration(true, true));
            Assert.Equal(MifareDesfireResponseCode.PERMISSION_DENIED, Card.FormatCard());
            var randomId = Reader.GetCardSerialNumber(CardHandle, Context);
            Assert.Equal(4, randomId.Length);
            Assert.Equal(0x08, randomId[0]);
            Assert.Equal(Uid, Card.GetCardUID().Data);
        }

        [Fact]
        public void ApplicationsAreCreatedListedSelectedAndDeleted()
        {
            var dfName = new byte[] { 0xD2, 0x76, 0x00, 0x00, 0x85, 0x01, 0x01 };
            Card.AuthenticateISO(0, DesKey);
            for (var id = 1; id <= 20; id++)
            {
                // Twenty DES applications with one key each, followed by one AES application with
                // three keys, an ISO file ID and a DF name.
                Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateApplication(id, KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true, 1, false, EncryptionMethod.DES_3DES));
            }
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateApplication(0xA1B2C3, KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true, 3, true, EncryptionMethod.AES, 0xE110, dfName));
            // A repeated ID is refused whatever its other arguments.
            Assert.Equal(MifareDesfireResponseCode.DUPLICATE_ERROR, Card.CreateApplication(0xA1B2C3, KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true, 3, false, EncryptionMethod.AES));

            // IDs come back in creation order.
            Assert.Equal(Enumerable.Range(1, 20).Concat(new[] { 0xA1B2C3 }), Card.GetApplicationIDs().Data);
            // Only the application created with a DF name is listed by GetDFNames.
            var application = Assert.Single(Card.GetDFNames().Data);
            Assert.Equal(0xA1B2C3, application.ApplicationID);
            Assert.Equal(0xE110, application.IsoFileID);
            Assert.Equal(dfName, application.DFName);

            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.SelectApplication(0xA1B2C3));
            Assert.Equal(3, Card.GetKeySettings().Data.NumberOfKeys);
            Assert.Equal(MifareDesfireResponseCode.APPLICATION_NOT_FOUND, Card.SelectApplication(0x000099));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.SelectCardLevel());
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.DeleteApplication(7));
            // A second delete of application 7 reports APPLICATION_NOT_FOUND.
            Assert.Equal(MifareDesfireResponseCode.APPLICATION_NOT_FOUND, Card.DeleteApplication(7));
            Assert.DoesNotContain(7, Card.GetApplicationIDs().Data);
        }

        [Fact]
        public void SelectingAnApplicationEndsTheSession()
        {
            CreateAndSelect(0x000050, EncryptionMethod.AES);
            Card.AuthenticateAES(0, AesKey);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeKeySettings(KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true));

            // Selecting the same application again still ends the session, so the next settings
            // change is refused.
            Card.SelectApplication(0x000050);

            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.ChangeKeySettings(KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MacsAndCrcsAreCheckedOnBothSides(bool aes)
        {
            if (aes)
            {
                CreateAndSelect(0x000060, EncryptionMethod.AES);
            }
            // Without the AES application the 3DES authentication runs at card level with key 0.
            Func<MifareDesfireResponseCode> authenticate = () => aes ? Card.AuthenticateAES(0, AesKey) : Card.Authenticate3DES(0, DesKey);
            // The proxy from RecordTransmittedCommands can corrupt the next command or the next
            // reply in transit.
            var proxy = RecordTransmittedCommands();

            authenticate();
            proxy.CorruptNextCommand = true;
            // Each case authenticates afresh first; a corrupted command comes back as
            // INTEGRITY_ERROR.
            Assert.Equal(MifareDesfireResponseCode.INTEGRITY_ERROR, Card.ChangeKeySettings(KeySettings.AuthenticateWithApplicationMasterKey, true, true, true, true));

            authenticate();
            proxy.CorruptNextReply = true;
            // A corrupted GetCardUID reply fails the check on the reader side.
            Assert.Equal(MifareDesfireResponseCode.INTEGRITY_ERROR, Card.GetCardUID().Status);

            authenticate();
            proxy.CorruptNextReply = true;
            // A corrupted GetKeySettings reply is caught in the AES session but not in the legacy
            // 3DES one, where the call still reports OPERATION_OK.
            Assert.Equal(aes ? MifareDesfireResponseCode.INTEGRITY_ERROR : MifareDesfireResponseCode.OPERATION_OK, Card.GetKeySettings().Status);
        }
    }
}
