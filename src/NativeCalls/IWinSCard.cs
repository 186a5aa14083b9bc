/*
 * Mirrors the WinSCard PC/SC calls behind an interface, each returning a WinSCard.Result, so
 * reader code can run against a substitute. Calls follow the PC/SC order: establish a context,
 * connect to a reader to get a card handle, and optionally begin a transaction. Then transmit or
 * control, end the transaction, disconnect, and release the context.
 */
using System;

namespace ChipEncoding.NativeCalls
{
    public interface IWinSCard
    {
        /// <summary>
        /// pcchReaders is both input and output. The usual pattern is one call with no buffer to
        /// learn the length, then a second call with a buffer of that size.
        /// </summary>
        WinSCard.Result SCardListReaders(IntPtr hContext, Byte[] mszGroups, Byte[] mszReaders, ref UInt32 pcchReaders);

        WinSCard.Result SCardEstablishContext(UInt32 scope, IntPtr reserved1, IntPtr reserved2, ref IntPtr context);
        
        WinSCard.Result SCardReleaseContext(IntPtr context);

        WinSCard.Result SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        WinSCard.Result SCardGetStatusChange(IntPtr hContext, UInt32 dwTimeout, WinSCard.SCARD_READERSTATE[] rgReaderStates, UInt32 cReaders);
       
        WinSCard.Result SCardConnect(IntPtr context, String reader, UInt32 shareMode, UInt32 preferredProtocols, ref IntPtr cardHandle, ref IntPtr activeProtocol);

        WinSCard.Result SCardReconnect(IntPtr hCard, UInt32 dwShareMode, UInt32 dwPrefProtocol, UInt32 swInit, out IntPtr ActiveProtocol);

        WinSCard.Result SCardDisconnect(IntPtr hCard, UInt32 disposition);

        WinSCard.Result SCardBeginTransaction(IntPtr hCard);

        WinSCard.Result SCardEndTransaction(IntPtr hCard, UInt32 dwDisposition);

        WinSCard.Result SCardStatus(IntPtr hCard, Byte[] readerNames, ref UInt32 readerNamesLength, ref UInt32 pdwState, ref UInt32 pdwProtocol, Byte[] pbAtr, ref UInt32 pcbAtrLen);

        WinSCard.Result SCardTransmit(IntPtr cardHandle, WinSCard.SCARD_IO_REQUEST sendPCI, byte[] sendBuffer, UInt32 sendBufferLength,
           WinSCard.SCARD_IO_REQUEST receivePCI, byte[] receiveBuffer, ref UInt32 receiveBufferLength);

        WinSCard.Result SCardControl(IntPtr hCard, UInt32 dwControlCode, Byte[] lpInBuffer, UInt32 nInBufferSize, Byte[] lpOutBuffer, UInt32 nOutBufferSize, out UInt32 lpBytesReturned);

        /// <summary>
        /// dwAttrId takes identifiers such as those packed in WinSmCrd, and pcbAttrLen returns the
        /// number of bytes written into pbAttr.
        /// </summary>
        WinSCard.Result SCardGetAttrib(IntPtr hCard, UInt32 dwAttrId, Byte[] pbAttr, ref UInt32 pcbAttrLen);

        WinSCard.Result SCardSetAttrib(IntPtr hCard, UInt32 dwAttrId, Byte[] pbAttr, UInt32 cbAttrLen);
    }
}
