/*
 * Exercises the file commands of MifareDesfire on the simulated DESFire card set up by
 * MifareDesfireTest. The tests cover creating, listing, describing, changing and deleting files,
 * plain data, value and record files, and committing or aborting pending changes. Most tests first
 * call Authenticate, which creates and selects application 0x000100 with the cipher the chosen
 * authentication needs and opens a session with key 0; the file calls that follow depend on that
 * session. Changes to backup, value and record files stay pending until CommitTransaction, so the
 * tests commit before reading back a change they expect to see.
 */
using System;
using System.Linq;
using ChipEncoding.Cards.MifareDesfire;
using Xunit;
using static ChipEncoding.Cards.MifareDesfire.MifareDesfire;

namespace ChipEncoding.Tests
{
    public class MifareDesfireFileTests : MifareDesfireTest
    {
        /// <summary>
        /// Used for all four access rights on most files, so the key-0 session from Authenticate
        /// grants every operation on them.
        /// </summary>
        private const FileAccessRights Key0 = FileAccessRights.AuthenticateWithKey0;

        /// <summary>
        /// Selects a new application of the session's cipher and authenticates with its key 0.
        /// </summary>
        private void Authenticate(AuthenticationMode mode)
        {
            // AES sessions need an AES application, while the legacy and ISO modes both run on a
            // DES_3DES application. The ID is fixed and a repeated creation fails
            // CreateAndSelect's assert, so a test can call Authenticate only once.
            CreateAndSelect(0x000100, mode == AuthenticationMode.AES ? EncryptionMethod.AES : EncryptionMethod.DES_3DES);
            // Key 0 is authenticated with AesKey in AES mode and with DesKey otherwise; ISO and
            // legacy differ only in the call used.
            var status = mode == AuthenticationMode.AES ? Card.AuthenticateAES(0, AesKey)
                : mode == AuthenticationMode.ISO ? Card.AuthenticateISO(0, DesKey) : Card.Authenticate3DES(0, DesKey);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, status);
        }

        [Fact]
        public void FilesAreCreatedListedDescribedChangedAndDeleted()
        {
            Authenticate(AuthenticationMode.AES);
            // File 1 gets a different access right in each of its four slots; files 2 and 4 also
            // get ISO file IDs, which GetIsoFileIDs lists later.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateStandardDataFile(1, CommunicationMode.Plain, FileAccessRights.AuthenticateWithKey1, FileAccessRights.AuthenticateWithKey2, FileAccessRights.AuthenticateWithKey3, Key0, 32));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateBackupDataFile(2, CommunicationMode.Mac, Key0, Key0, Key0, Key0, 64, 0xE102));
            // Value file with limits -10 and 1000, a starting value of 100 and both flags set;
            // only the mode and the limits are read back here.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateValueFile(3, CommunicationMode.Encyphered, Key0, Key0, Key0, Key0, -10, 1000, 100, true, true));
            // Linear record file of up to 3 records of 16 bytes; cyclic file 5 has the same shape
            // but no ISO file ID.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateLinearRecordFile(4, CommunicationMode.Plain, Key0, Key0, Key0, Key0, 16, 3, 0xE104));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateCyclicRecordFile(5, CommunicationMode.Plain, Key0, Key0, Key0, Key0, 16, 3));
            // A second file with ID 1 is refused even though its access rights differ from the
            // first one's.
            Assert.Equal(MifareDesfireResponseCode.DUPLICATE_ERROR, Card.CreateStandardDataFile(1, CommunicationMode.Plain, Key0, Key0, Key0, Key0, 32));

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, Card.GetFileIDs().Data);
            // Only files created with an ISO file ID appear, in creation order: files 2 and 4.
            Assert.Equal(new[] { 0xE102, 0xE104 }, Card.GetIsoFileIDs().Data);
            var dataFile = Card.GetFileSettings(1).Data;
            Assert.Equal(FileType.StandardFile, dataFile.FileType);
            Assert.Equal(32, dataFile.FileSize);
            var valueFile = Card.GetFileSettings(3).Data;
            Assert.Equal(FileType.ValueFile, valueFile.FileType);
            Assert.Equal(CommunicationMode.Encyphered, valueFile.CommunicationMode);
            Assert.Equal(-10, valueFile.LowerLimit);
            Assert.Equal(1000, valueFile.UpperLimit);
            var recordFile = Card.GetFileSettings(4).Data;
            Assert.Equal(FileType.LinearRecord, recordFile.FileType);
            Assert.Equal(16, recordFile.RecordSize);
            Assert.Equal(3, recordFile.MaxNumberOfRecords);
            // A newly created record file reports no records, with its capacity of 3 unchanged.
            Assert.Equal(0, recordFile.CurrentNumberOfRecords);

