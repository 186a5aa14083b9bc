/*
 * Builds the argument bytes shared by the file creation commands.
 */
using System.Collections.Generic;

namespace ChipEncoding.Cards.MifareDesfire
{
    public static class MifareDesfireUtil
    {
        /// <summary>
        /// File number, the optional ISO file ID (2 bytes, little-endian), communication mode, then
        /// the access rights as ChangeFileSettings sends them: read-and-write and change settings in
        /// the first byte, read and write in the second, high nibble first.
        /// </summary>
        public static IEnumerable<byte> GetCreateFileCommandArguments(byte fileNumber, MifareDesfire.CommunicationMode communicationMode, MifareDesfire.FileAccessRights readAccess, MifareDesfire.FileAccessRights writeAccess, MifareDesfire.FileAccessRights readAndWriteAccess, MifareDesfire.FileAccessRights changeSettingsAccess, int? isoFileId = null)
        {
            var arguments = new List<byte> { fileNumber };
            if (isoFileId != null)
            {
                arguments.Add((byte)(isoFileId & 0xff));
                arguments.Add((byte)(isoFileId >> 8 & 0xff));
            }
            arguments.Add((byte)communicationMode);
            arguments.Add((byte)(((byte)readAndWriteAccess << 4) | (byte)changeSettingsAccess));
            arguments.Add((byte)(((byte)readAccess << 4) | (byte)writeAccess));
            return arguments;
        }

        /// <summary>
        /// The file arguments followed by the record size and the maximum number of records, 3 bytes
        /// little-endian each.
        /// </summary>
        public static IEnumerable<byte> GetCreateRecordCommandArguments(byte fileNumber, MifareDesfire.CommunicationMode communicationMode, MifareDesfire.FileAccessRights readAccess, MifareDesfire.FileAccessRights writeAccess, MifareDesfire.FileAccessRights readAndWriteAccess, MifareDesfire.FileAccessRights changeSettingsAccess, int recordSize, int maxNumberOfRecords, int? isoFileId = null)
        {
            var arguments = new List<byte>(GetCreateFileCommandArguments(fileNumber, communicationMode, readAccess, writeAccess, readAndWriteAccess, changeSettingsAccess, isoFileId));
            arguments.AddRange(new byte[] { (byte)(recordSize & 0xff), (byte)(recordSize >> 8 & 0xff), (byte)(recordSize >> 16 & 0xff) });
            arguments.AddRange(new byte[] { (byte)(maxNumberOfRecords & 0xff), (byte)(maxNumberOfRecords >> 8 & 0xff), (byte)(maxNumberOfRecords >> 16 & 0xff) });
            return arguments;
        }
    }
}
