/*
 * Stand-in for WinSCard.dll and the reader and card devices behind it: an IWinSCard over any number
 * of stand-in readers, to be put into Native.WinSCard. It keeps the contexts and card handles it
 * hands out, lists the readers, connects to them and passes APDUs, control codes and the serial
 * number attribute on to the reader. The calls that the library never makes throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ChipEncoding.NativeCalls;

namespace ChipEncoding.Stubs
{
    public class StandInWinSCard : IWinSCard
    {
        private class Connection
        {
            public StandInReader Reader;
            public bool Direct;
            public bool InTransaction;
        }

        private readonly List<StandInReader> _readers = new List<StandInReader>();
        private readonly HashSet<IntPtr> _contexts = new HashSet<IntPtr>();
        private readonly Dictionary<IntPtr, Connection> _connections = new Dictionary<IntPtr, Connection>();
        private int _lastHandle;

        /// <summary>
        /// Attaches a reader; its family is told from the name unless it is given.
        /// </summary>
        public StandInReader AddReader(string name, string serialNumber, ReaderFamily? family = null)
        {
            var reader = new StandInReader(name, serialNumber, family);
            _readers.Add(reader);
            return reader;
        }

        public WinSCard.Result SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, ref IntPtr context)
        {
            context = NewHandle();
            _contexts.Add(context);
            return WinSCard.Result.SCARD_S_SUCCESS;
        }

        public WinSCard.Result SCardReleaseContext(IntPtr context)
        {
            return _contexts.Remove(context) ? WinSCard.Result.SCARD_S_SUCCESS : WinSCard.Result.SCARD_E_INVALID_HANDLE;
        }

        /// <summary>
        /// The names, each closed by a NUL, and one more NUL at the end.
        /// </summary>
        public WinSCard.Result SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders)
        {
            if (!_contexts.Contains(hContext))
            {
                return WinSCard.Result.SCARD_E_INVALID_HANDLE;
            }
            if (_readers.Count == 0)
            {
                return WinSCard.Result.SCARD_E_NO_READERS_AVAILABLE;
            }
            var names = Encoding.ASCII.GetBytes(string.Concat(_readers.Select(reader => reader.Name + "\0")) + "\0");
            return CopyOut(names, mszReaders, ref pcchReaders);
        }

        /// <summary>
        /// A direct connection reaches the reader alone, with or without a card; any other needs a
        /// card on the reader.
        /// </summary>
        public WinSCard.Result SCardConnect(IntPtr context, string reader, uint shareMode, uint preferredProtocols, ref IntPtr cardHandle, ref IntPtr activeProtocol)
        {
            if (!_contexts.Contains(context))
            {
                return WinSCard.Result.SCARD_E_INVALID_HANDLE;
            }
            var standInReader = _readers.FirstOrDefault(candidate => candidate.Name == reader);
            if (standInReader == null)
            {
                return WinSCard.Result.SCARD_E_UNKNOWN_READER;
            }
            // Unlike WinSCard, the stub reads the share mode only as direct or not: it enforces
            // neither shared nor exclusive access, so any number of handles may connect to the
            // same reader at once.
            var direct = shareMode == WinSCard.Share.SCARD_SHARE_DIRECT;
            if (!direct && standInReader.Card == null)
            {
                return WinSCard.Result.SCARD_E_NO_SMARTCARD;
            }
            cardHandle = NewHandle();
            // The preferred protocols are ignored here: a card connection always reports T=1. Real
            // WinSCard negotiates the protocol from them and can refuse the connection.
            activeProtocol = new IntPtr(direct ? WinSCard.Protocol.SCARD_PROTOCOL_UNDEFINED : WinSCard.Protocol.SCARD_PROTOCOL_T1);
            _connections[cardHandle] = new Connection { Reader = standInReader, Direct = direct };
            return WinSCard.Result.SCARD_S_SUCCESS;
        }

        /// <summary>
        /// The disposition is ignored, so the card keeps its authentication after a disconnect.
        /// Real WinSCard resets or powers down the card for SCARD_RESET_CARD or SCARD_UNPOWER_CARD.
        /// </summary>
        public WinSCard.Result SCardDisconnect(IntPtr hCard, uint disposition)
        {
            return _connections.Remove(hCard) ? WinSCard.Result.SCARD_S_SUCCESS : WinSCard.Result.SCARD_E_INVALID_HANDLE;
        }

        public WinSCard.Result SCardBeginTransaction(IntPtr hCard)
        {
            Connection connection;
            if (!_connections.TryGetValue(hCard, out connection))
            {
                return WinSCard.Result.SCARD_E_INVALID_HANDLE;
            }
            // Here a transaction is only a flag on this handle, and it blocks no other handle.
            // Real WinSCard gives the caller sole access to the card until the transaction ends.
            connection.InTransaction = true;
            return WinSCard.Result.SCARD_S_SUCCESS;
        }

        public WinSCard.Result SCardEndTransaction(IntPtr hCard, uint dwDisposition)
        {
            Connection connection;
            if (!_connections.TryGetValue(hCard, out connection))
            {
                return WinSCard.Result.SCARD_E_INVALID_HANDLE;
            }
            if (!connection.InTransaction)
            {
                return WinSCard.Result.SCARD_E_NOT_TRANSACTED;
            }
            connection.InTransaction = false;
            return WinSCard.Result.SCARD_S_SUCCESS;
        }

        /// <summary>
        /// A command that the card does not answer fails with SCARD_E_NOT_TRANSACTED.
        /// </summary>
        public WinSCard.Result SCardTransmit(IntPtr cardHandle, WinSCard.SCARD_IO_REQUEST sendPCI, byte[] sendBuffer, uint sendBufferLength,
            WinSCard.SCARD_IO_REQUEST receivePCI, byte[] receiveBuffer, ref uint receiveBufferLength)
        {
            Connection connection;
            if (!_connections.TryGetValue(cardHandle, out connection))
            {
                return WinSCard.Result.SCARD_E_INVALID_HANDLE;
            }
            var reply = connection.Reader.Transmit(sendBuffer.Take((int)sendBufferLength).ToArray(), connection.Direct);
            if (reply == null)
            {
                return WinSCard.Result.SCARD_E_NOT_TRANSACTED;
            }
            return CopyOut(reply, receiveBuffer, ref receiveBufferLength);
        }

        public WinSCard.Result SCardControl(IntPtr hCard, uint dwControlCode, byte[] lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned)
        {
            lpBytesReturned = 0;
            Connection connection;
            if (!_connections.TryGetValue(hCard, out connection))
            {
                return WinSCard.Result.SCARD_E_INVALID_HANDLE;
            }
            var reply = connection.Reader.Control(dwControlCode, lpInBuffer.Take((int)nInBufferSize).ToArray());
            if (reply == null)
            {
                return WinSCard.Result.SCARD_E_UNSUPPORTED_FEATURE;
            }
            lpBytesReturned = nOutBufferSize;
            return CopyOut(reply, lpOutBuffer, ref lpBytesReturned);
        }

        public WinSCard.Result SCardGetAttrib(IntPtr hCard, uint dwAttrId, byte[] pbAttr, ref uint pcbAttrLen)
        {
            Connection connection;
            if (!_connections.TryGetValue(hCard, out connection))
            {
                return WinSCard.Result.SCARD_E_INVALID_HANDLE;
            }
            var value = dwAttrId == WinSmCrd.SCARD_ATTR_VENDOR_IFD_SERIAL_NO ? connection.Reader.SerialNumberAttribute : null;
            if (value == null)
            {
                return WinSCard.Result.SCARD_E_UNSUPPORTED_FEATURE;
            }
            return CopyOut(value, pbAttr, ref pcbAttrLen);
        }

        public WinSCard.Result SCardFreeMemory(IntPtr hContext, IntPtr pvMem)
        {
            throw new NotSupportedException();
        }

        public WinSCard.Result SCardGetStatusChange(IntPtr hContext, uint dwTimeout, WinSCard.SCARD_READERSTATE[] rgReaderStates, uint cReaders)
        {
            throw new NotSupportedException();
        }

        public WinSCard.Result SCardReconnect(IntPtr hCard, uint dwShareMode, uint dwPrefProtocol, uint swInit, out IntPtr ActiveProtocol)
        {
            throw new NotSupportedException();
        }

        public WinSCard.Result SCardStatus(IntPtr hCard, byte[] readerNames, ref uint readerNamesLength, ref uint pdwState, ref uint pdwProtocol, byte[] pbAtr, ref uint pcbAtrLen)
        {
            throw new NotSupportedException();
        }

        public WinSCard.Result SCardSetAttrib(IntPtr hCard, uint dwAttrId, byte[] pbAttr, uint cbAttrLen)
        {
            throw new NotSupportedException();
        }

        private IntPtr NewHandle()
        {
            return new IntPtr(++_lastHandle);
        }

        /// <summary>
        /// As WinSCard does: with no buffer only the length is given; a buffer must hold the value.
        /// </summary>
        private static WinSCard.Result CopyOut(byte[] value, byte[] buffer, ref uint length)
        {
            if (buffer != null)
            {
                if (length < value.Length || buffer.Length < value.Length)
                {
                    return WinSCard.Result.SCARD_E_INSUFFICIENT_BUFFER;
                }
                value.CopyTo(buffer, 0);
            }
            length = (uint)value.Length;
            return WinSCard.Result.SCARD_S_SUCCESS;
        }
    }
}
