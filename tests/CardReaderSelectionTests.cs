/*
 * Checks that CardReader picks the reader class and the contactless flag from the reader name
 * alone. Names of the same family split on the words "CL" or "Contactless": for example,
 * CrazyWriter "Contactless" is contactless but CrazyWriter "SAM" is not. A name of no known family
 * is refused, and each call returns a new reader object.
 */
using ChipEncoding.CardReaders;
using ChipEncoding.CardReaders.OmniKey;
using ChipEncoding.CardReaders.SCM;
using ChipEncoding.CardReaders.SpringCard;
using Xunit;

namespace ChipEncoding.Tests
{
    public class CardReaderSelectionTests
    {
        [Theory]
        [InlineData("HID Global OMNIKEY 5022 Smart Card Reader CL 0", typeof(OmniKeyCardReader), true)]
        [InlineData("OMNIKEY CardMan 3121 0", typeof(OmniKeyCardReader), false)]
        [InlineData("SCM Microsystems Inc. SCR3311 ContactlessReader 0", typeof(SCMCardReader), true)]
        [InlineData("Identive CLOUD 4700 F CL Reader 0", typeof(SCMCardReader), true)]
        [InlineData("SCM Microsystems Inc. SCR3310 USB Smart Card Reader 0", typeof(SCMCardReader), false)]
        [InlineData("SpringCard CrazyWriter Contactless 0", typeof(CrazyWriterCardReader), true)]
        [InlineData("SpringCard CrazyWriter SAM 0", typeof(CrazyWriterCardReader), false)]
        public void NameSelectsReaderClassAndContactlessFlag(string name, System.Type readerType, bool contactless)
        {
            Assert.IsType(readerType, CardReader.GetCardReader(name));
            Assert.Equal(contactless, CardReader.IsContactless(name));
        }

        [Fact]
        public void UnknownNameIsRefusedAndNotContactless()
        {
            // This name contains both "Contactless" and "CL", yet it must not count as
            // contactless. The flag is only given to names that also belong to a known reader
            // family.
            Assert.Throws<CardReaderException>(() => CardReader.GetCardReader("ACME Contactless Reader CL 0"));
            Assert.False(CardReader.IsContactless("ACME Contactless Reader CL 0"));
        }

        [Fact]
        public void EachCallGivesAFreshReader()
        {
            Assert.NotSame(CardReader.GetCardReader("OMNIKEY CardMan 3121 0"), CardReader.GetCardReader("OMNIKEY CardMan 3121 0"));
        }
    }
}
