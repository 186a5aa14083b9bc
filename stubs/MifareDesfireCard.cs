/*
 * Stand-in for a Mifare DESFire card device. It takes the ISO 7816 wrapped native commands (CLA 90,
 * the command code, P1 P2 00, Lc and data, Le) and answers data, 91 and its status byte. It holds a
 * 7-byte UID, the card master key and key settings, the applications with their keys, the
 * configuration flags, the default key and the free memory. Authentication runs in the card's
 * role and leaves a DesfireCardSession. For each command the card follows or checks the command
 * MAC, deciphers and checks an enciphered command, and MACs or enciphers its reply exactly where
 * the reader expects it; a bad MAC or CRC answers INTEGRITY_ERROR. Replies longer than one frame
 * go out in parts, and commands longer than one frame come in parts, each answered AF (additional
 * frame) until it is whole. The file commands are in MifareDesfireCardFiles.cs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ChipEncoding.Stubs
{
    public partial class MifareDesfireCard : StandInCard
    {
        private const byte OperationOk = 0x00;
        private const byte OutOfEeprom = 0x0E;
        private const byte IllegalCommand = 0x1C;
        private const byte IntegrityError = 0x1E;
        private const byte NoSuchKey = 0x40;
        private const byte LengthError = 0x7E;
        private const byte PermissionDenied = 0x9D;
        private const byte ParameterError = 0x9E;
        private const byte ApplicationNotFound = 0xA0;
        private const byte AuthenticationError = 0xAE;
        private const byte AdditionalFrame = 0xAF;
        private const byte BoundaryError = 0xBE;
        private const byte DuplicateError = 0xDE;
        private const byte FileNotFound = 0xF0;

        private const byte GetNextFrame = 0xAF;

        /// <summary>
        /// Data bytes in one reply frame.
        /// </summary>
        private const int FrameSize = 59;

        /// <summary>
        /// 8 KB, of which 256 bytes hold the card's own data.
        /// </summary>
        private const int MemorySize = 8192;
        private const int AllocationUnit = 32;

        /// <summary>
        /// How a reply is secured, as the reader expects it for the command.
        /// </summary>
        private enum ReplyMode
        {
            MacIfNewAuthentication,
            Mac,
            Encrypted
        }

        private class Application
        {
            public int Id;
            public byte KeySettings;
            public byte Cipher;
            public bool IsoFileIdentifiers;
            public int? IsoFileId;
            public byte[] DFName;
            public byte[][] Keys;
            public byte[] KeyVersions;
            public int MemoryUsed;
            public readonly SortedDictionary<byte, DesfireFile> Files = new SortedDictionary<byte, DesfireFile>();
        }

        private class PendingAuthentication
        {
            public DesfireCardSession Exchange;
            public byte Cipher;
            public byte[] Key;
            public byte[] RandomB;
        }

        private readonly Application _picc = new Application { Id = 0, KeySettings = 0x0F, Keys = new[] { new byte[16] }, KeyVersions = new byte[1] };
        private readonly List<Application> _applications = new List<Application>();
        private Application _selected;
        private DesfireCardSession _session;
        private int _freeMemory = MemorySize - 256;
        private bool _formattingDisabled;
        private bool _randomId;
        private byte[] _defaultKey = new byte[24];
        private byte _defaultKeyVersion;

        private PendingAuthentication _authentication;
        private Queue<byte[]> _replyFrames;
        private byte _replyStatus;
        private byte _commandInParts;
        private List<byte> _commandParts;
        private int _commandLength;

        public MifareDesfireCard(byte[] uid) : base(uid)
        {
            _selected = _picc;
        }

        public override void Reset()
        {
            _session = null;
            _authentication = null;
            _replyFrames = null;
            _commandParts = null;
            AbortTransaction(_selected);
            _selected = _picc;
        }

        public override byte[] Transmit(byte[] command)
        {
            if (command.Length < 5 || command[0] != 0x90)
            {
                // class not supported
                return new byte[] { 0x6E, 0x00 };
            }
            var code = command[1];
            var data = command.Length > 5 ? command.Skip(5).Take(command[4]).ToArray() : new byte[0];
            if (code == GetNextFrame)
            {
                return Continue(data);
            }
            _authentication = null;
            _replyFrames = null;
            _commandParts = null;
            var length = CommandLength(code, data);
            if (data.Length < length)
            {
                _commandInParts = code;
                _commandParts = new List<byte>(data);
                _commandLength = length;
                return Frame(AdditionalFrame);
            }
            return Execute(code, data);
        }

        private byte[] Continue(byte[] data)
        {
            if (_authentication != null)
            {
                return FinishAuthentication(data);
            }
            if (_commandParts != null)
            {
                _commandParts.AddRange(data);
                if (_commandParts.Count < _commandLength)
                {
                    return Frame(AdditionalFrame);
                }
                var command = _commandParts.ToArray();
                _commandParts = null;
                return Execute(_commandInParts, command);
            }
            if (_replyFrames != null && _replyFrames.Count > 0)
            {
                return NextReplyFrame();
            }
            return Frame(IllegalCommand);
        }

        private byte[] Execute(byte code, byte[] data)
        {
            switch (code)
            {
                case 0x0A:
                case 0x1A:
                case 0xAA:
                    return StartAuthentication(code, data);
                case 0x54:
                    return ChangeKeySettings(data);
                case 0x45:
                    FollowCommandMac(code, data);
                    return Answer(OperationOk, new[] { _selected.KeySettings, KeyTypeByte(_selected) }, ReplyMode.MacIfNewAuthentication);
                case 0xC4:
                    return ChangeKey(data);
                case 0x64:
                    FollowCommandMac(code, data);
                    if (data.Length != 1)
                    {
                        return Frame(LengthError);
                    }
                    if (data[0] >= _selected.Keys.Length)
                    {
                        return Frame(NoSuchKey);
                    }
                    return Answer(OperationOk, new[] { _selected.KeyVersions[data[0]] }, ReplyMode.MacIfNewAuthentication);
                case 0x60:
                    FollowCommandMac(code, data);
                    return GetVersion();
                case 0x6E:
                    FollowCommandMac(code, data);
                    return Answer(OperationOk, LittleEndian(_freeMemory, 3), ReplyMode.MacIfNewAuthentication);
                case 0x5C:
                    return SetConfiguration(data);
                case 0x51:
                    FollowCommandMac(code, data);
                    return Answer(_session == null ? AuthenticationError : OperationOk, UID, ReplyMode.Encrypted);
                case 0xFC:
                    FollowCommandMac(code, data);
                    return FormatCard();
                case 0x6A:
                    FollowCommandMac(code, data);
                    return Answer(OperationOk, _applications.SelectMany(application => LittleEndian(application.Id, 3)).ToArray(), ReplyMode.MacIfNewAuthentication);
                case 0x6D:
                    FollowCommandMac(code, data);
                    return GetDFNames();
                case 0x5A:
                    return SelectApplication(data);
                case 0xCA:
                    FollowCommandMac(code, data);
                    return CreateApplication(data);
                case 0xDA:
                    FollowCommandMac(code, data);
                    return DeleteApplication(data);
            }
            return ExecuteFileCommand(code, data);
        }

        private byte[] StartAuthentication(byte code, byte[] data)
        {
            _session = null;
            AbortTransaction(_selected);
            if (data.Length != 1)
            {
                return Frame(LengthError);
            }
            if (data[0] >= _selected.Keys.Length)
            {
                return Frame(NoSuchKey);
            }
            var mode = code == 0x0A ? DesfireAuthentication.Legacy : code == 0x1A ? DesfireAuthentication.ISO : DesfireAuthentication.AES;
            var cipher = _selected.Cipher;
            var allowed = mode == DesfireAuthentication.AES ? cipher == DesfireCipher.AES : mode == DesfireAuthentication.ISO ? cipher != DesfireCipher.AES : cipher == DesfireCipher.TripleDES;
            if (!allowed)
            {
                return Frame(AuthenticationError);
            }
            var key = _selected.Keys[data[0]];
            _authentication = new PendingAuthentication
            {
                Exchange = new DesfireCardSession(mode, data[0], key, cipher == DesfireCipher.AES),
                Cipher = cipher,
                Key = key,
                RandomB = RandomNumberGenerator.GetBytes(cipher == DesfireCipher.TripleDES ? 8 : 16)
            };
            return Frame(AdditionalFrame, _authentication.Exchange.Encipher(_authentication.RandomB));
        }

        /// <summary>
        /// The reader sends its challenge A and the rotated challenge B; the card answers with the
        /// rotated challenge A and opens the session.
        /// </summary>
        private byte[] FinishAuthentication(byte[] data)
        {
            var authentication = _authentication;
            _authentication = null;
            var length = authentication.RandomB.Length;
            if (data.Length != 2 * length)
            {
                return Frame(LengthError);
            }
            var plain = authentication.Exchange.Decipher(data);
            var randomA = plain.Take(length).ToArray();
            if (!plain.Skip(length).SequenceEqual(Rotate(authentication.RandomB)))
            {
                return Frame(AuthenticationError);
            }
            var reply = authentication.Exchange.Encipher(Rotate(randomA));
            var sessionKey = DesfireCardSession.SessionKey(authentication.Cipher, authentication.Key, randomA, authentication.RandomB);
            _session = new DesfireCardSession(authentication.Exchange.Mode, authentication.Exchange.KeyNumber, sessionKey, authentication.Cipher == DesfireCipher.AES);
            return Frame(OperationOk, reply);
        }

        private byte[] ChangeKeySettings(byte[] data)
        {
            if (_session == null)
            {
                return Frame(AuthenticationError);
            }
            byte[] settings;
            var status = DecipherCommand(0x54, new byte[0], data, 1, out settings);
            if (status == OperationOk)
            {
                _selected.KeySettings = settings[0];
            }
            return Answer(status, new byte[0], ReplyMode.Mac);
        }

        /// <summary>
        /// Data: the key number, then the enciphered new key (XORed with the old one where another
        /// key than the one in use changes), the AES version byte, the CRC and, for another key,
        /// the CRC of the new key. At card level the key number's top bits give the new key type.
        /// </summary>
        private byte[] ChangeKey(byte[] data)
        {
            if (_session == null)
            {
                return Frame(AuthenticationError);
            }
            if (data.Length < 1)
            {
                return Frame(LengthError);
            }
            var keyNumber = data[0];
            var slot = keyNumber & 0x0F;
            var cipher = _selected == _picc ? (byte)(keyNumber >> 6) : _selected.Cipher;
            if (slot >= _selected.Keys.Length)
            {
                return Frame(NoSuchKey);
            }
            if (cipher > DesfireCipher.AES)
            {
                return Frame(ParameterError);
            }
            var keyLength = DesfireCipher.KeyLength(cipher);
            var keyDataLength = keyLength + (cipher == DesfireCipher.AES ? 1 : 0);
            var sameKey = slot == _session.KeyNumber;
            var cryptogram = data.Skip(1).ToArray();
            if (cryptogram.Length != _session.PaddedLength(keyDataLength + _session.CrcLength * (sameKey ? 1 : 2)))
            {
                return Frame(LengthError);
            }
            var plain = _session.Decipher(cryptogram);
            var keyData = plain.Take(keyDataLength).ToArray();
            var newKey = keyData.Take(keyLength).ToArray();
            if (!sameKey)
            {
                var oldKey = _selected.Keys[slot];
                newKey = newKey.Select((b, i) => (byte)(b ^ (i < oldKey.Length ? oldKey[i] : 0))).ToArray();
            }
            var crc = _session.IsLegacy ? _session.Crc(keyData) : _session.Crc(new[] { (byte)0xC4, keyNumber }.Concat(keyData).ToArray());
            if (!sameKey)
            {
                crc = crc.Concat(_session.Crc(newKey)).ToArray();
            }
            if (!plain.Skip(keyDataLength).Take(crc.Length).SequenceEqual(crc))
            {
                return Frame(IntegrityError);
            }
            if (_selected == _picc)
            {
                _picc.Cipher = cipher;
            }
            SetKey(_selected, slot, newKey, cipher == DesfireCipher.AES ? keyData[keyLength] : (byte)0);
            if (sameKey)
            {
                // the key in use changed: the session ends and the reply carries no MAC
                _session = null;
                return Frame(OperationOk);
            }
            return Answer(OperationOk, new byte[0], ReplyMode.Mac);
        }

        /// <summary>
        /// Hardware and software (vendor, type, subtype, major and minor version, storage size,
        /// protocol) in one frame each, then the UID, batch number and production week and year.
        /// </summary>
        private byte[] GetVersion()
        {
            var storageSize = (byte)((int)System.Math.Log(MemorySize, 2) << 1);
            var hardware = new byte[] { 0x04, 0x01, 0x01, 0x01, 0x00, storageSize, 0x05 };
            var software = new byte[] { 0x04, 0x01, 0x01, 0x01, 0x04, storageSize, 0x05 };
            var production = UID.Concat(new byte[] { 0xBA, 0x54, 0x27, 0x10, 0x60 }).Concat(new byte[] { 0x52, 0x19 }).ToArray();
            var reply = Answer(OperationOk, hardware.Concat(software).Concat(production).ToArray(), ReplyMode.MacIfNewAuthentication, false);
            return StartFrames(OperationOk, new[] { hardware, software, reply.Skip(14).ToArray() });
        }

        /// <summary>
        /// Option 00: the configuration flags (bit 0 disables formatting, bit 1 enables the random
        /// ID); option 01: the default key (24 bytes) and its version.
        /// </summary>
        private byte[] SetConfiguration(byte[] data)
        {
            if (_session == null)
            {
                return Frame(AuthenticationError);
            }
            if (data.Length < 1 || data[0] > 0x01)
            {
                return Frame(ParameterError);
            }
            byte[] plain;
            var status = DecipherCommand(0x5C, new[] { data[0] }, data.Skip(1).ToArray(), data[0] == 0x00 ? 1 : 25, out plain);
            if (status == OperationOk && data[0] == 0x00)
            {
                _formattingDisabled = (plain[0] & 0x01) != 0;
                _randomId = (plain[0] & 0x02) != 0;
            }
            else if (status == OperationOk)
            {
                _defaultKey = plain.Take(24).ToArray();
                _defaultKeyVersion = plain[24];
            }
            return Answer(status, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// With the random ID on, the reader reads a new random ID at every anticollision.
        /// </summary>
        public override byte[] AnticollisionUID
        {
            get { return _randomId ? new byte[] { 0x08 }.Concat(RandomNumberGenerator.GetBytes(3)).ToArray() : UID; }
        }

        private byte[] FormatCard()
        {
            if (_session == null || _selected != _picc)
            {
                return Frame(AuthenticationError);
            }
            if (_formattingDisabled)
            {
                return Frame(PermissionDenied);
            }
            _applications.Clear();
            _freeMemory = MemorySize - 256;
            return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// One application a frame: ID, ISO file ID, DF name. Applications without ISO file
        /// identifiers are left out.
        /// </summary>
        private byte[] GetDFNames()
        {
            var frames = _applications.Where(application => application.IsoFileIdentifiers)
                .Select(application => LittleEndian(application.Id, 3).Concat(LittleEndian(application.IsoFileId ?? 0, 2)).Concat(application.DFName ?? new byte[0]).ToArray())
                .ToList();
            var secured = Answer(OperationOk, frames.SelectMany(frame => frame).ToArray(), ReplyMode.MacIfNewAuthentication, false);
            var mac = secured.Skip(frames.Sum(frame => frame.Length)).ToArray();
            if (frames.Count == 0)
            {
                frames.Add(mac);
            }
            else
            {
                frames[frames.Count - 1] = frames[frames.Count - 1].Concat(mac).ToArray();
            }
            return StartFrames(OperationOk, frames);
        }

        private byte[] SelectApplication(byte[] data)
        {
            if (data.Length != 3)
            {
                return Frame(LengthError);
            }
            var id = data[0] | data[1] << 8 | data[2] << 16;
            var application = id == 0 ? _picc : _applications.FirstOrDefault(candidate => candidate.Id == id);
            if (application == null)
            {
                return Frame(ApplicationNotFound);
            }
            AbortTransaction(_selected);
            _selected = application;
            _session = null;
            return Frame(OperationOk);
        }

        /// <summary>
        /// Data: 3-byte ID, key settings, key type (cipher in bits 6 and 7, ISO file identifiers
        /// in bit 5, key count), then with ISO file identifiers the ISO file ID and the DF name.
        /// </summary>
        private byte[] CreateApplication(byte[] data)
        {
            if (_selected != _picc)
            {
                return Frame(PermissionDenied);
            }
            if (data.Length < 5)
            {
                return Frame(LengthError);
            }
            var isoFileIdentifiers = (data[4] & 0x20) != 0;
            if (isoFileIdentifiers ? data.Length < 7 || data.Length > 23 : data.Length != 5)
            {
                return Frame(LengthError);
            }
            var id = data[0] | data[1] << 8 | data[2] << 16;
            var keyCount = data[4] & 0x0F;
            var cipher = (byte)(data[4] >> 6);
            if (keyCount < 1 || keyCount > 14 || cipher > DesfireCipher.AES)
            {
                return Frame(ParameterError);
            }
            var application = new Application
            {
                Id = id,
                KeySettings = data[3],
                Cipher = cipher,
                IsoFileIdentifiers = isoFileIdentifiers,
                IsoFileId = isoFileIdentifiers ? data[5] | data[6] << 8 : (int?)null,
                DFName = isoFileIdentifiers ? data.Skip(7).ToArray() : null,
                Keys = new byte[keyCount][],
                KeyVersions = new byte[keyCount],
                MemoryUsed = AllocationUnit * (1 + keyCount)
            };
            if (id == 0 || _applications.Any(existing => existing.Id == id || (isoFileIdentifiers && existing.IsoFileId == application.IsoFileId)))
            {
                return Frame(DuplicateError);
            }
            if (application.MemoryUsed > _freeMemory)
            {
                return Frame(OutOfEeprom);
            }
            for (var slot = 0; slot < keyCount; slot++)
            {
                SetKey(application, slot, _defaultKey.Take(DesfireCipher.KeyLength(cipher)).ToArray(), _defaultKeyVersion);
            }
            _freeMemory -= application.MemoryUsed;
            _applications.Add(application);
            return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        private byte[] DeleteApplication(byte[] data)
        {
            if (data.Length != 3)
            {
                return Frame(LengthError);
            }
            var id = data[0] | data[1] << 8 | data[2] << 16;
            var application = _applications.FirstOrDefault(candidate => candidate.Id == id);
            if (application == null)
            {
                return Frame(ApplicationNotFound);
            }
            _applications.Remove(application);
            _freeMemory += application.MemoryUsed;
            if (_selected == application)
            {
                _selected = _picc;
            }
            return Answer(OperationOk, new byte[0], ReplyMode.MacIfNewAuthentication);
        }

        /// <summary>
        /// An AES key keeps the version it is given; a DES key's version is in the lowest bits of
        /// its first 8 bytes.
        /// </summary>
        private static void SetKey(Application application, int slot, byte[] key, byte aesVersion)
        {
            application.Keys[slot] = key;
            application.KeyVersions[slot] = application.Cipher == DesfireCipher.AES ? aesVersion
                : (byte)Enumerable.Range(0, 8).Sum(i => (key[i] & 1) << (7 - i));
        }

        private static byte KeyTypeByte(Application application)
        {
            return (byte)(application.Cipher << 6 | (application.IsoFileIdentifiers ? 0x20 : 0) | application.Keys.Length);
        }

        /// <summary>
        /// In ISO and AES sessions the reader MACs the command only to keep the IV in step; the
        /// card does the same.
        /// </summary>
        private void FollowCommandMac(byte code, byte[] data)
        {
            if (_session != null && !_session.IsLegacy)
            {
                _session.Mac(new[] { code }.Concat(data).ToArray());
            }
        }

        /// <summary>
        /// Deciphers a command's data, checks its CRC (over the data in legacy sessions, over the
        /// command code, header and data otherwise) and returns the status.
        /// </summary>
        private byte DecipherCommand(byte code, byte[] header, byte[] cryptogram, int length, out byte[] plain)
        {
            plain = null;
            if (cryptogram.Length != _session.PaddedLength(length + _session.CrcLength))
            {
                return LengthError;
            }
            var deciphered = _session.Decipher(cryptogram);
            var data = deciphered.Take(length).ToArray();
            var crc = _session.IsLegacy ? _session.Crc(data) : _session.Crc(new[] { code }.Concat(header).Concat(data).ToArray());
            if (!deciphered.Skip(length).Take(crc.Length).SequenceEqual(crc))
            {
                return IntegrityError;
            }
            plain = data;
            return OperationOk;
        }

        /// <summary>
        /// Checks the MAC after a command's data (over the data in legacy sessions, over the
        /// command code, header and data otherwise) and returns the status.
        /// </summary>
        private byte CheckCommandMac(byte code, byte[] header, byte[] dataWithMac, out byte[] data)
        {
            data = dataWithMac.Take(dataWithMac.Length - _session.MacLength).ToArray();
            var mac = _session.IsLegacy ? _session.Mac(data) : _session.Mac(new[] { code }.Concat(header).Concat(data).ToArray());
            return mac.SequenceEqual(dataWithMac.Skip(data.Length)) ? OperationOk : IntegrityError;
        }

        /// <summary>
        /// Secures a reply as the reader expects: errors carry nothing; in a session a MAC goes
        /// after the data (legacy: over the data; otherwise over the data and the status), or the
        /// data and its CRC are enciphered with zero padding.
        /// </summary>
        private byte[] Answer(byte status, byte[] data, ReplyMode mode, bool send = true)
        {
            if (status != OperationOk)
            {
                return Frame(status);
            }
            if (_session != null && (mode == ReplyMode.Mac || (mode == ReplyMode.MacIfNewAuthentication && !_session.IsLegacy)))
            {
                data = data.Concat(_session.Mac(_session.IsLegacy ? data : data.Concat(new[] { status }).ToArray())).ToArray();
            }
            else if (_session != null && mode == ReplyMode.Encrypted)
            {
                var crc = _session.Crc(_session.IsLegacy ? data : data.Concat(new[] { status }).ToArray());
                var plain = data.Concat(crc).ToArray();
                data = _session.Encipher(plain.Concat(new byte[_session.PaddedLength(plain.Length) - plain.Length]).ToArray());
            }
            if (!send)
            {
                return data;
            }
            var frames = new List<byte[]>();
            for (var offset = 0; offset == 0 || offset < data.Length; offset += FrameSize)
            {
                frames.Add(data.Skip(offset).Take(FrameSize).ToArray());
            }
            return StartFrames(status, frames);
        }

        private byte[] StartFrames(byte status, IEnumerable<byte[]> frames)
        {
            _replyFrames = new Queue<byte[]>(frames);
            _replyStatus = status;
            return NextReplyFrame();
        }

        private byte[] NextReplyFrame()
        {
            var frame = _replyFrames.Dequeue();
            return Frame(_replyFrames.Count > 0 ? AdditionalFrame : _replyStatus, frame);
        }

        private static byte[] Frame(byte status, byte[] data = null)
        {
            return (data ?? new byte[0]).Concat(new byte[] { 0x91, status }).ToArray();
        }

        private static byte[] Rotate(byte[] data)
        {
            return data.Skip(1).Concat(data.Take(1)).ToArray();
        }

        private static byte[] LittleEndian(int value, int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(value >> (8 * i))).ToArray();
        }
    }
}
