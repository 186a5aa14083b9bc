/*
 * Tests MifareClassic against a simulated Classic card, either on every reader name from
 * ReaderNames or on one named reader where a test checks that reader's behaviour. ConnectCard
 * builds a new card for each test, so no sector session or key change carries over between tests.
 * The tests rely on two rules of the card. A block read or write works only in the sector last
 * opened by Authenticate. Writing a sector's trailer replaces that sector's keys.
 */
using System;
using System.Linq;
using ChipEncoding.Cards;
using ChipEncoding.Cards.MifareClassic;
using ChipEncoding.Stubs;
using Xunit;

namespace ChipEncoding.Tests
{
    public class MifareClassicTests : StandInTest
    {
        /// <summary>
        /// Six 0xFF bytes that open sectors 1 to 3 until a trailer is rewritten.
        /// </summary>
        private static readonly byte[] TransportKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private MifareClassic ConnectCard(string name)
        {
            IntPtr cardHandle;
            // The card's four-byte UID is fixed; the handle Connect fills and the reader it
            // returns both go to MifareClassic.
            var reader = Connect(name, new MifareClassicCard(new byte[] { 0x11, 0x22, 0x33, 0x44 }), out cardHandle);
            return new MifareClassic(Context, cardHandle, IntPtr.Zero, reader);
        }

        [Theory]
        [MemberData(nameof(ReaderNames))]
        public void AuthenticationNeedsTheSectorsKey(string name)
        {
            var card = ConnectCard(name);

            Assert.Equal(MifareClassicResponseCode.SUCCESS, card.Authenticate(2, 1, MifareClassic.KeyType.KEY_A, TransportKey));
            Assert.Equal(MifareClassicResponseCode.SUCCESS, card.Authenticate(2, 1, MifareClassic.KeyType.KEY_B, TransportKey));
            // The same sector refuses a six-byte key that differs from TransportKey.
            Assert.Equal(MifareClassicResponseCode.FAILURE, card.Authenticate(2, 1, MifareClassic.KeyType.KEY_A, new byte[6]));
        }

        [Theory]
        [MemberData(nameof(ReaderNames))]
        public void BlocksAreWrittenAndReadInTheAuthenticatedSector(string name)
        {
            var card = ConnectCard(name);
            var data = Enumerable.Range(1, 16).Select(b => (byte)b).ToArray();
            // Before any Authenticate call the read fails, so the later success comes from the
            // session opened for sector 1.
            Assert.Equal(MifareClassicResponseCode.FAILURE, card.ReadBinaryData(1, 0, 16).Status);

            card.Authenticate(1, 0, MifareClassic.KeyType.KEY_A, TransportKey);
            Assert.Equal(MifareClassicResponseCode.SUCCESS, card.WriteBinaryData(1, 2, data).Status);
            var read = card.ReadBinaryData(1, 2, 16);

            Assert.Equal(MifareClassicResponseCode.SUCCESS, read.Status);
            Assert.Equal(data, read.Data);
            // Sector 2 was never authenticated, so both a read and a write of its block 0 fail
            // while sector 1 is open.
            Assert.Equal(MifareClassicResponseCode.FAILURE, card.ReadBinaryData(2, 0, 16).Status);
            Assert.Equal(MifareClassicResponseCode.FAILURE, card.WriteBinaryData(2, 0, data).Status);
        }

        [Fact]
        public void FailedAuthenticationClosesTheSectorAndReadsCarryTheReadersErrorCode()
        {
            var card = ConnectCard(OmniKeyName);

            card.Authenticate(1, 0, MifareClassic.KeyType.KEY_A, TransportKey);
            // A failed Authenticate closes the sector the previous call opened, so the following
            // read fails and carries the reader's status word in ErrorCode.
            Assert.Equal(MifareClassicResponseCode.FAILURE, card.Authenticate(1, 0, MifareClassic.KeyType.KEY_B, new byte[6]));
            var read = card.ReadBinaryData(1, 0, 16);

            Assert.Equal(0x6982, read.ErrorCode);
        }

        [Fact]
        public void WrittenTrailerChangesTheSectorsKeys()
        {
            var card = ConnectCard(SCMName);
            var keyA = new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };
            var keyB = new byte[] { 0xB0, 0xB1, 0xB2, 0xB3, 0xB4, 0xB5 };
            var trailer = MifareClassicUtil.GetSectorTrailerData(new MifareClassicUtil.SectorAccessConfiguration { KeyA = keyA, KeyB = keyB });

            card.Authenticate(3, 0, MifareClassic.KeyType.KEY_A, TransportKey);
            Assert.Equal(MifareClassicResponseCode.SUCCESS, card.WriteBinaryData(3, 3, trailer).Status);

            // After the trailer is written, TransportKey no longer opens sector 3, while the new
            // key B and key A each do.
            Assert.Equal(MifareClassicResponseCode.FAILURE, card.Authenticate(3, 0, MifareClassic.KeyType.KEY_A, TransportKey));
            Assert.Equal(MifareClassicResponseCode.SUCCESS, card.Authenticate(3, 0, MifareClassic.KeyType.KEY_B, keyB));
            Assert.Equal(MifareClassicResponseCode.SUCCESS, card.Authenticate(3, 0, MifareClassic.KeyType.KEY_A, keyA));
            // Reading the trailer back gives six zero bytes where key A was written, then trailer
            // bytes 6 to 15 exactly as written.
            Assert.Equal(new byte[6].Concat(trailer.Skip(6)), card.ReadBinaryData(3, 3, 16).Data);
        }
    }
}
