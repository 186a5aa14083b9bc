/*
 * Declares the PC/SC calls of the Windows WinSCard library, with their constants, result codes and
 * marshaled structures, for listing readers, waiting for card events, connecting and exchanging
 * commands. A typical sequence is: establish a context, list readers or wait in
 * SCardGetStatusChange, then connect to a reader to get a card handle. Work can then be bracketed
 * in a transaction, with APDUs sent through SCardTransmit or reader commands through SCardControl.
 * Finally the card is disconnected and the context released. Every call reports failure only
 * through its Result value, never as an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace ChipEncoding .NativeCalls
{
    /// <summary>
    /// Wrapper for WinSCard.dll native calls (the DLL is only available in Windows).
    /// </summary>
    public static class WinSCard
    {
        /// <summary>
        /// Scope passed as the first argument of SCardEstablishContext.
        /// </summary>
        public static class Scope
        {
            public static readonly uint SCARD_SCOPE_USER        = 0;
            public static readonly uint SCARD_SCOPE_TERMINAL    = 1;
            public static readonly uint SCARD_SCOPE_SYSTEM      = 2;
        }
        /// <summary>
        /// Share modes for SCardConnect and SCardReconnect. Direct mode connects to the reader even
        /// when no card is present, which is what reader-only SCardControl commands need.
        /// </summary>
        public static class Share
        {
            public static readonly uint SCARD_SHARE_EXCLUSIVE   = 1;
            public static readonly uint SCARD_SHARE_SHARED      = 2;
            public static readonly uint SCARD_SHARE_DIRECT      = 3;
        }
        /// <summary>
        /// T0 and T1 are bit flags, so passing T0 | T1 (3) as the preferred protocols lets the
        /// reader negotiate either one.
        /// </summary>
        public static class Protocol
        {
            public static readonly uint SCARD_PROTOCOL_UNDEFINED = 0;
            public static readonly uint SCARD_PROTOCOL_T0        = 1;
            public static readonly uint SCARD_PROTOCOL_T1        = 2;
        }
        /// <summary>
        /// Tells SCardDisconnect and SCardEndTransaction what to do with the card afterwards;
        /// SCARD_LEAVE_CARD keeps its current state.
        /// </summary>
        public static class Disposition
        {
            public static readonly uint SCARD_LEAVE_CARD = 0;
            public static readonly uint SCARD_RESET_CARD = 1;
            public static readonly uint SCARD_UNPOWER_CARD = 2;
            public static readonly uint SCARD_EJECT_CARD = 3;
        }
        /// <summary>
        /// Values for the swInit argument of SCardReconnect; they match the first three Disposition
        /// values.
        /// </summary>
        public static class Initialization
        {
            public static readonly uint SCARD_LEAVE_CARD   = 0;
            public static readonly uint SCARD_RESET_CARD   = 1;
            public static readonly uint SCARD_UNPOWER_CARD = 2;
        }
        /// <summary>
        /// Plain numbered states, not bit flags, as reported through the pdwState argument of
        /// SCardStatus; unlike SCARD_READERSTATE.EventState, they cannot be combined.
        /// </summary>
        public static class ReaderState
        {
            public static readonly uint SCARD_UNKNOWN   = 0;
            public static readonly uint SCARD_ABSENT    = 1;
            public static readonly uint SCARD_PRESENT   = 2;
            public static readonly uint SCARD_SWALLOWED = 3;
            public static readonly uint SCARD_POWERED   = 4;
            public static readonly uint SCARD_NEGOTIABLE= 5;
            public static readonly uint SCARD_SPECIFIC  = 6;
        }

        /// <summary>
        /// NO_ERROR and SCARD_S_SUCCESS share the value 0, so both compare equal, and ToString on
        /// success may print either name. The E prefix marks errors, F internal failures, W
        /// warnings about the card and P shutdown. The few plain Win32 codes are written in decimal
        /// and sit outside the 0x8010 range.
        /// </summary>
        public enum Result : uint
        {
            NO_ERROR = 0,
            SCARD_S_SUCCESS                   = 0x00000000,
            ERROR_INVALID_HANDLE              = 0x00000006,
            ERROR_BAD_COMMAND                 =          22,
            ERROR_BROKEN_PIPE                 =         109,
            SCARD_E_BAD_SEEK                  = 0x80100029,
            SCARD_E_CANCELLED                 = 0x80100002,
            SCARD_E_CANT_DISPOSE              = 0x8010000E,
            SCARD_E_CARD_UNSUPPORTED          = 0x8010001C,
            SCARD_E_CERTIFICATE_UNAVAILABLE   = 0x8010002D,
            SCARD_E_COMM_DATA_LOST            = 0x8010002F,
            SCARD_E_DIR_NOT_FOUND             = 0x80100023,
            SCARD_E_DUPLICATE_READER          = 0x8010001B,
            SCARD_E_FILE_NOT_FOUND            = 0x80100024,
            SCARD_E_ICC_CREATEORDER           = 0x80100021,
            SCARD_E_ICC_INSTALLATION          = 0x80100020,
            SCARD_E_INSUFFICIENT_BUFFER       = 0x80100008,
            SCARD_E_INVALID_ATR               = 0x80100015,
            SCARD_E_INVALID_CHV               = 0x8010002A,
            SCARD_E_INVALID_HANDLE            = 0x80100003,
            SCARD_E_INVALID_PARAMETER         = 0x80100004,
            SCARD_E_INVALID_TARGET            = 0x80100005,
            SCARD_E_INVALID_VALUE             = 0x80100011,
            SCARD_E_NO_ACCESS                 = 0x80100027,
            SCARD_E_NO_DIR                    = 0x80100025,
            SCARD_E_NO_FILE                   = 0x80100026,
            SCARD_E_NO_KEY_CONTAINER          = 0x80100030,
            SCARD_E_NO_MEMORY                 = 0x80100006,
            SCARD_E_NO_PIN_CACHE              = 0x80100033,
            SCARD_E_NO_READERS_AVAILABLE      = 0x8010002E,
            SCARD_E_NO_SERVICE                = 0x8010001D,
            SCARD_E_NO_SMARTCARD              = 0x8010000C,
            SCARD_E_NO_SUCH_CERTIFICATE       = 0x8010002C,
            SCARD_E_NOT_READY                 = 0x80100010,
            SCARD_E_NOT_TRANSACTED            = 0x80100016,
            SCARD_E_PCI_TOO_SMALL             = 0x80100019,
            SCARD_E_PIN_CACHE_EXPIRED         = 0x80100032,
            SCARD_E_PROTO_MISMATCH            = 0x8010000F,
            SCARD_E_READ_ONLY_CARD            = 0x80100034,
            SCARD_E_READER_UNAVAILABLE        = 0x80100017,
            SCARD_E_READER_UNSUPPORTED        = 0x8010001A,
            SCARD_E_SERVER_TOO_BUSY           = 0x80100031,
            SCARD_E_SERVICE_STOPPED           = 0x8010001E,
            SCARD_E_SHARING_VIOLATION         = 0x8010000B,
            SCARD_E_SYSTEM_CANCELLED          = 0x80100012,
            SCARD_E_TIMEOUT                   = 0x8010000A,
            SCARD_E_UNEXPECTED                = 0x8010001F,
            SCARD_E_UNKNOWN_CARD              = 0x8010000D,
            SCARD_E_UNKNOWN_READER            = 0x80100009,
            SCARD_E_UNKNOWN_RES_MNG           = 0x8010002B,
            SCARD_E_UNSUPPORTED_FEATURE       = 0x80100022,
            SCARD_E_WRITE_TOO_MANY            = 0x80100028,
            SCARD_F_COMM_ERROR                = 0x80100013,
            SCARD_F_INTERNAL_ERROR            = 0x80100001,
            SCARD_F_UNKNOWN_ERROR             = 0x80100014,
            SCARD_F_WAITED_TOO_LONG           = 0x80100007,
            SCARD_P_SHUTDOWN                  = 0x80100018,
            SCARD_W_CANCELLED_BY_USER         = 0x8010006E,
            SCARD_W_CACHE_ITEM_NOT_FOUND      = 0x80100070,
            SCARD_W_CACHE_ITEM_STALE          = 0x80100071,
            SCARD_W_CACHE_ITEM_TOO_BIG        = 0x80100072,
            SCARD_W_CARD_NOT_AUTHENTICATED    = 0x8010006F,
            SCARD_W_CHV_BLOCKED               = 0x8010006C,
            SCARD_W_EOF                       = 0x8010006D,
            SCARD_W_REMOVED_CARD              = 0x80100069,
            SCARD_W_RESET_CARD                = 0x80100068,
            SCARD_W_SECURITY_VIOLATION        = 0x8010006A,
            SCARD_W_UNPOWERED_CARD            = 0x80100067,
            SCARD_W_UNRESPONSIVE_CARD         = 0x80100066,
            SCARD_W_UNSUPPORTED_CARD          = 0x80100065,
            SCARD_W_WRONG_CHV                 = 0x8010006B
        }

        /// <summary>
        /// ANSI entry point. Reader names come back as one byte buffer of null-terminated names,
        /// closed by an extra null. Passing a null mszReaders first returns the needed length in
        /// pcchReaders; the call is then repeated with a buffer of that size. A null mszGroups
        /// lists all readers.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        internal static extern Result SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        /// <summary>
        /// On success, context receives the handle that all later calls need. It must be freed once
        /// with SCardReleaseContext, and both reserved arguments are passed as IntPtr.Zero.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint = "SCardEstablishContext")]
        internal static extern Result SCardEstablishContext(
            [In]    uint    scope,
                    IntPtr  reserved1,
                    IntPtr  reserved2,
            [In]
            [Out]   ref IntPtr    	context);

        /// <summary>
        /// Call once per established context, after the card handles obtained through it have been
        /// disconnected.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint="SCardReleaseContext")]
        internal static extern Result SCardReleaseContext([In] IntPtr context);

        /// <summary>
        /// Frees only buffers that the library allocated itself on the caller's request; arrays
        /// allocated by .NET are never passed here.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardFreeMemory")]
        internal static extern Result SCardFreeMemory(
            IntPtr hContext,
            IntPtr pvMem);

        // Structure for the state of card readers in WinSCard.dll
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SCARD_READERSTATE
        {
            /// <summary>
            /// Bit flags. Before calling SCardGetStatusChange, the caller sets RdrCurrState to the
            /// last state it saw; the call waits until a reader differs from that state or
            /// dwTimeout milliseconds pass, then reports the new state in RdrEventState with
            /// CHANGED set. Copy RdrEventState into RdrCurrState before waiting again, because
            /// UNAWARE (0) makes the call return at once.
            /// </summary>
            public enum EventState : uint
            {
                UNAWARE         = 0,
                IGNORE          = 0x00000001,
                CHANGED         = 0x00000002,
                UNKNOWN         = 0x00000004,

                UNAVAILABLE     = 0x00000008,
                EMPTY           = 0x00000010,
                PRESENT         = 0x00000020,
                ATRMATCH        = 0x00000040,
                EXCLUSIVE       = 0x00000080,
                INUSE           = 0x00000100,
                MUTE            = 0x00000200,
                UNPOWERED       = 0x00000400
            }

            /// <summary>
            /// Marshaled as a wide string because the struct is Unicode, matching the W entry point
            /// of SCardGetStatusChange.
            /// </summary>
            public string   RdrName;
            public IntPtr   UserData;
            public EventState RdrCurrState;
            public EventState RdrEventState;
            public uint     ATRLength;
            /// <summary>
            /// The ATR is stored inline as a fixed 36-byte block, of which only the first ATRLength
            /// bytes are valid.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.U1)]
            public byte[]   ATRValue;
        }

        // Functions for Smartcard API in WinSCard.dll
        [DllImport("WinScard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        internal static extern Result SCardGetStatusChange(
            [In]
                    IntPtr hContext,
            [In]
                    uint dwTimeout,
            [In]
            [Out]
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
                    SCARD_READERSTATE[] rgReaderStates,
            [In]    uint cReaders);

        /// <summary>
        /// Connects to the named reader. cardHandle receives the handle for all later card calls,
        /// and activeProtocol receives the protocol chosen from the preferred flags, which goes
        /// into the SCARD_IO_REQUEST for SCardTransmit.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        internal static extern Result SCardConnect(
            [In]
                    IntPtr context,
            [In]
                    string reader,
            [In]
                    uint shareMode,
            [In]
                    uint preferredProtocols,
            [In]
            [Out]
                    ref IntPtr cardHandle,
            [In]
            [Out]
                    ref IntPtr activeProtocol);

        /// <summary>
        /// Re-establishes an existing connection, for example after SCARD_W_RESET_CARD, taking
        /// swInit from Initialization; ActiveProtocol receives the renegotiated protocol.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint = "SCardReconnect")]
        internal static extern Result SCardReconnect(
                        [In] IntPtr hCard,
                        [In] uint   dwShareMode,
                        [In] uint   dwPrefProtocol,
                        [In] uint   swInit,
                        out IntPtr  ActiveProtocol);

        /// <summary>
        /// Closes the card handle, with disposition taken from Disposition; the handle cannot be
        /// used afterwards.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardDisconnect")]
        internal static extern Result SCardDisconnect(
                        [In] IntPtr hCard,
                        [In] uint   disposition);

        /// <summary>
        /// Locks the card to this handle so that command sequences from other connections cannot
        /// interleave; each successful call must be paired with SCardEndTransaction.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardBeginTransaction")]
        internal static extern Result SCardBeginTransaction(IntPtr hCard);

        [DllImport("WinScard.dll", EntryPoint = "SCardEndTransaction")]
        internal static extern Result SCardEndTransaction(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// Reports the ReaderState value, the active protocol and the ATR for a connected handle;
        /// pcbAtrLen passes in the size of pbAtr and receives the ATR length. The reader names
        /// come back as in SCardListReaders, one byte buffer of null-terminated names, with
        /// readerNamesLength passing in its size and receiving the length.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardStatus")]
        internal static extern Result SCardStatus(
                        IntPtr hCard,
                        byte[] readerNames,
                        ref uint readerNamesLength,
                        ref uint pdwState,
                        ref uint pdwProtocol,
                        byte[] pbAtr,
                        ref uint pcbAtrLen);

        // Structure for sending and receiving card commands
        [StructLayout(LayoutKind.Sequential)]
        public class SCARD_IO_REQUEST
        {
            /// <summary>
            /// Protocol of the exchange, matching the active protocol returned by SCardConnect (T0
            /// or T1).
            /// </summary>
            public int dwProtocol;
            /// <summary>
            /// Length in bytes of this request structure; with its two int fields that is 8.
            /// </summary>
            public int cbPciLength;

            public SCARD_IO_REQUEST()
            {
            }
        }

        /// <summary>
        /// sendBuffer holds the command APDU of sendBufferLength bytes. receiveBufferLength goes in
        /// as the capacity of receiveBuffer and comes back as the number of bytes received,
        /// including the response status bytes. sendPCI must match the active protocol.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint="SCardTransmit")]
        internal static extern Result SCardTransmit (
                        [In]
                                IntPtr  cardHandle,
                        [In]    [MarshalAs(UnmanagedType.LPStruct)]
                                SCARD_IO_REQUEST sendPCI,
                        [In]    [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)]
                                byte[]  sendBuffer,
                        [In]
                                uint    sendBufferLength,
                        [In]
                        [Out]   [MarshalAs(UnmanagedType.LPStruct)]
                                SCARD_IO_REQUEST receivePCI,
                        [Out]   [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=6)]
                                byte[]  receiveBuffer,
                        [In]
                        [Out]   ref uint    receiveBufferLength);

        /// <summary>
        /// Sends a reader command whose dwControlCode is built with WinIOCtl.SCARD_CTL_CODE;
        /// lpBytesReturned receives how much of lpOutBuffer was filled.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardControl")]
        internal static extern Result SCardControl(
                        [In] IntPtr hCard,
                        [In] uint dwControlCode,
                        [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]           byte[] lpInBuffer,
                        [In] uint nInBufferSize,
                        [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]          byte[] lpOutBuffer,
                        [In] uint nOutBufferSize, out uint lpBytesReturned);

        /// <summary>
        /// pcbAttrLen goes in as the size of pbAttr and comes back as the attribute's length; with
        /// a null pbAttr, only the needed size is returned.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardGetAttrib")]
        internal static extern Result SCardGetAttrib(
                        [In]  IntPtr hCard,
                        [In]  uint dwAttrId,
                        [Out] [MarshalAs(UnmanagedType.LPArray)] byte[] pbAttr,
                        [In, Out] ref uint pcbAttrLen);

        /// <summary>
        /// Writes cbAttrLen bytes from pbAttr to reader attribute dwAttrId.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardSetAttrib")]
        internal static extern Result SCardSetAttrib(
                        [In] IntPtr hCard,
                        [In] uint dwAttrId,
                        [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] pbAttr,
                        [In] uint cbAttrLen);
    }
}
