/*
 * Stand-in for the reader devices: one PC/SC reader of the OMNIKEY, SCM/Identive or SpringCard
 * CrazyWriter family, with a serial number and at most one card. It answers the reader commands
 * (class byte FF) and control codes that the library's reader class for its family sends, and
 * hands every other command to the card.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ChipEncoding.Stubs
{
    public enum ReaderFamily
    {
        OmniKey,
        SCM,
        CrazyWriter
    }

    public class StandInReader
    {
        private const int Success = 0x9000;
        private const int WrongLength = 0x6700;
        private const int NoCard = 0x6F00;
        private const int AuthenticationFailed = 0x6300;
        private const int SecurityStatusNotSatisfied = 0x6982;
        private const int WrongParameters = 0x6B00;
        private const int InstructionNotSupported = 0x6D00;

        /// <summary>
        /// The keys loaded for Mifare Classic authentication, key A in slot 0 and key B in slot 1.
        /// </summary>
        private readonly byte[][] _loadedKeys = new byte[2][];

        public string Name { get; private set; }
        public string SerialNumber { get; private set; }
        public ReaderFamily Family { get; private set; }
        public StandInCard Card { get; set; }

        public StandInReader(string name, string serialNumber, ReaderFamily? family = null)
        {
            Name = name;
            SerialNumber = serialNumber;
            Family = family ?? FamilyFromName(name);
        }

        private static ReaderFamily FamilyFromName(string name)
        {
            if (name.Contains("OMNIKEY"))
            {
                return ReaderFamily.OmniKey;
            }
            if (name.Contains("CrazyWriter"))
            {
                return ReaderFamily.CrazyWriter;
            }
            if (Regex.IsMatch(name, "SCR[0-9]|Identive"))
            {
                return ReaderFamily.SCM;
            }
            throw new ArgumentException(string.Format("The family of reader '{0}' cannot be told from its name", name));
        }

        /// <summary>
        /// The reader's serial number attribute, or null where the family has none.
        /// </summary>
        public byte[] SerialNumberAttribute
        {
            get
            {
                return Family == ReaderFamily.CrazyWriter ? null : Encoding.ASCII.GetBytes(SerialNumber + "\0");
            }
        }

        /// <summary>
        /// Answers an APDU. On a direct connection the card cannot be reached. Returns null when a
        /// command for the card gets no answer.
        /// </summary>
        public byte[] Transmit(byte[] apdu, bool direct)
        {
            var card = direct ? null : Card;
            if (apdu[0] != 0xFF)
            {
                return card == null ? null : card.Transmit(apdu);
            }
            var instruction = apdu[1];
            var p1 = apdu[2];
            var p2 = apdu[3];
            var data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
            var classicCard = card as MifareClassicCard;
            switch (instruction)
            {
                case 0xCA:
                    return card == null ? Status(NoCard) : Reply(card.AnticollisionUID, Success);
                case 0x82:
                    return LoadKey(p2, data);
                case 0x86:
                    return classicCard == null ? Status(NoCard) : Authenticate(classicCard, data);
                case 0xB0:
                    if (classicCard == null)
                    {
                        return Status(NoCard);
                    }
                    var block = classicCard.ReadBlock(p2);
                    var length = apdu.Length == 5 && apdu[4] > 0 ? apdu[4] : 16;
                    return block == null ? Status(SecurityStatusNotSatisfied) : Reply(block.Take(length).ToArray(), Success);
                case 0xD6:
                    if (classicCard == null)
                    {
                        return Status(NoCard);
                    }
                    if (data.Length != 16)
                    {
                        return Status(WrongLength);
                    }
                    return Status(classicCard.WriteBlock(p2, data) ? Success : SecurityStatusNotSatisfied);
                case 0xA0 when Family == ReaderFamily.OmniKey:
                    return p2 == 0x05 ? OmniKeyEnvelope(data, direct) : Status(p2 == 0x07 ? Success : WrongParameters);
                case 0xF8 when Family == ReaderFamily.SCM:
                    return Status(Success);
                case 0xFB when Family == ReaderFamily.CrazyWriter:
                    return Status(p1 == 0x20 && p2 == 0x01 ? Success : WrongParameters);
                case 0xFE when Family != ReaderFamily.OmniKey:
                    var cardReply = card == null ? null : card.Transmit(data);
                    if (cardReply == null || Family == ReaderFamily.SCM)
                    {
                        return cardReply;
                    }
                    return Reply(cardReply, Success);
            }
            return Status(InstructionNotSupported);
        }

        /// <summary>
        /// Answers a control code built as the reader classes build it, or returns null for a code
        /// that the family does not know.
        /// </summary>
        public byte[] Control(uint controlCode, byte[] command)
        {
            if (Family == ReaderFamily.OmniKey && controlCode == ControlCode(0xC87) && command[0] == 0x03)
            {
                // second byte 0x01 switches the field off
                SetRadioField(command[1] == 0x00);
                return new byte[] { 0x00 };
            }
            if (Family == ReaderFamily.SCM && controlCode == ControlCode(0xDAC))
            {
                if (command[0] == 0x96)
                {
                    SetRadioField(command[1] == 0x01);
                }
                return new byte[] { 0x00 };
            }
            if (Family == ReaderFamily.CrazyWriter && controlCode == ControlCode(2048))
            {
                if (command.SequenceEqual(new byte[] { 0x58, 0x20, 0x03 }))
                {
                    return new byte[] { 0x00 }.Concat(Encoding.ASCII.GetBytes(SerialNumber)).ToArray();
                }
                if (command.SequenceEqual(new byte[] { 0xFF, 0xFB, 0x10, 0x02 }))
                {
                    SetRadioField(false);
                    SetRadioField(true);
                    return Status(Success);
                }
            }
            return null;
        }

        /// <summary>
        /// The key slot is P2 on OMNIKEY, P2 less 0x60 on SCM and P2 divided by 16 on CrazyWriter.
        /// </summary>
        private byte[] LoadKey(byte p2, byte[] key)
        {
            var slot = Family == ReaderFamily.OmniKey ? p2 : Family == ReaderFamily.SCM ? p2 - 0x60 : p2 >> 4;
            if (slot < 0 || slot >= _loadedKeys.Length)
            {
                return Status(WrongParameters);
            }
            if (key.Length != 6)
            {
                return Status(WrongLength);
            }
            _loadedKeys[slot] = key;
            return Status(Success);
        }

        /// <summary>
        /// Data: version 01, 00, block, key type 0x60 (A) or 0x61 (B), key slot. CrazyWriter takes
        /// the slot from the key type.
        /// </summary>
        private byte[] Authenticate(MifareClassicCard card, byte[] data)
        {
            if (data.Length != 5)
            {
                return Status(WrongLength);
            }
            var keyType = data[3] - 0x60;
            var slot = Family == ReaderFamily.CrazyWriter ? keyType : data[4];
            if (keyType < 0 || keyType > 1 || slot < 0 || slot >= _loadedKeys.Length)
            {
                return Status(WrongParameters);
            }
            return Status(card.Authenticate(data[2], keyType == 1, _loadedKeys[slot]) ? Success : AuthenticationFailed);
        }

        /// <summary>
        /// Data (Lc bytes, the Le byte after them): tag 01 00, F3 00 00 64, then for ISO 14443-4
        /// the protocol control bytes 0A 01 or 0B 01 and the command; the ISO 14443-3 form
        /// carries the RATS (E0 81) instead. An
        /// ISO 14443-4 command is answered as if it had come alone, after 4 bytes (the protocol
        /// control bytes and the reply length) and before the reader's own status.
        /// </summary>
        private byte[] OmniKeyEnvelope(byte[] data, bool direct)
        {
            if (data.Length < 8)
            {
                return Status(WrongLength);
            }
            var protocolControlBytes = data.Skip(6).Take(2).ToArray();
            if (protocolControlBytes[1] != 0x01 || (protocolControlBytes[0] != 0x0A && protocolControlBytes[0] != 0x0B))
            {
                if (direct || Card == null)
                {
                    return Status(NoCard);
                }
                return Status(protocolControlBytes[0] == 0xE0 ? Success : WrongParameters);
            }
            var command = data.Skip(8).ToArray();
            var reply = Transmit(command, direct);
            if (reply == null)
            {
                return null;
            }
            var header = protocolControlBytes.Concat(new[] { (byte)(reply.Length >> 8), (byte)reply.Length });
            return Reply(header.Concat(reply).ToArray(), Success);
        }

        private void SetRadioField(bool on)
        {
            if (!on && Card != null)
            {
                Card.Reset();
            }
        }

        /// <summary>
        /// A smart-card control code: device type 0x31, buffered method, any access.
        /// </summary>
        private static uint ControlCode(uint function)
        {
            return (0x31u << 16) | (function << 2);
        }

        private static byte[] Status(int statusWord)
        {
            return new[] { (byte)(statusWord >> 8), (byte)statusWord };
        }

        private static byte[] Reply(byte[] data, int statusWord)
        {
            return data.Concat(Status(statusWord)).ToArray();
        }
    }
}
