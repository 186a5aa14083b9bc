/*
 * The settings of a file, as GetFileSettings reads them: type, communication mode and access
 * rights for every file, then the size of a data or backup file, the limits, value and limited
 * credit flag of a value file, or the record size and counts of a record file.
 */
namespace ChipEncoding.Cards.MifareDesfire
{
    /// <summary>
    /// One class serves every file type. The constructor chosen decides which type-specific
    /// properties are filled, and the rest keep their defaults of 0 and false. For example, a value
    /// file's settings report FileSize 0, and a data file's report RecordSize 0.
    /// </summary>
    public class FileSettings
    {
        public MifareDesfire.FileType FileType { get; private set; }
        public MifareDesfire.CommunicationMode CommunicationMode { get; private set; }
        /// <summary>
        /// The constructors take read-and-write and change-settings third and fourth, ahead of read
        /// and write. GetCreateFileCommandArguments takes read and write first, so copying
        /// arguments between the two calls in the same order swaps the rights without any compile
        /// error.
        /// </summary>
        public MifareDesfire.FileAccessRights ReadAndWriteAccess { get; private set; }
        public MifareDesfire.FileAccessRights ChangeSettingsAccess { get; private set; }
        public MifareDesfire.FileAccessRights ReadAccess { get; private set; }
        public MifareDesfire.FileAccessRights WriteAccess { get; private set; }
        public int FileSize { get; private set; }
        public int LowerLimit { get; private set; }
        public int UpperLimit { get; private set; }
        public int Value { get; private set; }
        public bool LimitedCreditEnabled { get; private set; }
        public int RecordSize { get; private set; }
        public int MaxNumberOfRecords { get; private set; }
        public int CurrentNumberOfRecords { get; private set; }

        /// <summary>
        /// Sets the six fields shared by every file type. Each public constructor chains here
        /// through this(...), so these are assigned before its own type-specific fields.
        /// </summary>
        private FileSettings(MifareDesfire.FileType fileType, MifareDesfire.CommunicationMode communicationMode, MifareDesfire.FileAccessRights readAndWriteAccess, MifareDesfire.FileAccessRights changeSettingsAccess, MifareDesfire.FileAccessRights readAccess, MifareDesfire.FileAccessRights writeAccess)
        {
            FileType = fileType;
            CommunicationMode = communicationMode;
            ReadAndWriteAccess = readAndWriteAccess;
            ChangeSettingsAccess = changeSettingsAccess;
            ReadAccess = readAccess;
            WriteAccess = writeAccess;
        }

        public FileSettings(MifareDesfire.FileType fileType, MifareDesfire.CommunicationMode communicationMode, MifareDesfire.FileAccessRights readAndWriteAccess, MifareDesfire.FileAccessRights changeSettingsAccess, MifareDesfire.FileAccessRights readAccess, MifareDesfire.FileAccessRights writeAccess, int fileSize)
            : this(fileType, communicationMode, readAndWriteAccess, changeSettingsAccess, readAccess, writeAccess)
        {
            FileSize = fileSize;
        }

        /// <summary>
        /// Limits and value are stored as given. The constructor does not check that value lies
        /// between lowerLimit and upperLimit, or that the lower limit is below the upper one.
        /// </summary>
        public FileSettings(MifareDesfire.FileType fileType, MifareDesfire.CommunicationMode communicationMode, MifareDesfire.FileAccessRights readAndWriteAccess, MifareDesfire.FileAccessRights changeSettingsAccess, MifareDesfire.FileAccessRights readAccess, MifareDesfire.FileAccessRights writeAccess, int lowerLimit, int upperLimit, int value, bool limitedCreditEnabled)
            : this(fileType, communicationMode, readAndWriteAccess, changeSettingsAccess, readAccess, writeAccess)
        {
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            Value = value;
            LimitedCreditEnabled = limitedCreditEnabled;
        }

        /// <summary>
        /// The overloads are told apart by their trailing arguments: one int picks the size
        /// constructor, three ints pick this record one, and three ints plus a bool pick the value
        /// one. Nothing checks that fileType matches the overload used.
        /// </summary>
        public FileSettings(MifareDesfire.FileType fileType, MifareDesfire.CommunicationMode communicationMode, MifareDesfire.FileAccessRights readAndWriteAccess, MifareDesfire.FileAccessRights changeSettingsAccess, MifareDesfire.FileAccessRights readAccess, MifareDesfire.FileAccessRights writeAccess, int recordSize, int maxNumberOfRecords, int currentNumberOfRecords)
            : this(fileType, communicationMode, readAndWriteAccess, changeSettingsAccess, readAccess, writeAccess)
        {
            RecordSize = recordSize;
            MaxNumberOfRecords = maxNumberOfRecords;
            CurrentNumberOfRecords = currentNumberOfRecords;
        }
    }
}
