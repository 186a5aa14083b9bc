/*
 * Drives SCR and Identive readers. Card commands are class 0xFF APDUs from SendReaderApdu, raw
 * card commands go through an FF FE envelope, and reader settings are changed through control code
 * 0xDAC with different subcommand bytes. TranslateResponse maps status words to
 * MifareClassicResponse. Sessions are not used, so IsSessionOpen stays false and TransmitData
 * sends everything unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.Cards.MifareClassic;
using static ChipEncoding.NativeCalls.WinSCard;
using Native = ChipEncoding.NativeCalls.Native;

namespace ChipEncoding.CardReaders.SCM
{
    /// <summary>
    /// All three patterns select this class. A matching name counts as contactless when
    /// ContactlessReader, CL Reader or CL follows later in the name, depending on the pattern.
    /// </summary>
    [CardReaderNamePattern("SCR[0-9]+", "SCR[0-9]+.*ContactlessReader")]
    [CardReaderNamePattern("Identive CLOUD [0-9]+", "Identive CLOUD [0-9]+.*CL Reader")]
    [CardReaderNamePattern("Identive", "Identive.*(?:CL|ContactlessReader)")]
    public class SCMCardReader : CardReader
    {
        /// <summary>
        /// Prefixes FF FE 00 00 and a one-byte length to the raw command, with no Le; a 3-byte
        /// command D1 D2 D3 becomes FF FE 00 00 03 D1 D2 D3.
        /// </summary>
        public override TResponse WrapAndTransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<byte> data)
        {
            var dataArray = data.ToArray();
            var wrappedData = new byte[]
            {
                0xFF, // CLA
                0xFE, // INS
                0x00, // P1
                0x00, // P2
                (byte) dataArray.Length // Lc
            }.Concat(dataArray).ToArray();
            return TransmitData<TResponse>(cardHandle, context, wrappedData);
        }

        public override byte[] GetCardSerialNumber(IntPtr cardHandle, IntPtr context)
        {
            var response = SendReaderApdu<SCMCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.GET_CSN, 0x00, 0x00, null, 0x00);
            // Returns an empty array for any status other than NO_ERROR, so callers see the
            // failure as a zero-length serial.
            return response.Status == SCMCardReaderResponseCode.NO_ERROR ? response.Data : new byte[0];
        }

        public override MifareClassicResponse LoadKeyIntoCard(IntPtr cardHandle, IntPtr context, byte keyType, IEnumerable<byte> key)
        {
            // P1 is 0x00 and P2 is 0x60 + keyType, so keyType 1 gives FF 82 00 61 followed by Lc
            // and the key.
            var response = SendReaderApdu<SCMCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.LOAD_KEY, 0x00,
                (byte) (0x60 + keyType), key);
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
            var response = SendReaderApdu<SCMCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.AUTHENTICATE, 0x00,
                0x00, authenticationData);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse ReadDataFromCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, byte readSize)
        {
            // The block number goes in P2 and readSize becomes Le.
            var response = SendReaderApdu<SCMCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.READ_BINARY, 0x00, absoluteBlockNumber, null, readSize);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse WriteDataToCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, IEnumerable<byte> data)
        {
            var response = SendReaderApdu<SCMCardReaderResponse>(cardHandle, context, Iso7816_4CommandCode.WRITE_BINARY, 0x00, absoluteBlockNumber, data);
            return TranslateResponse(response);
        }

        /// <summary>
        /// NO_ERROR keeps the reply data; any other status becomes FAILURE with the numeric status
        /// word as ErrorCode.
        /// </summary>
        private MifareClassicResponse TranslateResponse(SCMCardReaderResponse response)
        {
            if (response.Status == SCMCardReaderResponseCode.NO_ERROR)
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
                ErrorCode = (int)response.Status
            };
        }

        /// <summary>
        /// Empty: this reader uses no session, and IsSessionOpen is never set.
        /// </summary>
        public override void OpenGenericSession(IntPtr cardHandle, IntPtr context)
        {
        }

        public override void CloseGenericSession(IntPtr cardHandle, IntPtr context)
        {

        }

        /// <summary>
        /// Two steps in order: first an APDU FF F8 00 00 00, whose status must be NO_ERROR; then
        /// control code 0xDAC with subcommand 0xAC and 0x01. A failure in the second step reports
        /// only the result name.
        /// </summary>
        public override void SwitchToProtocolISO_14443_A4(IntPtr cardHandle, IntPtr context)
        {
            // enable card polling
            var response = TransmitData<SCMCardReaderResponse>(cardHandle, context, new byte[]
            {
                0xFF,
                0xF8, // enable polling
                0x00,
                0x00,
                0x00
            });
            if (response.Status != SCMCardReaderResponseCode.NO_ERROR)
            {
                throw new CardReaderException(String.Format("Failed to switch to protocol ISO-14443-A4, status: {0}", response.Status));
            }
            // disable card polling
            var requestCode = Native.WinIOCtl.SCARD_CTL_CODE(0xDAC);
            var command = new byte[]
            {
                0xAC, // subcommand code
                0x01 // polling period (0 = endless)
            };
            var controlResponse = new byte[1024];
            uint responseLength;
            var scardResult = Native.WinSCard.SCardControl(cardHandle, requestCode, command, (uint)command.Length, controlResponse, (uint)controlResponse.Length, out responseLength);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to disable card polling, status: {0}", scardResult));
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
        /// Uses the same control code as the polling step but subcommand 0x96; the second byte is
        /// 0x01 for on and 0x00 for off. Only the WinSCard result is checked.
        /// </summary>
        private void SetRadioFieldPower(IntPtr cardHandle, bool on)
        {
            // switch radio field power on or off
            var controlCode = Native.WinIOCtl.SCARD_CTL_CODE(0xDAC);
            var activate = (byte)(on ? 0x01 : 0x00);
            var command = new byte[]
            {
                0x96, // subcommand code
                activate
            };
            var response = new byte[1];
            uint responseLength;
            var scardResult = Native.WinSCard.SCardControl(cardHandle, controlCode, command, (uint)command.Length, response, (uint)response.Length, out responseLength);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to set radio field power, SCardControl returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
        }
    }
}
