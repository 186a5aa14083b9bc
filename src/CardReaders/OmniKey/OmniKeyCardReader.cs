/*
 * Drives OMNIKEY readers with class 0xFF APDUs for card serial, key loading, authentication and
 * block reads and writes, and maps their status words to MifareClassicResponse. After
 * OpenGenericSession succeeds, IsSessionOpen makes every TransmitData call wrap its command in an
 * FF A0 00 05 envelope for ISO 14443-A4 and unwrap the reply. That includes calls coming from
 * SendReaderApdu and WrapAndTransmitData, and CloseGenericSession ends the wrapping. The envelope
 * alternates between two protocol control byte pairs, tracked in swapPCB across all wrapped calls
 * on the instance. Reset cycles the radio field through a reader control code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.Cards.MifareClassic;
using ChipEncoding.CardReaders.SCM;
using static ChipEncoding.NativeCalls.WinSCard;
using Native = ChipEncoding.NativeCalls.Native;

namespace ChipEncoding.CardReaders.OmniKey
{
    /// <summary>
    /// Any name containing OMNIKEY selects this class; it counts as contactless only when CL
    /// appears later in the name.
    /// </summary>
    [CardReaderNamePattern("OMNIKEY", "OMNIKEY.*CL")]
    public class OmniKeyCardReader : CardReader
    {
        /// <summary>
        /// False before the first A4 wrap, so the first wrapped command uses 0x0A 0x01 and the next
        /// uses 0x0B 0x01; opening or closing a session never resets it.
        /// </summary>
        private bool swapPCB;

        /// <summary>
        /// Outside a session, or when ignoreSession is set, data is sent unchanged. Inside a
        /// session, the envelope reply's own status word must be SUCCESS, and the first 4 bytes of
        /// its remaining data are dropped before the rest is parsed as TResponse.
        /// </summary>
        public override TResponse TransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<byte> data, bool ignoreSession = false)
        {
            if (IsSessionOpen && !ignoreSession)
            {
                var wrappedResponse = base.TransmitData<OmniKeyCardReaderResponse>(cardHandle, context, WrapCommand(Protocol.ISO_14443_A4, data));
                if (wrappedResponse.Status != OmniKeyCardReaderResponseCode.SUCCESS)
                {
                    throw new CardReaderException(String.Format("Error when transmitting data to OmniKey card reader, status: {0}", wrappedResponse.Status));
                }
                var response = new TResponse();
                // If the envelope reply carries 8 data bytes, TResponse parses only the last 4, so
                // its status comes from the final two of those.
                response.Parse(wrappedResponse.Data.Skip(4).ToArray());
                return response;
            }
            return base.TransmitData<TResponse>(cardHandle, context, data);
        }

        /// <summary>
        /// Adds no framing of its own: the command is wrapped only when a session is open, through
        /// TransmitData.
        /// </summary>
        public override TResponse WrapAndTransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<byte> data)
        {
            return TransmitData<TResponse>(cardHandle, context, data);
        }

        public override byte[] GetCardSerialNumber(IntPtr cardHandle, IntPtr context)
        {
            // Sends FF CA 00 00 00. The status word is read with the SCM status codes.
            var response = SendReaderApdu<SCMCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.GET_CSN, 0x00, 0x00, null, 0x00);
            // A status other than NO_ERROR returns an empty array, so callers see the failure as a
            // zero-length serial.
            return response.Status == SCMCardReaderResponseCode.NO_ERROR ? response.Data : new byte[0];
        }

        public override MifareClassicResponse LoadKeyIntoCard(IntPtr cardHandle, IntPtr context, byte keyType, IEnumerable<byte> key)
        {
            // Puts 0x20 in P1, the key type in P2 and the key bytes as data; keyType 1 with a
            // 6-byte key gives FF 82 20 01 06 followed by the key.
            var response = SendReaderApdu<OmniKeyCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.LOAD_KEY, 0x20,
                keyType, key);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse AuthenticateWithCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, byte keyType)
        {
            // keyType 0 puts 0x60 and 0x00 in the last two bytes; keyType 1 puts 0x61 and 0x01.
            byte[] authenticationData =
            {
                0x01, // authentication mode
                0x00, // reserved
                absoluteBlockNumber, // block number
                (byte) (0x60 + keyType), // key type: key A/B value
                keyType // key number: key A or key B value
            };
            var response = SendReaderApdu<OmniKeyCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.AUTHENTICATE, 0x00,
                0x00, authenticationData);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse ReadDataFromCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, byte readSize)
        {
            // The block number goes in P2 and readSize becomes Le.
            var response = SendReaderApdu<OmniKeyCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.READ_BINARY, 0x00, absoluteBlockNumber, null, readSize);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse WriteDataToCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, IEnumerable<byte> data)
        {
            // data goes out as Lc plus the bytes, with no Le.
            var response = SendReaderApdu<OmniKeyCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.WRITE_BINARY, 0x00, absoluteBlockNumber, data);
            return TranslateResponse(response);
        }

        /// <summary>
        /// SUCCESS keeps the reply data; any other status becomes FAILURE with the numeric status
        /// word as ErrorCode, so status 0x6300 gives ErrorCode 25344.
        /// </summary>
        private MifareClassicResponse TranslateResponse(OmniKeyCardReaderResponse response)
        {
            if (response.Status == OmniKeyCardReaderResponseCode.SUCCESS)
            {
                return new MifareClassicResponse
                {
                    Status = MifareClassicResponseCode.SUCCESS,
                    Data = response.Data
                };
            }
            return new MifareClassicResponse
            {
                Status = MifareClassicResponseCode.FAILURE,
                ErrorCode = (int) response.Status
            };
        }

        /// <summary>
        /// Returns at once when a session is already open. The command below goes out unwrapped
        /// because IsSessionOpen is still false during the call. The flag is set only after a
        /// SUCCESS status, so a failed open leaves the reader outside a session.
        /// </summary>
        public override void OpenGenericSession(IntPtr cardHandle, IntPtr context)
        {
            if (IsSessionOpen)
            {
                return;
            }
            var response = TransmitData<OmniKeyCardReaderResponse>(cardHandle, context, new byte[]
            {
                0xFF,
                0xA0,
                0x00,
                0x07, // session open
                0x03, // data length
                0x01, // serial channel (send to reader)
                0x00, // enable Mifare direct commands (not needed for EMV card, and does report an undocumented error code)
                0x01
            });
            if (response.Status != OmniKeyCardReaderResponseCode.SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to open generic session, status: {0}", response.Status));
            }
            IsSessionOpen = true;
        }

        /// <summary>
        /// Does nothing outside a session.
        /// </summary>
        public override void CloseGenericSession(IntPtr cardHandle, IntPtr context)
        {
            if (!IsSessionOpen)
            {
                return;
            }
            // Cleared before sending so the close command itself goes out unwrapped; the flag
            // stays false even if the reader then reports a failure and an exception is thrown.
            IsSessionOpen = false;
            // Same bytes as the open command except the last one, 0x02 instead of 0x01.
            var response = TransmitData<OmniKeyCardReaderResponse>(cardHandle, context, new byte[]
            {
                0xFF,
                0xA0,
                0x00,
                0x07, // session open
                0x03, // data length
                0x01, // serial channel (send to reader)
                0x00, // enable Mifare direct commands (not needed for EMV card, and does report an undocumented error code)
                0x02
            });
            if (response.Status != OmniKeyCardReaderResponseCode.SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to close generic session, status: {0}", response.Status));
            }
        }

        public override void SwitchToProtocolISO_14443_A4(IntPtr cardHandle, IntPtr context)
        {
            // E0 81 is wrapped for ISO 14443-A3, which adds no protocol control bytes, so Lc is 2
            // + 6 = 8. ignoreSession keeps TransmitData from wrapping it a second time while a
            // session is open.
            var response = TransmitData<OmniKeyCardReaderResponse>(cardHandle, context,
                WrapCommand(Protocol.ISO_14443_A3, new byte[]
                {
                    0xE0,
                    0x81
                }), true);
            if (response.Status != OmniKeyCardReaderResponseCode.SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to switch to protocol ISO-14443-A4, status: {0}", response.Status));
            }
        }

        /// <summary>
        /// The field is switched off first and on second, so it ends up powered after the reset.
        /// </summary>
        public override void Reset(IntPtr cardHandle)
        {
            SetRadioFieldPower(cardHandle, false);
            SetRadioFieldPower(cardHandle, true);
        }

        /// <summary>
        /// Sends control code 0xC87 with subcommand 0x03; the second byte is 0x01 to switch off and
        /// 0x00 to switch on. Only the WinSCard result is checked; the one-byte reply is not read.
        /// </summary>
        private void SetRadioFieldPower(IntPtr cardHandle, bool on)
        {
            // switch card polling (and therefore radio field power) on or off
            var controlCode = Native.WinIOCtl.SCARD_CTL_CODE(0xC87);
            var deactivate = (byte) (on ? 0x00 : 0x01);
            var command = new byte[]
            {
                0x03, // subcommand code
                deactivate
            };
            var response = new byte[1];
            uint responseLength;
            var scardResult = Native.WinSCard.SCardControl(cardHandle, controlCode, command, (uint)command.Length, response, (uint)response.Length, out responseLength);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to set radio field power, SCardControl returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
        }

        /// <summary>
        /// Builds FF A0 00 05 and Lc, then six fixed bytes, then (for A4 only) two protocol control
        /// bytes, then the command and a trailing Le of 0x00.
        /// </summary>
        private ICollection<byte> WrapCommand(Protocol protocol, IEnumerable<byte> command)
        {
            // Lc counts the six fixed bytes, the control bytes and the command, but not Le; a
            // 5-byte command gives 5 + 6 + 2 = 13 under A4 and 11 under A3.
            var commandCount = command.Count() + 6 + (protocol == Protocol.ISO_14443_A4 ? 2 : 0);
            var wrappedCommand = new List<byte>
            {
                0xFF, // CLA
                0xA0, // INS
                0x00, // P1
                0x05, // P2
                (byte)commandCount, // Lc
                0x01, // Data Object Tag (output)
                0x00, // unused
                0xF3,
                0x00,
                0x00,
                0x64
            };
            if (protocol == Protocol.ISO_14443_A4)
            {
                // the two initial bytes of the Protocol Control Byte toggle 
                if (swapPCB)
                {
                    wrappedCommand.AddRange(new byte[]
                    {
                        0x0B, // Protocol Control Byte 1
                        0x01
                    });
                }
                else
                {
                    wrappedCommand.AddRange(new byte[]
                    {
                        0x0A, // Protocol Control Byte 2
                        0x01
                    });
                }
                // Toggled after every A4 wrap, so successive wrapped commands alternate between
                // 0x0A and 0x0B.
                swapPCB = !swapPCB;
            }
            wrappedCommand.AddRange(command);
            wrappedCommand.Add(0x00); // Le
            return wrappedCommand;
        }
    }
}
