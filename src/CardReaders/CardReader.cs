/*
 * Picks and drives a vendor-specific reader class over the Windows smart card API. Static helpers
 * list reader names and match a name against regex patterns. The patterns are gathered lazily from
 * CardReaderNamePattern attributes on every concrete ICardReader type in the assembly, and are
 * used to create that type or to report whether the reader is contactless. Instance methods wrap
 * the raw WinSCard calls for transactions, APDU transmission, attribute reads and control
 * commands, and turn any non-success result into a CardReaderException. Subclasses build vendor
 * commands with SendReaderApdu and SendReaderControlCommand and supply the card operations;
 * IsSessionOpen is the one piece of state they set and read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ChipEncoding.Cards.MifareClassic;
using static ChipEncoding.NativeCalls.WinSCard;
using Native = ChipEncoding.NativeCalls.Native;
using WinSmCrd = ChipEncoding.NativeCalls.WinSmCrd;

namespace ChipEncoding.CardReaders
{
    /// <summary>
    /// Concrete subclasses need a public parameterless constructor, because GetCardReader creates
    /// them through Activator.CreateInstance.
    /// </summary>
    public abstract class CardReader : ICardReader
    {
        /// <summary>
        /// Maps each regex pattern to a reader type; it is filled once, on first use, by
        /// InitializeCardReaderMapping and shared by all static lookups.
        /// </summary>
        private static Dictionary<string, Type> _cardReaderNameToImplementationMapping;

        /// <summary>
        /// INS bytes that SendReaderApdu places after the 0xFF class byte.
        /// </summary>
        public enum Iso7816_4CommandCode : byte
        {
            GET_CSN = 0xCA,
            LOAD_KEY = 0x82,
            AUTHENTICATE = 0x86,
            READ_BINARY = 0xB0,
            WRITE_BINARY = 0xD6,
        }

        public static IList<string> GetCardReaderNames(IntPtr context)
        {
            uint cardReaderNamesSize = 0;
            // This first call passes no buffer, so WinSCard only writes the required length into
            // cardReaderNamesSize; its result is overwritten by the second call.
            Result scardResult = Native.WinSCard.SCardListReaders(context, null, null, ref cardReaderNamesSize);

            var cardReaderNamesData = new byte[cardReaderNamesSize];
            scardResult = Native.WinSCard.SCardListReaders(context, null, cardReaderNamesData, ref cardReaderNamesSize);
            // Having no attached readers is not treated as an error and yields an empty list.
            if (scardResult == Result.SCARD_E_NO_READERS_AVAILABLE)
            {
                return new List<string>();
            }
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to retrieve readers list, SCardListReaders returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
            // The buffer holds NUL-separated names followed by an extra NUL, so splitting on NUL
            // and dropping empty pieces leaves only the names; "A\0B\0\0" becomes ["A", "B"].
            return Encoding.ASCII.GetString(cardReaderNamesData).Split('\0').Where(name => !String.IsNullOrEmpty(name))
                .ToList();
        }

        /// <summary>
        /// Every call returns a fresh object, so per-instance state such as IsSessionOpen is not
        /// shared between calls. Names that no pattern matches throw CardReaderException.
        /// </summary>
        public static ICardReader GetCardReader(string cardReaderName)
        {
            var cardReaderType = GetCardReaderType(cardReaderName);
            if (cardReaderType != null)
            {
                // implementation found
                return (ICardReader) Activator.CreateInstance(cardReaderType);
            }
            // no known implementation for this card reader
            throw new CardReaderException(String.Format("Card reader '{0}' is not supported", cardReaderName));
        }

        private static void InitializeCardReaderMapping()
        {
            // The assembly scan runs only once; later calls find the dictionary already built.
            if (_cardReaderNameToImplementationMapping == null)
            {
                // init mapping card reader name -> implementing class
                _cardReaderNameToImplementationMapping = new Dictionary<string, Type>();
                // Only non-abstract ICardReader implementations are taken, so CardReader itself is
                // skipped.
                var cardReaderTypes =
                    Assembly.GetExecutingAssembly().GetTypes().Where(type => typeof (ICardReader).IsAssignableFrom(type) && !type.IsAbstract);
                foreach (var cardReaderType in cardReaderTypes)
                {
                    // there might be multiple name patterns per implementation
                    var namePatterns = cardReaderType.GetCustomAttributes(typeof (CardReaderNamePatternAttribute), false);
                    foreach (CardReaderNamePatternAttribute namePattern in namePatterns)
                    {
                        // Assigning through the indexer means a pattern declared on two classes
                        // maps to whichever class is seen last, without an error.
                        _cardReaderNameToImplementationMapping[namePattern.CardReaderNamePattern] = cardReaderType;
                    }
                }
            }
        }

        /// <summary>
        /// Works in two steps: the general pattern selects the class, then the name must also match
        /// one of that class's ContactlessPattern values. For example, "OMNIKEY X CL 0" matches
        /// both "OMNIKEY" and "OMNIKEY.*CL". Unknown names return false rather than throwing.
        /// </summary>
        public static bool IsContactless(string cardReaderName)
        {
            var cardReaderType = GetCardReaderType(cardReaderName);
            if (cardReaderType == null)
            {
                // unknown card reader -> assume it is not contactless
                return false;
            }
            // match against the card reader's contactless patterns
            var namePatterns = cardReaderType.GetCustomAttributes(typeof (CardReaderNamePatternAttribute), false);
            // Any contactless pattern on the class may match, not only the one paired with the
            // pattern that selected the class.
            return
                namePatterns.Cast<CardReaderNamePatternAttribute>().Any(
                    attribute => Regex.IsMatch(cardReaderName, attribute.ContactlessPattern));
        }

        /// <summary>
        /// Returns null instead of throwing when nothing matches; GetCardReader and IsContactless
        /// each decide what null means.
        /// </summary>
        private static Type GetCardReaderType(string cardReaderName)
        {
            InitializeCardReaderMapping();
            // find implementing class
            foreach (var pattern in _cardReaderNameToImplementationMapping.Keys)
            {
                // Regex.IsMatch is unanchored, so a pattern matches anywhere in the name; when
                // several patterns match, the first key in the dictionary's enumeration wins.
                if (Regex.IsMatch(cardReaderName, pattern))
                {
                    // implementation found
                    return _cardReaderNameToImplementationMapping[pattern];
                }
            }
            // no known implementation for this card reader
            return null;
        }

        /// <summary>
        /// A failing result is raised as CardReaderException carrying the result name and its hex
        /// value; EndTransaction is the matching call.
        /// </summary>
        public void BeginTransaction(IntPtr cardHandle)
        {
            var scardResult = Native.WinSCard.SCardBeginTransaction(cardHandle);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to begin transaction, SCardBeginTransaction returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
        }

        /// <summary>
        /// disposition is passed unchanged to SCardEndTransaction and tells WinSCard what to do
        /// with the card when the transaction ends.
        /// </summary>
        public void EndTransaction(IntPtr cardHandle, uint disposition)
        {
            var scardResult = Native.WinSCard.SCardEndTransaction(cardHandle, disposition);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to end transaction, SCardEndTransaction returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
        }

        /// <summary>
        /// Sends data as one APDU and parses the reply into a new TResponse. ignoreSession has no
        /// effect here; it exists for overrides that wrap commands while a session is open.
        /// </summary>
        public virtual TResponse TransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<byte> data, bool ignoreSession = false) where TResponse : IResponse, new()
        {
            // cbPciLength 8 is the size of the two 32-bit fields of SCARD_IO_REQUEST.
            var ioSendRequest = new SCARD_IO_REQUEST { dwProtocol = (int) NativeCalls.WinSCard.Protocol.SCARD_PROTOCOL_UNDEFINED, cbPciLength = 8 };
            var ioReceiveRequest = new SCARD_IO_REQUEST { dwProtocol = (int) NativeCalls.WinSCard.Protocol.SCARD_PROTOCOL_UNDEFINED, cbPciLength = 8 };
            var sendBuffer = data.ToArray();
            var sendSize = (uint)sendBuffer.Length;
            // Replies longer than 1024 bytes cannot be received.
            var receiveBuffer = new byte[1024];
            var receiveSize = (uint)receiveBuffer.Length;
            // receiveSize goes in as the buffer capacity and comes back as the number of bytes
            // actually written.
            var scardResult = Native.WinSCard.SCardTransmit(cardHandle, ioSendRequest, sendBuffer, sendSize, ioReceiveRequest, receiveBuffer, ref receiveSize);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to transmit data, SCardTransmit returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
            var response = new TResponse();
            // Only the bytes actually written reach Parse, so unused buffer space never ends up in
            // the response.
            response.Parse(receiveBuffer.Take((int) receiveSize).ToArray());
            return response;
        }

        /// <summary>
        /// Set only by subclasses; OmniKeyCardReader reads it to decide whether to wrap each
        /// command.
        /// </summary>
        public bool IsSessionOpen { get; protected set; }

        public virtual string GetCardReaderSerialNumber(IntPtr cardHandle)
        { 
            var data = new byte[1024];
            var length = (uint)data.Length;
            // length is in-out here as well: the buffer capacity going in, the attribute length
            // coming back.
            var scardResult = Native.WinSCard.SCardGetAttrib(cardHandle, WinSmCrd.SCARD_ATTR_VENDOR_IFD_SERIAL_NO, data, ref length);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to get card reader attribute, SCardGetAttrib returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
            // NUL characters are removed, so "AB12\0" gives "AB12".
            return Encoding.ASCII.GetString(data, 0, (int) length).Replace("\0", "");
        }

        public abstract TResponse WrapAndTransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<byte> data) where TResponse : IResponse, new();

        /// <summary>
        /// Builds a class 0xFF APDU: CLA INS P1 P2, then Lc and the data only when data has at
        /// least one byte, then Le only when responseSize is given. READ_BINARY of block 4 with
        /// size 16 gives FF B0 00 04 10; writing D1 D2 to block 4 gives FF D6 00 04 02 D1 D2.
        /// </summary>
        protected TResponse SendReaderApdu<TResponse>(IntPtr cardHandle, IntPtr context, Iso7816_4CommandCode commandCode, byte param1, byte param2, IEnumerable<byte> data = null, byte? responseSize = null) where TResponse : IResponse, new()
        {
            var rawCommand = new List<byte>
            {
                0xFF, // CLA
                (byte) commandCode, // INS
                param1, // P1
                param2  // P2
            };
            if (data != null)
            {
                var dataArray = data.ToArray();
                if (dataArray.Length > 0)
                {
                    // Lc is a single byte holding the data length.
                    rawCommand.Add((byte) dataArray.Length); // Lc
                    rawCommand.AddRange(dataArray); // Data
                }
            }
            if (responseSize.HasValue)
            {
                rawCommand.Add(responseSize.Value); // Le
            }

            // Goes through the virtual TransmitData, so a subclass override such as session
            // wrapping applies to every APDU built here.
            return TransmitData<TResponse>(cardHandle, context, rawCommand);
        }

        public abstract byte[] GetCardSerialNumber(IntPtr cardHandle, IntPtr context);

        public abstract MifareClassicResponse LoadKeyIntoCard(IntPtr cardHandle, IntPtr context, byte keyType, IEnumerable<byte> key);

        public abstract MifareClassicResponse AuthenticateWithCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, byte keyType);

        public abstract MifareClassicResponse ReadDataFromCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, byte readSize);

        public abstract MifareClassicResponse WriteDataToCard(IntPtr cardHandle, IntPtr context, byte absoluteBlockNumber, IEnumerable<byte> data);

        public abstract void OpenGenericSession(IntPtr cardHandle, IntPtr context);

        public abstract void CloseGenericSession(IntPtr cardHandle, IntPtr context);

        /// <summary>
        /// Sends a control code straight to the reader driver instead of an APDU to the card, then
        /// parses the reply the same way TransmitData does.
        /// </summary>
        protected TResponse SendReaderControlCommand<TResponse>(IntPtr cardHandle, uint controlCode, IEnumerable<byte> command) where TResponse : IResponse, new()
        {
            var sendBuffer = command.ToArray();
            var receiveBuffer = new byte[1024];
            uint receiveSize;
            var scardResult = Native.WinSCard.SCardControl(cardHandle, controlCode, sendBuffer, (uint)sendBuffer.Length, receiveBuffer, (uint)receiveBuffer.Length, out receiveSize);
            if (scardResult != Result.SCARD_S_SUCCESS)
            {
                throw new CardReaderException(String.Format("Failed to send reader control command, SCardControl returned {0} (0x{1:X8})", scardResult, (uint)scardResult));
            }
            var response = new TResponse();
            response.Parse(receiveBuffer.Take((int) receiveSize).ToArray());
            return response;
        }

        public abstract void SwitchToProtocolISO_14443_A4(IntPtr cardHandle, IntPtr context);

        /// <summary>
        /// Implementations switch the radio field off and then back on.
        /// </summary>
        public abstract void Reset(IntPtr cardHandle);
    }
}
