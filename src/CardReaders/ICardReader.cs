/*
 * Declares the contract that each reader implementation fulfils, so the encoder can drive
 * different desktop readers through one interface. Each call takes a card handle obtained when
 * connecting to the card, and most also take the context under which that connection was opened.
 * Generic transmissions return a TResponse, which an implementation can create through its
 * parameterless constructor and fill through IResponse.Parse. The Mifare Classic block commands
 * return a MifareClassicResponse. Those commands form a sequence: a key is loaded by type,
 * authentication names only that type and a block, and reads and writes then address blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.Cards.MifareClassic;

namespace ChipEncoding.CardReaders
{
    /// <summary>
    /// To get exclusive access, callers bracket their commands between BeginTransaction and
    /// EndTransaction on the same handle, passing the disposition that decides what happens to the
    /// card afterwards. AuthenticateWithCard receives no key bytes, so it can only succeed for a
    /// keyType that LoadKeyIntoCard has already placed in the reader. Block numbers are absolute
    /// and passed as a Byte, so they range from 0 to 255, and readSize is also a Byte. TransmitData
    /// with ignoreSession set to true sends the bytes without the extra wrapping an open session
    /// would add, and IsSessionOpen tells callers whether such a session is in place.
    /// </summary>
    public interface ICardReader
    {
        /// <summary>
        /// Begins a transaction with the card
        /// </summary>
        /// <param name="cardHandle"></param>
        void BeginTransaction(IntPtr cardHandle);

        /// <summary>
        /// Disposes of a transaction upon completion
        /// </summary>
        /// <param name="cardHandle"></param>
        /// <param name="disposition"></param>
        void EndTransaction(IntPtr cardHandle, UInt32 disposition);

        /// <summary>
        /// Wraps, transmits and unwraps data to and from the card
        /// </summary>
        /// <param name="cardHandle">card handle</param>
        /// <param name="context">the open context against which the transmission is</param>
        /// <param name="data">the data packet as a whole</param>
        /// <param name="ignoreSession">whether or not to ignore any open session and allow card commands to be sent directly onto the card, without additional wrapping</param>
        /// <returns>the concrete response of type TResponse</returns>
        TResponse TransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<Byte> data, Boolean ignoreSession = false) where TResponse : IResponse, new();

        /// <summary>
        /// Wraps, transmits and unwraps data to and from the card
        /// </summary>
        /// <param name="cardHandle">card handle</param>
        /// <param name="context">the open context against which the transmission is</param>
        /// <param name="data">any remaining data</param>
        /// <returns>the concrete response of type TResponse</returns>
        TResponse WrapAndTransmitData<TResponse>(IntPtr cardHandle, IntPtr context, IEnumerable<Byte> data)
            where TResponse : IResponse, new();

        /// <summary>
        /// Indicates whether or not the card reader has an open session prior to transmitting
        /// </summary>
        Boolean IsSessionOpen { get; }

        /// <summary>
        /// Opens a session with a proprietary protocol over the air towards the card
        /// </summary>
        /// <param name="cardHandle">card context</param>
        /// <param name="context">the open window context within which the data will be transmitted</param>
        /// <exception cref="CardException"></exception>
        void OpenGenericSession(IntPtr cardHandle, IntPtr context);

        /// <summary>
        /// Closes a session with the proprietary protocol over the air towards the card
        /// </summary>
        /// <param name="cardHandle">card context</param>
        /// <param name="context">the open window context within which the data will be transmitted</param>
        /// <exception cref="CardException"></exception>
        void CloseGenericSession(IntPtr cardHandle, IntPtr context);

        /// <summary>
        /// Get the serial number of the reader being used
        /// </summary>
        /// <param name="cardHandle"></param>
        /// <returns></returns>
        String GetCardReaderSerialNumber(IntPtr cardHandle);

        /// <summary>
        /// Switches the card into ISO 14443-A4 protocol
        /// </summary>
        /// <param name="cardHandle"></param>
        /// <param name="context"></param>
        void SwitchToProtocolISO_14443_A4(IntPtr cardHandle, IntPtr context);

        /// <summary>
        /// Resets the Picc (card)
        /// </summary>
        /// <param name="cardHandle"></param>
        void Reset(IntPtr cardHandle);

        /// <summary>
        /// Gets the serial number of the card in use by the reader
        /// </summary>
        /// <param name="cardHandle">card handle</param>
        /// <param name="context">context for which the transmission is addressed</param>
        /// <exception cref="CardException"></exception>
        /// <returns>the serial number of the card</returns>
        Byte[] GetCardSerialNumber(IntPtr cardHandle, IntPtr context);

        /// <summary>
        /// Loads a key into the reader, which the app will later use
        /// to load into the card upon requiring access
        /// </summary>
        /// <param name="cardHandle"></param>
        /// <param name="context"></param>
        /// <param name="keyType"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        MifareClassicResponse LoadKeyIntoCard(IntPtr cardHandle, IntPtr context, Byte keyType, IEnumerable<Byte> key);

        /// <summary>
        /// Authenticates with the card against the Crypto 1 algorithm in Mifare devices
        /// </summary>
        /// <param name="cardHandle"></param>
        /// <param name="context"></param>
        /// <param name="absoluteBlockNumber">the block whereby authentication occurs</param>
        /// <param name="keyType">the key type required for the block at hand</param>
        /// <returns>whether or not access was granted, according to response code as per the specification</returns>
        MifareClassicResponse AuthenticateWithCard(IntPtr cardHandle, IntPtr context, Byte absoluteBlockNumber, Byte keyType);

        /// <summary>
        /// Reads data from the card
        /// </summary>
        /// <param name="cardHandle"></param>
        /// <param name="context"></param>
        /// <param name="absoluteBlockNumber">the block from which data is read</param>
        /// <param name="readSize">the size of data to be read</param>
        /// <returns>the data read from the card</returns>
        MifareClassicResponse ReadDataFromCard(IntPtr cardHandle, IntPtr context, Byte absoluteBlockNumber, Byte readSize);

        /// <summary>
        /// Writes data to the mifare card
        /// </summary>
        /// <param name="cardHandle"></param>
        /// <param name="context"></param>
        /// <param name="absoluteBlockNumber">the block to which data is to be written on the card</param>
        /// <param name="data">the data to be written on the card</param>
        /// <returns>response code</returns>
        MifareClassicResponse WriteDataToCard(IntPtr cardHandle, IntPtr context, Byte absoluteBlockNumber, IEnumerable<Byte> data);
    }
}
