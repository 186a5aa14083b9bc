/*
 * The key settings of the card or of an application, as GetKeySettings reads them: which key may
 * change the keys, the four flags of the settings byte, and the application's cipher, ISO file
 * identifier support and number of keys.
 */
namespace ChipEncoding.Cards.MifareDesfire
{
    public class ApplicationSettings
    {
        public MifareDesfire.KeySettings ChangeKeySettings { get; private set; }
        public bool MasterKeyChangeable { get; private set; }
        public bool FreeDirectoryListAccess { get; private set; }
        public bool FreeCreateDelete { get; private set; }
        public bool KeySettingsChangeable { get; private set; }
        public MifareDesfire.EncryptionMethod ApplicationEncryptionMethod { get; private set; }
        public bool SupportIsoFileIdentifiers { get; private set; }
        public int NumberOfKeys { get; private set; }

        public ApplicationSettings(MifareDesfire.KeySettings changeKeySettings, bool masterKeyChangeable, bool freeDirectoryListAccess, bool freeCreateDelete, bool keySettingsChangeable, MifareDesfire.EncryptionMethod applicationEncryptionMethod, bool supportIsoFileIdentifiers, int numberOfKeys)
        {
            ChangeKeySettings = changeKeySettings;
            MasterKeyChangeable = masterKeyChangeable;
            FreeDirectoryListAccess = freeDirectoryListAccess;
            FreeCreateDelete = freeCreateDelete;
            KeySettingsChangeable = keySettingsChangeable;
            ApplicationEncryptionMethod = applicationEncryptionMethod;
            SupportIsoFileIdentifiers = supportIsoFileIdentifiers;
            NumberOfKeys = numberOfKeys;
        }
    }
}