            // ChangeFileSettings takes the communication mode and all four access rights again;
            // only the mode is checked afterwards.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeFileSettings(4, CommunicationMode.Mac, Key0, Key0, Key0, Key0));
            Assert.Equal(CommunicationMode.Mac, Card.GetFileSettings(4).Data.CommunicationMode);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.DeleteFile(5));
            // Deleting file 5 a second time, reading its settings or changing them all report
            // FILE_NOT_FOUND, and the ID list shrinks to 1 to 4.
            Assert.Equal(MifareDesfireResponseCode.FILE_NOT_FOUND, Card.DeleteFile(5));
            Assert.Equal(MifareDesfireResponseCode.FILE_NOT_FOUND, Card.GetFileSettings(5).Status);
            Assert.Equal(MifareDesfireResponseCode.FILE_NOT_FOUND, Card.ChangeFileSettings(5, CommunicationMode.Mac, Key0, Key0, Key0, Key0));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Card.GetFileIDs().Data);
        }

        [Fact]
        public void FileSettingsReadBackTheAccessRightsThatWereWritten()
        {
            Authenticate(AuthenticationMode.ISO);
            // The four rights are passed in the order read, write, read-and-write, change
            // settings, which is the order the asserts below compare.
            Card.CreateStandardDataFile(1, CommunicationMode.Plain, FileAccessRights.AuthenticateWithKey1, FileAccessRights.AuthenticateWithKey2, FileAccessRights.AuthenticateWithKey3, FileAccessRights.AuthenticateWithKey4, 32);

            var created = Card.GetFileSettings(1).Data;
            // The call is accepted with rights naming keys 5 and 6 although the application was
            // created with two keys; none of the rights is used for a read or write here.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeFileSettings(1, CommunicationMode.Encyphered, FileAccessRights.FreeAccess, FileAccessRights.AuthenticateWithKey5, FileAccessRights.AuthenticateWithKey6, FileAccessRights.DenyAccess));
            var changed = Card.GetFileSettings(1).Data;

            Assert.Equal(new[] { FileAccessRights.AuthenticateWithKey1, FileAccessRights.AuthenticateWithKey2, FileAccessRights.AuthenticateWithKey3, FileAccessRights.AuthenticateWithKey4 },
                new[] { created.ReadAccess, created.WriteAccess, created.ReadAndWriteAccess, created.ChangeSettingsAccess });
            Assert.Equal(new[] { FileAccessRights.FreeAccess, FileAccessRights.AuthenticateWithKey5, FileAccessRights.AuthenticateWithKey6, FileAccessRights.DenyAccess },
                new[] { changed.ReadAccess, changed.WriteAccess, changed.ReadAndWriteAccess, changed.ChangeSettingsAccess });
            Assert.Equal(CommunicationMode.Encyphered, changed.CommunicationMode);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, true)]
        public void LimitedCreditReadsBackWhateverFreeGetValueIs(bool limitedCredit, bool freeGetValue)
        {
            Authenticate(AuthenticationMode.AES);
            // Both cases keep freeGetValue true, so only limitedCredit varies and the flag read
            // back must follow it.
            Card.CreateValueFile(1, CommunicationMode.Plain, Key0, Key0, Key0, Key0, 0, 100, 0, limitedCredit, freeGetValue);

            Assert.Equal(limitedCredit, Card.GetFileSettings(1).Data.LimitedCreditEnabled);
        }

        [Fact]
        public void FreeAccessFileIsWrittenAndChangedWithoutASession()
        {
            // There is no authentication: every right on the file is FreeAccess, so plain writes
            // and reads need no session.
            CreateAndSelect(0x000100, EncryptionMethod.AES);
            Card.CreateStandardDataFile(1, CommunicationMode.Plain, FileAccessRights.FreeAccess, FileAccessRights.FreeAccess, FileAccessRights.FreeAccess, FileAccessRights.FreeAccess, 8);

            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.WriteData(1, 2, new byte[] { 1, 2, 3 }, CommunicationMode.Plain));
            // Three bytes written at offset 2 of the eight-byte file fill positions 2 to 4; the
            // other five bytes read back as zero.
            Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 0, 0, 0 }, Card.ReadData(1, 0, 8, CommunicationMode.Plain, FileAccessRights.FreeAccess).Data);
            // A Mac write still needs a session even on a free-access file, so it fails with
            // AUTHENTICATION_ERROR.
            Assert.Equal(MifareDesfireResponseCode.AUTHENTICATION_ERROR, Card.WriteData(1, 0, new byte[] { 1 }, CommunicationMode.Mac));
            // Changing settings works without a session because the change-settings right is
            // FreeAccess as well.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ChangeFileSettings(1, CommunicationMode.Mac, FileAccessRights.FreeAccess, FileAccessRights.FreeAccess, FileAccessRights.FreeAccess, FileAccessRights.FreeAccess));
        }

        [Theory]
        [InlineData(AuthenticationMode.BackwardsCompatible)]
        [InlineData(AuthenticationMode.ISO)]
        [InlineData(AuthenticationMode.AES)]
        public void DataIsWrittenAndReadInEachCommunicationMode(AuthenticationMode mode)
        {
            Authenticate(mode);
            var data = Enumerable.Range(1, 100).Select(b => (byte)b).ToArray();
            foreach (var communicationMode in new[] { CommunicationMode.Plain, CommunicationMode.Mac, CommunicationMode.Encyphered })
            {
                // The file ID is the mode's enum value, so each pass uses its own file only while
                // those values differ; a repeated ID would fail the creation assert.
                var file = (byte)communicationMode;
                Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CreateStandardDataFile(file, communicationMode, Key0, Key0, Key0, Key0, 120));

                // 100 bytes at offset 10 fill bytes 10 to 109 of the 120-byte file.
                Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.WriteData(file, 10, data, communicationMode));
                var read = Card.ReadData(file, 10, 100, communicationMode, Key0);

                Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, read.Status);
                Assert.Equal(data, read.Data);
                // Offset 100 plus 21 bytes would end at 121, past the 120-byte file, and 100 bytes
                // at offset 30 would end at 130; both calls return BOUNDARY_ERROR.
                Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.ReadData(file, 100, 21, communicationMode, Key0).Status);
                Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.WriteData(file, 30, data, communicationMode));
            }

            // Under ISO and AES sessions the CRC32 of these bytes ends in a zero byte, which is no
            // padding.
            var checksumEndsInZero = new byte[] { 1, 1, 204 };
            // This overwrites the first three bytes of the Encyphered file from the loop. ReadData
            // must return all three bytes, so a decoder that dropped trailing zeros before
            // checking the CRC would fail here.
            Card.WriteData((byte)CommunicationMode.Encyphered, 0, checksumEndsInZero, CommunicationMode.Encyphered);
            Assert.Equal(checksumEndsInZero, Card.ReadData((byte)CommunicationMode.Encyphered, 0, 3, CommunicationMode.Encyphered, Key0).Data);
        }

        [Theory]
        [InlineData(CommunicationMode.Plain)]
        [InlineData(CommunicationMode.Mac)]
        [InlineData(CommunicationMode.Encyphered)]
        public void ValuesStayWithinTheLimits(CommunicationMode communicationMode)
        {
            Authenticate(AuthenticationMode.AES);
            // Limits -50 to 500, starting value 100, limited credit allowed and no free GetValue,
            // so every GetValue goes through the key-0 session.
            Card.CreateValueFile(1, communicationMode, Key0, Key0, Key0, Key0, -50, 500, 100, true, false);

            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Credit(1, 50, communicationMode));
            // The credit is pending, so the value stays 100 until the next commit raises it to
            // 150.
            Assert.Equal(100, Card.GetValue(1, communicationMode, Key0).Data);
            Card.CommitTransaction();
            Assert.Equal(150, Card.GetValue(1, communicationMode, Key0).Data);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Debit(1, 30, communicationMode));
            Card.CommitTransaction();
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.LimitedCredit(1, 20, communicationMode));
            Card.CommitTransaction();
            // 150 - 30 + 20 = 140 after the debit and the limited credit are each committed.
            Assert.Equal(140, Card.GetValue(1, communicationMode, Key0).Data);

            // A second limited credit of 20 is refused although 160 would stay under 500, so
            // something besides the upper limit bounds limited credit.
            Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.LimitedCredit(1, 20, communicationMode));
            // 140 - 191 = -51 falls below -50, and 140 + 361 = 501 goes above 500; neither refused
            // call changes the value.
            Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.Debit(1, 191, communicationMode));
            Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.Credit(1, 361, communicationMode));
            // 140 - 190 = -50 lands exactly on the lower limit, which is allowed.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.Debit(1, 190, communicationMode));
            Card.CommitTransaction();
            Assert.Equal(-50, Card.GetValue(1, communicationMode, Key0).Data);
        }

        [Fact]
        public void LinearRecordFilesFillUpAndCyclicOnesDropTheOldestRecord()
        {
            Authenticate(AuthenticationMode.AES);
            // Both record files hold at most two records of four bytes; the cyclic one uses
            // Encyphered mode.
            Card.CreateLinearRecordFile(1, CommunicationMode.Plain, Key0, Key0, Key0, Key0, 4, 2);
            Card.CreateCyclicRecordFile(2, CommunicationMode.Encyphered, Key0, Key0, Key0, Key0, 4, 2);
            foreach (var file in new byte[] { 1, 2 })
            {
                var mode = file == 1 ? CommunicationMode.Plain : CommunicationMode.Encyphered;
                for (byte record = 1; record <= 2; record++)
                {
                    Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.WriteRecord(file, 0, 4, new byte[] { record, record, record, record }, mode));
                    /// <summary>
                    /// Before the commit this second write targets offset 3 of the same pending
                    /// record, so record r ends as r, r, r, 0xFF.
                    /// </summary>
                    Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.WriteRecord(file, 3, 1, new byte[] { 0xFF }, mode));
                    Card.CommitTransaction();
                }
            }
            // After two records the linear file is full and refuses a third; the cyclic file
            // accepts it and drops record 1.
            Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.WriteRecord(1, 0, 4, new byte[] { 3, 3, 3, 3 }, CommunicationMode.Plain));
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.WriteRecord(2, 0, 4, new byte[] { 3, 3, 3, 3 }, CommunicationMode.Encyphered));
            Card.CommitTransaction();

            var linear = Card.ReadRecords(1, 0, 2, CommunicationMode.Plain, Key0).Data;
            // Records come back oldest first, while the offset counts back from the newest, so
            // offset 1 with count 1 gives the older record.
            Assert.Equal(new[] { new byte[] { 1, 1, 1, 0xFF }, new byte[] { 2, 2, 2, 0xFF } }, linear);
            Assert.Equal(new[] { new byte[] { 1, 1, 1, 0xFF } }, Card.ReadRecords(1, 1, 1, CommunicationMode.Plain, Key0).Data);
            var cyclic = Card.ReadRecords(2, 0, 2, CommunicationMode.Encyphered, Key0).Data;
            // Record 3 was written whole and never patched, so all four of its bytes are 3.
            Assert.Equal(new[] { new byte[] { 2, 2, 2, 0xFF }, new byte[] { 3, 3, 3, 3 } }, cyclic);
            // Asking for three records from a file that holds two fails with BOUNDARY_ERROR.
            Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.ReadRecords(1, 0, 3, CommunicationMode.Plain, Key0).Status);

            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.ClearRecordFile(1, CommunicationMode.Plain, Key0));
            Card.CommitTransaction();
            // Once the clear is committed the file holds no records, so even one record is out of
            // range.
            Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.ReadRecords(1, 0, 1, CommunicationMode.Plain, Key0).Status);
        }

        [Fact]
        public void CommitAppliesAndAbortDropsPendingChanges()
        {
            Authenticate(AuthenticationMode.ISO);
            Card.CreateBackupDataFile(1, CommunicationMode.Mac, Key0, Key0, Key0, Key0, 4);
            // Value file with limits 0 to 100 and starting value 10; the linear file holds up to
            // five 4-byte records.
            Card.CreateValueFile(2, CommunicationMode.Plain, Key0, Key0, Key0, Key0, 0, 100, 10, false, false);
            Card.CreateLinearRecordFile(3, CommunicationMode.Plain, Key0, Key0, Key0, Key0, 4, 5);

            Card.WriteData(1, 0, new byte[] { 1, 2, 3, 4 }, CommunicationMode.Mac);
            Card.Credit(2, 5, CommunicationMode.Plain);
            Card.WriteRecord(3, 0, 4, new byte[] { 9, 9, 9, 9 }, CommunicationMode.Plain);
            // The backup file's write is pending, so a read before the commit still shows its
            // initial four zero bytes.
            Assert.Equal(new byte[4], Card.ReadData(1, 0, 4, CommunicationMode.Mac, Key0).Data);
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.AbortTransaction());

            // After AbortTransaction all three pending changes are gone: the backup data, the
            // credit of 5 and the record.
            Assert.Equal(new byte[4], Card.ReadData(1, 0, 4, CommunicationMode.Mac, Key0).Data);
            Assert.Equal(10, Card.GetValue(2, CommunicationMode.Plain, Key0).Data);
            Assert.Equal(MifareDesfireResponseCode.BOUNDARY_ERROR, Card.ReadRecords(3, 0, 1, CommunicationMode.Plain, Key0).Status);

            Card.WriteData(1, 0, new byte[] { 1, 2, 3, 4 }, CommunicationMode.Mac);
            Card.Credit(2, 5, CommunicationMode.Plain);
            Card.WriteRecord(3, 0, 4, new byte[] { 9, 9, 9, 9 }, CommunicationMode.Plain);
            // The same three changes committed together give the new backup bytes, a value of 10 +
            // 5 = 15 and one record.
            Assert.Equal(MifareDesfireResponseCode.OPERATION_OK, Card.CommitTransaction());

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Card.ReadData(1, 0, 4, CommunicationMode.Mac, Key0).Data);
            Assert.Equal(15, Card.GetValue(2, CommunicationMode.Plain, Key0).Data);
            Assert.Equal(new[] { new byte[] { 9, 9, 9, 9 } }, Card.ReadRecords(3, 0, 1, CommunicationMode.Plain, Key0).Data);
        }
    }
}
