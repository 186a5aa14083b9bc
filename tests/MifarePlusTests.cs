using System;
using System.Collections.Generic;
using System.Linq;
using ChipEncoding.CardReaders;
using ChipEncoding.Cards;
using ChipEncoding.Cards.MifarePlus;
using ChipEncoding.Stubs;
using Xunit;
using static ChipEncoding.Cards.MifarePlus.MifarePlus;

namespace ChipEncoding.Tests
{
    public class MifarePlusTests : StandInTest
    {
        private static readonly byte[] Uid = { 0x04, 0x31, 0x7C, 0x2A, 0x55, 0x61, 0x80 };
        private static readonly byte[] DefaultKey = Enumerable.Repeat((byte)0xFF, 16).ToArray();

        /// <summary>
        /// Each reader family, and OMNIKEY with its generic session open.
        /// </summary>
        public static IEnumerable<object[]> Readers = new[]
        {
            new object[] { OmniKeyName, false }, new object[] { OmniKeyName, true }, new object[] { SCMName, false }, new object[] { CrazyWriterName, false }
        };

        /// <summary>
        /// Overwritten by every ConnectCard call.
        /// </summary>
        private ICardReader _reader;
        private IntPtr _cardHandle;

        /// <summary>
        /// Opens the generic session on the new handle only when asked, and returns a MifarePlus
        /// bound to the shared Context, the handle and the reader.
        /// </summary>
        private MifarePlus ConnectCard(int securityLevel, string name = SCMName, bool session = false)
        {
            _reader = Connect(name, new MifarePlusCard(Uid, securityLevel), out _cardHandle);
            if (session)
            {
                _reader.OpenGenericSession(_cardHandle, Context);
            }
            return new MifarePlus(Context, _cardHandle, IntPtr.Zero, _reader);
        }

        /// <summary>
        /// Builds consecutive values from first: Bytes(1) is 01..10, Bytes(1, 32) is 01..20, and
        /// Bytes(0) serves as a wrong key.
        /// </summary>
        private static byte[] Bytes(byte first, int length = 16)
        {
            return Enumerable.Range(first, length).Select(b => (byte)b).ToArray();
        }

        [Theory]
        [MemberData(nameof(Readers))]
        public void ReadersPassRawCardCommandsOnAndBack(string name, bool session)
        {
            ConnectCard(0, name, session);
            var writeBlock = new byte[] { 0xA8, 0x04, 0x00 }.Concat(Bytes(1)).ToArray();
            var firstAuthenticate = new byte[] { 0x70, 0x00, 0x40, 0x01, 0x00 };

            // Both transmit routes must give the same statuses, including the level-0 card's
            // refusal of the authenticate command, which arrives as a status and not as an
            // exception.
            Assert.Equal(MifarePlusResponseCode.SUCCESS, _reader.TransmitData<MifarePlusResponse>(_cardHandle, Context, writeBlock).Status);
            Assert.Equal(MifarePlusResponseCode.INVALID_BLOCK_NR, _reader.TransmitData<MifarePlusResponse>(_cardHandle, Context, firstAuthenticate).Status);
            Assert.Equal(MifarePlusResponseCode.SUCCESS, _reader.WrapAndTransmitData<MifarePlusResponse>(_cardHandle, Context, writeBlock).Status);
            Assert.Equal(MifarePlusResponseCode.INVALID_BLOCK_NR, _reader.WrapAndTransmitData<MifarePlusResponse>(_cardHandle, Context, firstAuthenticate).Status);
        }

        [Theory]
        [MemberData(nameof(Readers))]
        public void SecurityLevelIsDetected(string name, bool session)
        {
            var levels = new Dictionary<int, SecurityLevel> { { 0, SecurityLevel.SECURITY_LEVEL_0 }, { 1, SecurityLevel.SECURITY_LEVEL_1_OR_2 }, { 3, SecurityLevel.SECURITY_LEVEL_3 } };
            foreach (var level in levels)
            {
                // The level suffix gives each pass its own reader name.
                var card = ConnectCard(level.Key, name + " " + level.Key, session);

                Assert.Equal(level.Value, card.DetectSecurityLevel());
            }
        }

