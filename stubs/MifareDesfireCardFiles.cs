/*
 * Stand-in for a Mifare DESFire card device: the files of the selected application. Standard data
 * files change at once; backup, value and record files change at CommitTransaction and go back at
 * AbortTransaction (or a new selection, authentication or field reset). The file's communication
 * mode decides how its data is secured on both sides; a read through free access is plain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChipEncoding.Stubs
{
    public partial class MifareDesfireCard
    {
        private const byte StandardFile = 0;
        private const byte BackupFile = 1;
        private const byte ValueFile = 2;
        private const byte LinearRecordFile = 3;
        private const byte CyclicRecordFile = 4;

        private const byte MacCommunication = 0x01;
        private const byte EncipheredCommunication = 0x03;
        private const byte FreeAccess = 0x0E;

        private class FileState
        {
            public byte[] Data;
            public int Value;
            /// <summary>
            /// What LimitedCredit may add: the sum of the debits of the last transaction.
            /// </summary>
            public int LimitedCreditValue;
            public List<byte[]> Records = new List<byte[]>();
            /// <summary>
            /// Set once the transaction has started its record; later writes go into it.
            /// </summary>
            public bool RecordAdded;

            /// <summary>
            /// The state that a new transaction starts from.
            /// </summary>
            public FileState Copy()
            {
                return new FileState { Data = Data == null ? null : Data.ToArray(), Value = Value, Records = Records.Select(record => record.ToArray()).ToList() };
            }
        }

        private class DesfireFile
        {
            public byte Type;
            public byte CommunicationMode;
            /// <summary>
            /// Read-and-write (high) and change settings (low), then read (high) and write (low).
            /// </summary>
            public byte[] AccessRights;
            public int? IsoFileId;
            public int Size;
            public int LowerLimit;
            public int UpperLimit;
            /// <summary>
            /// Bit 0: limited credit enabled; bit 1: free GetValue.
            /// </summary>
            public byte ValueOptions;
            public int RecordSize;
            public int MaxRecords;
            public FileState Committed = new FileState();
            public FileState Pending;

            /// <summary>
            /// The state that a change goes to: a standard file's at once, another's at commit.
            /// </summary>
            public FileState Changing
            {
                get
                {
                    if (Type == StandardFile)
                    {
                        return Committed;
                    }
                    return Pending ?? (Pending = Committed.Copy());
                }
            }

            public FileState Current
            {
                get { return Pending ?? Committed; }
            }
        }

        private byte[] ExecuteFileCommand(byte code, byte[] data)
        {
            switch (code)
            {
                case 0xCD:
                    FollowCommandMac(code, data);
                    return CreateFile(StandardFile, data, 7);
                case 0xCB:
                    FollowCommandMac(code, data);
                    return CreateFile(BackupFile, data, 7);
                case 0xCC:
                    FollowCommandMac(code, data);
                    return CreateFile(ValueFile, data, 17);
                case 0xC1:
                    FollowCommandMac(code, data);
                    return CreateFile(LinearRecordFile, data, 10);
                case 0xC0:
                    FollowCommandMac(code, data);
                    return CreateFile(CyclicRecordFile, data, 10);
                case 0x6F:
                    FollowCommandMac(code, data);
                    return Answer(OperationOk, _selected.Files.Keys.ToArray(), ReplyMode.MacIfNewAuthentication);
                case 0x61:
                    FollowCommandMac(code, data);
                    return Answer(OperationOk, _selected.Files.Values.Where(file => file.IsoFileId != null).SelectMany(file => LittleEndian(file.IsoFileId.Value, 2)).ToArray(), ReplyMode.MacIfNewAuthentication);
                case 0xF5:
                    FollowCommandMac(code, data);
                    return GetFileSettings(data);
                case 0x5F:
                    return ChangeFileSettings(data);
                case 0xDF:
                    FollowCommandMac(code, data);
                    return DeleteFile(data);
                case 0xBD:
                    FollowCommandMac(code, data);
                    return ReadData(data);
                case 0x3D:
                    return WriteData(code, data);
                case 0x6C:
                    FollowCommandMac(code, data);
                    return GetValue(data);
                case 0x0C:
                case 0xDC:
                case 0x1C:
                    return ChangeValue(code, data);
                case 0x3B:
                    return WriteRecord(code, data);
                case 0xBB:
                    FollowCommandMac(code, data);
                    return ReadRecords(data);
                case 0xEB:
                    FollowCommandMac(code, data);
                    return ClearRecordFile(data);
                case 0xC7:
                    FollowCommandMac(code, data);
                    foreach (var file in _selected.Files.Values.Where(file => file.Pending != null))
                    {
                        file.Committed = file.Pending;
                        file.Committed.RecordAdded = false;
                        file.Pending = null;
                    }
                    return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
                case 0xA7:
                    FollowCommandMac(code, data);
                    AbortTransaction(_selected);
                    return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
            }
            return Frame(IllegalCommand);
        }

        private static void AbortTransaction(Application application)
        {
            foreach (var file in application.Files.Values)
            {
                file.Pending = null;
            }
        }

        /// <summary>
        /// A write command's data length as it comes, over several frames where it is long: the
        /// header, then the data with its MAC, or enciphered with its CRC, as the file's mode asks.
        /// </summary>
        private int CommandLength(byte code, byte[] data)
        {
            DesfireFile file;
            if ((code != 0x3D && code != 0x3B) || data.Length < 7 || !_selected.Files.TryGetValue(data[0], out file))
            {
                return data.Length;
            }
            var length = ReadInt(data, 4, 3);
            if (_session != null && file.CommunicationMode == MacCommunication)
            {
                length += _session.MacLength;
            }
            else if (_session != null && file.CommunicationMode == EncipheredCommunication)
            {
                length = _session.PaddedLength(length + _session.CrcLength);
            }
            return 7 + length;
        }

        /// <summary>
        /// Data: file number, optional ISO file ID, communication mode, access rights, then the
        /// arguments of the file type; argumentsLength counts all but the ISO file ID.
        /// </summary>
        private byte[] CreateFile(byte type, byte[] data, int argumentsLength)
        {
            if (_selected == _picc)
            {
                return Frame(PermissionDenied);
            }
            var withIsoFileId = data.Length == argumentsLength + 2;
            if (data.Length != argumentsLength && !withIsoFileId)
            {
                return Frame(LengthError);
            }
            var settingsStart = withIsoFileId ? 3 : 1;
            var file = new DesfireFile
            {
                Type = type,
                IsoFileId = withIsoFileId ? data[1] | data[2] << 8 : (int?)null,
                CommunicationMode = data[settingsStart],
                AccessRights = data.Skip(settingsStart + 1).Take(2).ToArray()
            };
            var arguments = data.Skip(settingsStart + 3).ToArray();
            int memory;
            if (type == StandardFile || type == BackupFile)
            {
                file.Size = ReadInt(arguments, 0, 3);
                file.Committed.Data = new byte[file.Size];
                memory = Allocation(file.Size) * (type == BackupFile ? 2 : 1);
            }
            else if (type == ValueFile)
            {
                file.LowerLimit = ReadInt(arguments, 0, 4);
                file.UpperLimit = ReadInt(arguments, 4, 4);
                file.Committed.Value = ReadInt(arguments, 8, 4);
                file.ValueOptions = arguments[12];
                memory = AllocationUnit;
                if (file.LowerLimit > file.UpperLimit || file.Committed.Value < file.LowerLimit || file.Committed.Value > file.UpperLimit)
                {
                    return Frame(BoundaryError);
                }
            }
            else
            {
                file.RecordSize = ReadInt(arguments, 0, 3);
                file.MaxRecords = ReadInt(arguments, 3, 3);
                memory = Allocation(file.RecordSize * file.MaxRecords);
            }
            if (data[0] > 31)
            {
                return Frame(ParameterError);
            }
            if (_selected.Files.ContainsKey(data[0]) || (withIsoFileId && _selected.Files.Values.Any(existing => existing.IsoFileId == file.IsoFileId)))
            {
                return Frame(DuplicateError);
            }
            if (memory > _freeMemory)
            {
                return Frame(OutOfEeprom);
            }
            _freeMemory -= memory;
            _selected.MemoryUsed += memory;
            _selected.Files[data[0]] = file;
            return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// Type, communication mode, access rights, then the size; or the limits, the limited
        /// credit value and the value options; or the record size, maximum and current count.
        /// </summary>
        private byte[] GetFileSettings(byte[] data)
        {
            byte status;
            var file = FindFile(data, 1, out status, StandardFile, BackupFile, ValueFile, LinearRecordFile, CyclicRecordFile);
            if (file == null)
            {
                return Frame(status);
            }
            IEnumerable<byte> settings = new[] { file.Type, file.CommunicationMode }.Concat(file.AccessRights);
            if (file.Type == ValueFile)
            {
                settings = settings.Concat(LittleEndian(file.LowerLimit, 4)).Concat(LittleEndian(file.UpperLimit, 4))
                    .Concat(LittleEndian(file.Committed.LimitedCreditValue, 4)).Concat(new[] { file.ValueOptions });
            }
            else if (file.Type == LinearRecordFile || file.Type == CyclicRecordFile)
            {
                settings = settings.Concat(LittleEndian(file.RecordSize, 3)).Concat(LittleEndian(file.MaxRecords, 3)).Concat(LittleEndian(file.Committed.Records.Count, 3));
            }
            else
            {
                settings = settings.Concat(LittleEndian(file.Size, 3));
            }
            return Answer(OperationOk, settings.ToArray(), ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// The command goes in plain; in ISO and AES sessions the reader MACs it without sending
        /// the MAC, and checks a MAC over the reply's status even when it is an error.
        /// </summary>
        private byte[] ChangeFileSettings(byte[] data)
        {
            FollowCommandMac(0x5F, data);
            byte status;
            var file = FindFile(data, 4, out status, StandardFile, BackupFile, ValueFile, LinearRecordFile, CyclicRecordFile);
            if (file != null)
            {
                file.CommunicationMode = data[1];
                file.AccessRights = data.Skip(2).ToArray();
            }
            var mac = _session != null && !_session.IsLegacy ? _session.Mac(new[] { status }) : new byte[0];
            return Frame(status, status == OperationOk ? mac : null);
        }

        private byte[] DeleteFile(byte[] data)
        {
            byte status;
            if (FindFile(data, 1, out status, StandardFile, BackupFile, ValueFile, LinearRecordFile, CyclicRecordFile) != null)
            {
                _selected.Files.Remove(data[0]);
            }
            return Answer(status, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// Data: file number, offset and length (3 bytes each); length 0 reads to the file's end.
        /// </summary>
        private byte[] ReadData(byte[] data)
        {
            byte status;
            var file = FindFile(data, 7, out status, StandardFile, BackupFile);
            if (file == null)
            {
                return Frame(status);
            }
            var offset = ReadInt(data, 1, 3);
            var length = ReadInt(data, 4, 3);
            if (length == 0)
            {
                length = file.Size - offset;
            }
            if (offset + length > file.Size || length < 0)
            {
                return Frame(BoundaryError);
            }
            return Answer(OperationOk, file.Committed.Data.Skip(offset).Take(length).ToArray(), ReadReplyMode(file));
        }

        private byte[] WriteData(byte code, byte[] data)
        {
            byte status;
            byte[] plain;
            var file = FindWrittenFile(code, data, 7, out plain, out status, StandardFile, BackupFile);
            if (file == null)
            {
                return Frame(status);
            }
            var offset = ReadInt(data, 1, 3);
            if (offset + plain.Length > file.Size)
            {
                return Frame(BoundaryError);
            }
            plain.CopyTo(file.Changing.Data, offset);
            return Answer(OperationOk, new byte[0], ReplyMode.Mac);
        }

        private byte[] GetValue(byte[] data)
        {
            byte status;
            var file = FindFile(data, 1, out status, ValueFile);
            return file == null ? Frame(status) : Answer(OperationOk, LittleEndian(file.Committed.Value, 4), ReadReplyMode(file));
        }

        /// <summary>
        /// Credit, Debit and LimitedCredit: the file number, then the amount, secured as the file's
        /// mode asks. The value stays within the file's limits, and LimitedCredit adds no more than
        /// the last transaction debited.
        /// </summary>
        private byte[] ChangeValue(byte code, byte[] data)
        {
            byte status;
            byte[] plain;
            var file = FindWrittenFile(code, data, 1, out plain, out status, ValueFile);
            if (file == null)
            {
                return Frame(status);
            }
            var amount = ReadInt(plain, 0, 4);
            var value = (long)file.Current.Value + (code == 0xDC ? -amount : amount);
            if (amount < 0)
            {
                return Frame(ParameterError);
            }
            if (code == 0x1C && (file.ValueOptions & 0x01) == 0)
            {
                return Frame(PermissionDenied);
            }
            if (value < file.LowerLimit || value > file.UpperLimit || (code == 0x1C && amount > file.Committed.LimitedCreditValue))
            {
                return Frame(BoundaryError);
            }
            var state = file.Changing;
            state.Value = (int)value;
            if (code == 0xDC)
            {
                state.LimitedCreditValue += amount;
            }
            return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// Data: file number, offset in the record and length (3 bytes each), then the data. The
        /// first write of a transaction starts a new record; a full cyclic file drops its oldest
        /// record for it, a full linear file refuses.
        /// </summary>
        private byte[] WriteRecord(byte code, byte[] data)
        {
            byte status;
            byte[] plain;
            var file = FindWrittenFile(code, data, 7, out plain, out status, LinearRecordFile, CyclicRecordFile);
            if (file == null)
            {
                return Frame(status);
            }
            var offset = ReadInt(data, 1, 3);
            var full = !file.Current.RecordAdded && file.Current.Records.Count == file.MaxRecords;
            if (offset + plain.Length > file.RecordSize || (full && file.Type == LinearRecordFile))
            {
                return Frame(BoundaryError);
            }
            var state = file.Changing;
            if (!state.RecordAdded)
            {
                if (full)
                {
                    state.Records.RemoveAt(0);
                }
                state.Records.Add(new byte[file.RecordSize]);
                state.RecordAdded = true;
            }
            plain.CopyTo(state.Records[state.Records.Count - 1], offset);
            return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// Data: file number, offset back from the newest record and count (3 bytes each; count 0
        /// reads them all). The records come oldest first.
        /// </summary>
        private byte[] ReadRecords(byte[] data)
        {
            byte status;
            var file = FindFile(data, 7, out status, LinearRecordFile, CyclicRecordFile);
            if (file == null)
            {
                return Frame(status);
            }
            var records = file.Committed.Records;
            var available = records.Count - ReadInt(data, 1, 3);
            var count = ReadInt(data, 4, 3);
            if (available <= 0 || count > available)
            {
                return Frame(BoundaryError);
            }
            if (count == 0)
            {
                count = available;
            }
            return Answer(OperationOk, records.Skip(available - count).Take(count).SelectMany(record => record).ToArray(), ReadReplyMode(file));
        }

        private byte[] ClearRecordFile(byte[] data)
        {
            byte status;
            var file = FindFile(data, 1, out status, LinearRecordFile, CyclicRecordFile);
            if (file == null)
            {
                return Frame(status);
            }
            file.Changing.Records.Clear();
            file.Changing.RecordAdded = false;
            return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// Finds the file named by the first data byte. length is the data's exact length, or its
        /// least length where negative.
        /// </summary>
        private DesfireFile FindFile(byte[] data, int length, out byte status, params byte[] types)
        {
            DesfireFile file;
            status = OperationOk;
            if (length > 0 ? data.Length != length : data.Length < -length)
            {
                status = LengthError;
            }
            else if (!_selected.Files.TryGetValue(data[0], out file))
            {
                status = FileNotFound;
            }
            else if (!types.Contains(file.Type))
            {
                status = ParameterError;
            }
            else
            {
                return file;
            }
            return null;
        }

        /// <summary>
        /// Finds the file of a write command, a header and then the data as the file's mode
        /// secures it: with a MAC, enciphered with a CRC (both need a session), or plain. The
        /// header is the file number and, for data and records, offset and length; a value is 4
        /// bytes. Returns null, with the status, where the file or its data fails.
        /// </summary>
        private DesfireFile FindWrittenFile(byte code, byte[] data, int headerLength, out byte[] plain, out byte status, params byte[] types)
        {
            plain = null;
            var file = FindFile(data, -headerLength, out status, types);
            if (file != null)
            {
                var length = headerLength == 1 ? 4 : ReadInt(data, 4, 3);
                status = CommandData(code, data.Take(headerLength).ToArray(), data.Skip(headerLength).ToArray(), file, length, out plain);
            }
            return status == OperationOk ? file : null;
        }

        private byte CommandData(byte code, byte[] header, byte[] payload, DesfireFile file, int length, out byte[] plain)
        {
            plain = null;
            byte status;
            if (file.CommunicationMode == MacCommunication || file.CommunicationMode == EncipheredCommunication)
            {
                if (_session == null)
                {
                    return AuthenticationError;
                }
                if (file.CommunicationMode == EncipheredCommunication)
                {
                    return DecipherCommand(code, header, payload, length, out plain);
                }
                if (payload.Length < _session.MacLength)
                {
                    return LengthError;
                }
                status = CheckCommandMac(code, header, payload, out plain);
            }
            else
            {
                FollowCommandMac(code, header.Concat(payload).ToArray());
                plain = payload;
                status = OperationOk;
            }
            return status == OperationOk && plain.Length != length ? LengthError : status;
        }

        /// <summary>
        /// Reads through free access are plain; otherwise the file's mode decides.
        /// </summary>
        private ReplyMode ReadReplyMode(DesfireFile file)
        {
            if (file.AccessRights[1] >> 4 == FreeAccess)
            {
                return ReplyMode.MacIfNewAuthentication;
            }
            return file.CommunicationMode == MacCommunication ? ReplyMode.Mac
                : file.CommunicationMode == EncipheredCommunication ? ReplyMode.Encrypted : ReplyMode.MacIfNewAuthentication;
        }

        private static int ReadInt(byte[] data, int start, int length)
        {
            return Enumerable.Range(0, length).Sum(i => data[start + i] << (8 * i));
        }

        private static int Allocation(int size)
        {
            return Math.Max(1, (size + AllocationUnit - 1) / AllocationUnit) * AllocationUnit;
        }
    }
}
