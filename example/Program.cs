/*
 * Shows how a card-encoding program uses the library: it lists the readers, picks the reader class
 * for each one, and on the reader with a card reads the serial numbers, authenticates to a sector,
 * writes a block and reads it back. The readers and the card are the stand-in from stubs/.
 */
using System;
using System.Text;
using ChipEncoding;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.MifareClassic;
using ChipEncoding.NativeCalls;
using ChipEncoding.Stubs;

var standIn = new StandInWinSCard();
standIn.AddReader("HID Global OMNIKEY 5022 Smart Card Reader CL 0", "OK5022-00417").Card = new MifareClassicCard(Util.HexStringToByteArray("5A 3C 91 E2"));
standIn.AddReader("Identive CLOUD 3700 F CL Reader 0", "53311750200983");
standIn.AddReader("SpringCard CrazyWriter Contactless 0", "CW83-1206");
Native.WinSCard = standIn;

var context = IntPtr.Zero;
Native.WinSCard.SCardEstablishContext(WinSCard.Scope.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, ref context);
foreach (var name in CardReader.GetCardReaderNames(context))
{
    var reader = CardReader.GetCardReader(name);
    Console.WriteLine("{0}: {1}, contactless: {2}", name, reader.GetType().Name, CardReader.IsContactless(name));

    var cardHandle = IntPtr.Zero;
    var activeProtocol = IntPtr.Zero;
    var protocols = WinSCard.Protocol.SCARD_PROTOCOL_T0 | WinSCard.Protocol.SCARD_PROTOCOL_T1;
    if (Native.WinSCard.SCardConnect(context, name, WinSCard.Share.SCARD_SHARE_SHARED, protocols, ref cardHandle, ref activeProtocol) != WinSCard.Result.SCARD_S_SUCCESS)
    {
        // no card: talk to the reader alone
        Native.WinSCard.SCardConnect(context, name, WinSCard.Share.SCARD_SHARE_DIRECT, protocols, ref cardHandle, ref activeProtocol);
        Console.WriteLine("  reader serial number: {0}, no card", reader.GetCardReaderSerialNumber(cardHandle));
        Native.WinSCard.SCardDisconnect(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
        continue;
    }
    Console.WriteLine("  reader serial number: {0}", reader.GetCardReaderSerialNumber(cardHandle));

    reader.BeginTransaction(cardHandle);
    Console.WriteLine("  card UID: {0}", Util.ByteArrayToHexString(reader.GetCardSerialNumber(cardHandle, context)));
    var card = new MifareClassic(context, cardHandle, activeProtocol, reader);
    var transportKey = Util.HexStringToByteArray("FF FF FF FF FF FF");
    Console.WriteLine("  authenticate to sector 1: {0}", card.Authenticate(1, 0, MifareClassic.KeyType.KEY_A, transportKey));
    var block = Encoding.ASCII.GetBytes("Card no. 0001234");
    Console.WriteLine("  write sector 1 block 0: {0}", card.WriteBinaryData(1, 0, block).Status);
    var readBack = card.ReadBinaryData(1, 0, 16);
    Console.WriteLine("  read back: {0} ({1}) {2}", Util.ByteArrayToHexString(readBack.Data), Encoding.ASCII.GetString(readBack.Data), readBack.Status);
    reader.EndTransaction(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
    Native.WinSCard.SCardDisconnect(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
}
Native.WinSCard.SCardReleaseContext(context);
