/*
 * Adapts the generic card-reader operations to one contactless USB reader model. Card operations
 * are sent as reader commands through SendReaderApdu, and reader-level requests go through
 * SendReaderControlCommand. Replies are parsed by the two response classes at the bottom:
 * card-style replies end in a two-byte status, and control replies begin with one status byte.
 * TranslateResponse then folds the reader status into the two-state result that the card layer
 * checks. Authenticate in the card class calls LoadKeyIntoCard and then AuthenticateWithCard, and
 * it stops if the key load fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static ChipEncoding.NativeCalls.Native;
using ChipEncoding.Cards.MifareClassic;


namespace ChipEncoding.CardReaders.SpringCard {
    [CardReaderNamePattern("SpringCard CrazyWriter", @"SpringCard CrazyWriter.*Contactless")]
    public class CrazyWriterCardReader : CardReader {

        /// <summary>
        /// Prefixes the payload with a five-byte header whose last byte is the payload length, so a
        /// 3-byte payload goes out as 8 bytes. The reader's status must be success before the
        /// remaining bytes reach TResponse.Parse, which then reads the card's own reply. A reader
        /// failure throws instead of returning.
        /// </summary>
        public override TResponse WrapAndTransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<byte> data) {
            var dataArray = data.ToArray();
            // pretend that we're using a regular pcsclite-encoded contactless card
            var encapsulatedData = new byte[] { 0xFF, 0xFE, 0x00, 0x00, (byte)dataArray.Length }.Concat(dataArray).ToArray();
            var response = TransmitData<CrazyWriterCardReaderResponse>(cardHandle, context, encapsulatedData);
            if (response.Status != CrazyWriterCardReaderResponseCode.SUCCESS) {
                throw new CardReaderException(string.Format("Failed to send encapsulated command, status: {0}", response.Status));
            }
            var parsedResponse = new TResponse();
            parsedResponse.Parse(response.Data);
            return parsedResponse;
        }

        /// <summary>
        /// Any non-success status yields an empty array instead of an exception, so callers must
        /// check the length to detect failure.
        /// </summary>
        public override byte[] GetCardSerialNumber(IntPtr cardHandle, IntPtr context) {
            // the crazywriter driver always returns a csn when the contactless read_csn command is ran
            var response = SendReaderApdu<CrazyWriterCardReaderResponse>(cardHandle, context, CardReader.Iso7816_4CommandCode.GET_CSN, 0, 0, null, 0);
            if (response.Status == CrazyWriterCardReaderResponseCode.SUCCESS) {
                return response.Data;
            } else {
                return new byte[] { };
            }
        }

        public override MifareClassicResponse LoadKeyIntoCard(IntPtr cardHandle, IntPtr context, byte keyType, IEnumerable<byte> key) {
            // The key type is multiplied by 16, so KEY_A (0) sends 0x00 and KEY_B (1) sends 0x10.
            var response = SendReaderApdu<CrazyWriterCardReaderResponse>(cardHandle, context, CardReader.Iso7816_4CommandCode.LOAD_KEY, 0x00, (byte)(keyType * 16), key);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse AuthenticateWithCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, byte keyType) {
            // data consists of a tlv with a byte[2] value which is the block number followed by key type/ blank flag
            var authenticationData = new byte[] { 0x01, 0x00, absoluteBlockNumber, (byte)(0x60 + keyType), 0x00, };

            var response = SendReaderApdu<CrazyWriterCardReaderResponse>(cardHandle, context, CardReader.Iso7816_4CommandCode.AUTHENTICATE, 0x00, 0x00, authenticationData);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse ReadDataFromCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, byte readSize) {
            // The absolute block number travels as a single byte, so only blocks 0–255 can be
            // addressed this way.
            var response = SendReaderApdu<CrazyWriterCardReaderResponse>(cardHandle, context, CardReader.Iso7816_4CommandCode.READ_BINARY, 0x00, absoluteBlockNumber, responseSize: readSize);
            return TranslateResponse(response);
        }

        public override MifareClassicResponse WriteDataToCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, IEnumerable<byte> data) {
            var response = SendReaderApdu<CrazyWriterCardReaderResponse>(cardHandle, context, CardReader.Iso7816_4CommandCode.WRITE_BINARY, 0x00, absoluteBlockNumber, data);
            return TranslateResponse(response);
        }

        /// <summary>
        /// On failure the 16-bit reader status number is kept in ErrorCode and Data is left unset.
        /// On success only Status and Data are filled.
        /// </summary>
        private MifareClassicResponse TranslateResponse(CrazyWriterCardReaderResponse response) {
            if (response.Status == CrazyWriterCardReaderResponseCode.SUCCESS) {
                return new MifareClassicResponse() { Status = MifareClassicResponseCode.SUCCESS, Data = response.Data };
            } else {
                return new MifareClassicResponse() { Status = MifareClassicResponseCode.FAILURE, ErrorCode = (int)response.Status };
            }
        }

        public override void OpenGenericSession(IntPtr cardHandle, IntPtr context) {
            // no op as https://stackoverflow.com/questions/11489468/smartcardbeginsession-and-sh-exclusive-mode
        }

        public override void CloseGenericSession(IntPtr cardHandle, IntPtr context) {
            // no op
        }

        /// <summary>
        /// Goes to the reader through a control command rather than a card command. Its reply is
        /// parsed with the leading-status-byte layout, and the bytes after that status are decoded
        /// as ASCII text.
        /// </summary>
        public override string GetCardReaderSerialNumber(IntPtr cardHandle) {
            var readerSerialNumberCommand = new byte[] { 0x58, 0x20, 0x03 };
            // I'm pretty sure that SCARD_SHARE_DIRECT actually just directly operates on the reader, so no need to defensively wrap it here
            var response = SendReaderControlCommand<CrazyWriterCardReaderControlResponse>(cardHandle, WinIOCtl.SCARD_CTL_CODE(2048), readerSerialNumberCommand);
            if (response.Status != CrazyWriterCardReaderResponseCode.SUCCESS) {
                throw new CardReaderException(string.Format("Failed to retrieve card reader serial number, status: {0}", response.Status));
            }
            return Encoding.ASCII.GetString(response.Data);
        }

        public override void SwitchToProtocolISO_14443_A4(IntPtr cardHandle, IntPtr context) {
            // crazy writer does not automatically detect that a card is connected, so we need to initialize it to a14443 a4 manually 
            var command = new byte[] { 0xFF, 0xFB, 0x20, 0x01 };
            TransmitData<CrazyWriterCardReaderResponse>(cardHandle, context, command);
        }

        public override void Reset(IntPtr cardHandle) {
            // an unpublished command for resetting the radio field, there's probably a safer way to do this
            var command = new byte[] { 0xFF, 0xFB, 0x10, 0x02 };
            // A non-success reply throws, so code that runs after Reset returns can rely on the
            // reader having accepted the command.
            var response = SendReaderControlCommand<CrazyWriterCardReaderResponse>(cardHandle, WinIOCtl.SCARD_CTL_CODE(2048), command);
            if (response.Status != CrazyWriterCardReaderResponseCode.SUCCESS) {
                throw new CardReaderException(string.Format("Failed to reset radio field, status: {0}", response.Status));
            }
        }

    }

    public class CrazyWriterCardReaderResponse : Response<byte[], CrazyWriterCardReaderResponseCode> {

        /// <summary>
        /// The status is the last two bytes combined high byte first, so a reply ending 0x90, 0x00
        /// gives 0x9000. Data holds everything before those two bytes, and a reply of exactly two
        /// bytes leaves Data empty.
        /// </summary>
        public override void Parse(byte[] data) {
            if (data.Length < 2) {
                throw new ArgumentException(string.Format("CrazyWriterCardReaderResponse is too short, expected at least 2 bytes but got {0}", data.Length));
            }
            var statusUpper = data[data.Length - 2];
            var statusLower = data[data.Length - 1];
            Status = (CrazyWriterCardReaderResponseCode)((statusUpper << 8) + statusLower);
            Data = data.Take(data.Length - 2).ToArray();
        }

    }

    public class CrazyWriterCardReaderControlResponse : CrazyWriterCardReaderResponse {

        /// <summary>
        /// Control replies carry one status byte at the front instead of two at the end. Zero means
        /// success, and every byte after the status becomes Data.
        /// </summary>
        public override void Parse(byte[] data) {
            if (data.Length < 1) {
                throw new ArgumentException(string.Format("CrazyWriterCardReaderControlResponse is too short, expected at least 1 byte but got {0}", data.Length));
            }
            var statusByte = data[0];
            if (statusByte == 0x00) {
                Status = CrazyWriterCardReaderResponseCode.SUCCESS;
            } else {
                // top 8 bits are unused for controlish responses, map into the SWxErrorxx nature of most responses
                // so that the existing error logic works
                Status = (CrazyWriterCardReaderResponseCode)((0x6F << 8) + statusByte);
            }
            Data = data.Skip(1).ToArray();
        }
    }

}
