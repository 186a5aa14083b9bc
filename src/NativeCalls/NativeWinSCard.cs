/*
 * The default IWinSCard: passes each call on to the WinSCard.dll functions declared in WinSCard
 * (Windows only).
 */
using System;

namespace ChipEncoding.NativeCalls
{
    /// <summary>
    /// Every method forwards its arguments unchanged to the static WinSCard member of the same name
    /// and returns its Result as is, with no checks, retries or error conversion. Ref and out
    /// parameters pass straight through, so values the native call writes back reach the caller.
    /// Native.WinSCard holds an instance of this class by default, and assigning another IWinSCard
    /// to that property bypasses it entirely.
    /// </summary>
    public class NativeWinSCard : IWinSCard
    {
        /// <summary>
        /// pcchReaders goes by ref both ways: the caller's buffer length goes in, and the length
        /// the call reports comes back in the same variable.
        /// </summary>
        public WinSCard.Result SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders)
        {
            return WinSCard.SCardListReaders(hContext, mszGroups, mszReaders, ref pcchReaders);
        }

        /// <summary>
        /// The new context handle comes back through the ref argument. The example passes
        /// IntPtr.Zero and uses the written value for every later call, up to SCardReleaseContext.
        /// </summary>
        public WinSCard.Result SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, ref IntPtr context)
        {
            return WinSCard.SCardEstablishContext(scope, reserved1, reserved2, ref context);
        }

        public WinSCard.Result SCardReleaseContext(IntPtr context)
        {
            return WinSCard.SCardReleaseContext(context);
        }

        public WinSCard.Result SCardFreeMemory(IntPtr hContext, IntPtr pvMem)
        {
            return WinSCard.SCardFreeMemory(hContext, pvMem);
        }

        public WinSCard.Result SCardGetStatusChange(IntPtr hContext, uint dwTimeout, WinSCard.SCARD_READERSTATE[] rgReaderStates, uint cReaders)
        {
            return WinSCard.SCardGetStatusChange(hContext, dwTimeout, rgReaderStates, cReaders);
        }

        public WinSCard.Result SCardConnect(IntPtr context, string reader, uint shareMode, uint preferredProtocols, ref IntPtr cardHandle, ref IntPtr activeProtocol)
        {
            return WinSCard.SCardConnect(context, reader, shareMode, preferredProtocols, ref cardHandle, ref activeProtocol);
        }

        /// <summary>
        /// SCardConnect takes the handle and protocol by ref, but this returns the active protocol
        /// through out, so callers need not initialize it first.
        /// </summary>
        public WinSCard.Result SCardReconnect(IntPtr hCard, uint dwShareMode, uint dwPrefProtocol, uint swInit, out IntPtr ActiveProtocol)
        {
            return WinSCard.SCardReconnect(hCard, dwShareMode, dwPrefProtocol, swInit, out ActiveProtocol);
        }

        public WinSCard.Result SCardDisconnect(IntPtr hCard, uint disposition)
        {
            return WinSCard.SCardDisconnect(hCard, disposition);
        }

        public WinSCard.Result SCardBeginTransaction(IntPtr hCard)
        {
            return WinSCard.SCardBeginTransaction(hCard);
        }

        public WinSCard.Result SCardEndTransaction(IntPtr hCard, uint dwDisposition)
        {
            return WinSCard.SCardEndTransaction(hCard, dwDisposition);
        }

        public WinSCard.Result SCardStatus(IntPtr hCard, byte[] readerNames, ref uint readerNamesLength, ref uint pdwState, ref uint pdwProtocol, byte[] pbAtr, ref uint pcbAtrLen)
        {
            return WinSCard.SCardStatus(hCard, readerNames, ref readerNamesLength, ref pdwState, ref pdwProtocol, pbAtr, ref pcbAtrLen);
        }

        /// <summary>
        /// receiveBufferLength is ref: it carries the size of receiveBuffer in and the number of
        /// bytes received back out.
        /// </summary>
        public WinSCard.Result SCardTransmit(IntPtr cardHandle, WinSCard.SCARD_IO_REQUEST sendPCI, byte[] sendBuffer, uint sendBufferLength,
            WinSCard.SCARD_IO_REQUEST receivePCI, byte[] receiveBuffer, ref uint receiveBufferLength)
        {
            return WinSCard.SCardTransmit(cardHandle, sendPCI, sendBuffer, sendBufferLength, receivePCI, receiveBuffer, ref receiveBufferLength);
        }

        /// <summary>
        /// Here the input and output sizes go by value, and the number of bytes written is reported
        /// through out lpBytesReturned.
        /// </summary>
        public WinSCard.Result SCardControl(IntPtr hCard, uint dwControlCode, byte[] lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned)
        {
            return WinSCard.SCardControl(hCard, dwControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, out lpBytesReturned);
        }

        public WinSCard.Result SCardGetAttrib(IntPtr hCard, uint dwAttrId, byte[] pbAttr, ref uint pcbAttrLen)
        {
            return WinSCard.SCardGetAttrib(hCard, dwAttrId, pbAttr, ref pcbAttrLen);
        }

        public WinSCard.Result SCardSetAttrib(IntPtr hCard, uint dwAttrId, byte[] pbAttr, uint cbAttrLen)
        {
            return WinSCard.SCardSetAttrib(hCard, dwAttrId, pbAttr, cbAttrLen);
        }
    }
}