        [Fact]
        public void PersonalizedKeysDataAndTrailerHoldAfterCommit()
        {
            var card = ConnectCard(0);
            var sectorKey = Bytes(0x10);
            var configurationKey = Bytes(0x20);
            var data = Bytes(0x30);

            // All personalization writes happen at level 0 and are checked only after the commit.
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WritePersonalizationSectorKey(1, SectorKeyType.KEY_A, sectorKey));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WritePersonalizationSpecialKey(SpecialKeyType.CONFIGURATION_KEY, configurationKey));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WritePersonalizationData(1, 2, data));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WritePersonalizationAccessBits(1, MifareUtil.BlockAccessCondition.READ_AB_WRITE_B, MifareUtil.BlockAccessCondition.READ_AB_WRITE_B, MifareUtil.BlockAccessCondition.READ_AB_WRITE_B,
                MifareUtil.TrailerAccessCondition.KEYA_WRITE_B_ACCESSBITS_READ_AB_WRITE_B_KEYB_WRITE_B, 0x42, true, true, true, false));
            // WritePersonalizationData refuses sector 0 block 0 and the trailer block 3 of sector
            // 1 with an exception.
            Assert.Throws<Exception>(() => card.WritePersonalizationData(0, 0, data));
            Assert.Throws<Exception>(() => card.WritePersonalizationData(1, 3, data));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.CommitPersonalization());

            Assert.Equal(SecurityLevel.SECURITY_LEVEL_3, card.DetectSecurityLevel());
            // The commit moves the card to level 3, where the personalized key has replaced
            // DefaultKey.
            Assert.Equal(MifarePlusResponseCode.AUTHENTICATION_ERROR, card.FirstAuthenticateAES(1, SectorKeyType.KEY_A, DefaultKey));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.FirstAuthenticateAES(1, SectorKeyType.KEY_A, sectorKey));
            var read = card.ReadDataEncrypted(1, 2, 2);
            Assert.Equal(data, read.Data.Take(16));
            // Key bytes read back as zero. The byte 0x87 stores the flags true, true, true, false
            // as low nibble 0111 with its complement 1000 above, followed by access bits 787788
            // and the byte 0x42.
            Assert.Equal(Util.HexStringToByteArray("0000000000 87 787788 42 000000000000"), read.Data.Skip(16));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.FirstAuthenticateAES(SpecialKeyType.CONFIGURATION_KEY, configurationKey));
        }

        [Theory]
        [MemberData(nameof(Readers))]
        public void AesAuthenticationWithSectorAndSpecialKeys(string name, bool session)
        {
            var card = ConnectCard(3, name, session);
            // Recording starts after the connect, so only the card calls below are captured.
            var sent = RecordTransmittedCommands().Transmitted;

            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.FirstAuthenticateAES(2, SectorKeyType.KEY_B, DefaultKey));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WriteDataEncrypted(2, 1, Bytes(1)));
            // After moving to sector 3 with NextAuthenticateAES, the block written in sector 2
            // must still read back.
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.NextAuthenticateAES(3, SectorKeyType.KEY_A, DefaultKey));
            Assert.Equal(Bytes(1), card.ReadDataEncrypted(2, 1, 1).Data);
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.ResetAuthenticationAES());
            // After the reset, encrypted reads throw again.
            Assert.Throws<Exception>(() => card.ReadDataEncrypted(2, 1, 1));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.FirstAuthenticateAES(SpecialKeyType.MASTER_KEY, DefaultKey));
            // A wrong key is reported as AUTHENTICATION_ERROR, not thrown.
            Assert.Equal(MifarePlusResponseCode.AUTHENTICATION_ERROR, card.FirstAuthenticateAES(2, SectorKeyType.KEY_A, Bytes(0)));

            // With the generic session open, every recorded command starts with these four bytes;
            // without it, none does.
            Assert.All(sent, command => Assert.Equal(session, command.Take(4).SequenceEqual(new byte[] { 0xFF, 0xA0, 0x00, 0x05 })));
        }

        [Fact]
        public void EncryptedWritesChangeBlocksAndKeys()
        {
            var card = ConnectCard(3);
            Assert.Throws<Exception>(() => card.WriteDataEncrypted(4, 0, Bytes(1)));
            card.FirstAuthenticateAES(4, SectorKeyType.KEY_A, DefaultKey);

            // The 32 bytes fill blocks 0 and 1, so the three-block read returns 01..20 followed by
            // 40..4F.
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WriteDataEncrypted(4, 0, Bytes(1, 32)));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WriteDataEncrypted(4, 2, Bytes(0x40)));
            // The keys are changed under key A of sector 4; afterwards DefaultKey fails for key B
            // and the new keys succeed.
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WriteKeyEncrypted(4, SectorKeyType.KEY_B, Bytes(0x50)));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.WriteKeyEncrypted(SpecialKeyType.MASTER_KEY, Bytes(0x60)));

            Assert.Equal(Bytes(1, 32).Concat(Bytes(0x40)), card.ReadDataEncrypted(4, 0, 3).Data);
            Assert.Equal(MifarePlusResponseCode.AUTHENTICATION_ERROR, card.FirstAuthenticateAES(4, SectorKeyType.KEY_B, DefaultKey));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.FirstAuthenticateAES(4, SectorKeyType.KEY_B, Bytes(0x50)));
            Assert.Equal(MifarePlusResponseCode.SUCCESS, card.FirstAuthenticateAES(SpecialKeyType.MASTER_KEY, Bytes(0x60)));
        }

        [Fact]
        public void EncryptedReadsNeedAuthenticationAndFollowTheCounters()
        {
            var card = ConnectCard(3);
            // An unauthenticated read throws, while an unaccepted block number still returns a
            // status.
            Assert.Throws<Exception>(() => card.ReadDataEncrypted(0, 0, 1));
            card.FirstAuthenticateAES(0, SectorKeyType.KEY_A, DefaultKey);

            // Three identical reads in one session must each succeed and return the same 32 bytes.
            for (var i = 0; i < 3; i++)
            {
                var read = card.ReadDataEncrypted(0, 0, 2);
                Assert.Equal(MifarePlusResponseCode.SUCCESS, read.Status);
                Assert.Equal(Uid, read.Data.Take(Uid.Length));
                Assert.Equal(32, read.Data.Length);
            }
            Assert.Equal(MifarePlusResponseCode.INVALID_BLOCK_NR, card.ReadDataEncrypted(39, 15, 2).Status);
        }
    }
}
