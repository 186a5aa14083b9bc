using System;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards.MifareClassic;
using ChipEncoding.NativeCalls;
using ChipEncoding.Stubs;
using Xunit;

namespace ChipEncoding.Tests
{
    public class CardReaderTests : StandInTest
    {
        private static readonly byte[] Uid = { 0x5A, 0x3C, 0x91, 0xE2 };

        [Fact]
        public void AttachedReadersAreListed()
        {
            Assert.Empty(CardReader.GetCardReaderNames(Context));

            StandIn.AddReader(OmniKeyName, "1");
            StandIn.AddReader(CrazyWriterName, "2");

            Assert.Equal(new[] { OmniKeyName, CrazyWriterName }, CardReader.GetCardReaderNames(Context));
            Assert.Throws<CardReaderException>(() => CardReader.GetCardReaderNames(new IntPtr(-1)));
        }

        [Fact]
        public void TransactionsBeginAndEnd()
        {
            IntPtr cardHandle;
            var reader = Connect(OmniKeyName, new MifareClassicCard(Uid), out cardHandle);

            reader.BeginTransaction(cardHandle);
            reader.EndTransaction(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);

            // The first EndTransaction cleared the transaction flag, so this second call gets
            // SCARD_E_NOT_TRANSACTED.
            Assert.Throws<CardReaderException>(() => reader.EndTransaction(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD));
            Native.WinSCard.SCardDisconnect(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
            Assert.Throws<CardReaderException>(() => reader.BeginTransaction(cardHandle));
        }

        [Theory]
        [MemberData(nameof(ReaderNames))]
        public void ReaderSerialNumberIsRead(string name)
        {
            IntPtr cardHandle;
            var reader = Connect(name, null, out cardHandle);

            Assert.Equal("SN-" + name.Length, reader.GetCardReaderSerialNumber(cardHandle));

            Native.WinSCard.SCardDisconnect(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
            Assert.Throws<CardReaderException>(() => reader.GetCardReaderSerialNumber(cardHandle));
        }

        [Theory]
        [MemberData(nameof(ReaderNames))]
        public void CardSerialNumberIsTheUidOrEmptyOnAReaderError(string name)
        {
            IntPtr cardHandle;
            var reader = Connect(name, new MifareClassicCard(Uid), out cardHandle);
            Assert.Equal(Uid, reader.GetCardSerialNumber(cardHandle, Context));

            var directHandle = IntPtr.Zero;
            var activeProtocol = IntPtr.Zero;
            Native.WinSCard.SCardConnect(Context, name, WinSCard.Share.SCARD_SHARE_DIRECT, 0, ref directHandle, ref activeProtocol);
            // A direct connection cannot reach the card even though one is present. FF CA
            // therefore gets 6F00, and the result must be an empty array rather than an exception.
            Assert.Empty(reader.GetCardSerialNumber(directHandle, Context));
        }

        [Theory]
        [MemberData(nameof(ReaderNames))]
        public void CardSwitchesToIso14443A4(string name)
        {
            IntPtr cardHandle;
            var reader = Connect(name, new MifareClassicCard(Uid), out cardHandle);

            reader.SwitchToProtocolISO_14443_A4(cardHandle, Context);
        }

        [Fact]
        public void OmniKeySwitchFailsWithoutACard()
        {
            IntPtr cardHandle;
            var reader = Connect(OmniKeyName, null, out cardHandle);

            Assert.Throws<CardReaderException>(() => reader.SwitchToProtocolISO_14443_A4(cardHandle, Context));
        }

        [Theory]
        [MemberData(nameof(ReaderNames))]
        public void ResetCyclesTheFieldSoTheCardForgetsItsAuthentication(string name)
        {
            IntPtr cardHandle;
            var reader = Connect(name, new MifareClassicCard(Uid), out cardHandle);
            var card = new MifareClassic(Context, cardHandle, IntPtr.Zero, reader);
            Assert.Equal(MifareClassicResponseCode.SUCCESS, card.Authenticate(1, 0, MifareClassic.KeyType.KEY_A, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }));

            reader.Reset(cardHandle);

            Assert.Equal(MifareClassicResponseCode.FAILURE, card.ReadBinaryData(1, 0, 16).Status);
            Native.WinSCard.SCardDisconnect(cardHandle, WinSCard.Disposition.SCARD_LEAVE_CARD);
            Assert.Throws<CardReaderException>(() => reader.Reset(cardHandle));
        }

        [Fact]
        public void OmniKeySessionWrapsEveryCommandAndUnwrapsItsReply()
        {
            IntPtr cardHandle;
            var reader = Connect(OmniKeyName, new MifareClassicCard(Uid), out cardHandle);
            // Only commands sent after this point are recorded, so sent[0] is the session opening
            // and not traffic from Connect.
            var sent = RecordTransmittedCommands().Transmitted;

            reader.OpenGenericSession(cardHandle, Context);
            Assert.True(reader.IsSessionOpen);
            Assert.Equal(Uid, reader.GetCardSerialNumber(cardHandle, Context));
            Assert.Equal(Uid, reader.GetCardSerialNumber(cardHandle, Context));
            reader.CloseGenericSession(cardHandle, Context);
            Assert.False(reader.IsSessionOpen);
            Assert.Equal(Uid, reader.GetCardSerialNumber(cardHandle, Context));

            Assert.Equal(Util.HexStringToByteArray("FF A0 00 07 03 01 00 01"), sent[0]);
            Assert.Equal(Util.HexStringToByteArray("FF A0 00 05 0D 01 00 F3 00 00 64 0A 01 FF CA 00 00 00 00"), sent[1]);
            // The second wrapped command must switch the protocol control byte from 0A to 0B.
            Assert.Equal(Util.HexStringToByteArray("FF A0 00 05 0D 01 00 F3 00 00 64 0B 01 FF CA 00 00 00 00"), sent[2]);
            Assert.Equal(Util.HexStringToByteArray("FF A0 00 07 03 01 00 02"), sent[3]);
            // Once the session is closed, FF CA goes out bare again.
            Assert.Equal(Util.HexStringToByteArray("FF CA 00 00 00"), sent[4]);
        }
    }
}
