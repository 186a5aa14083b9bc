/*
 * Splits a reply into a trailing two-byte status, high byte first, and the bytes before it as
 * Data; 01 02 63 00 gives status 0x6300 and data 01 02. Replies shorter than two bytes throw
 * ArgumentException.
 */
using System;
using System.Linq;

namespace ChipEncoding.CardReaders.SCM
{
    public class SCMCardReaderResponse : Response<byte[], SCMCardReaderResponseCode>
    {
        public override void Parse(byte[] data)
        {
            if (data.Length < 2)
            {
                throw new ArgumentException(string.Format("SCMCardReaderResponse is too short, expected at least 2 bytes but got {0}", data.Length));
            }

            var sw1 = data[data.Length - 2];
            var sw2 = data[data.Length - 1];

            Status = (SCMCardReaderResponseCode)((sw1 << 8) + sw2);
            Data = data.Take(data.Length - 2).ToArray();
        }
    }
}
