/*
 * Splits a reader reply into its last two bytes, combined high byte first into Status, and
 * everything before them as Data; bytes AA BB 63 00 give status 0x6300 and data AA BB. Replies
 * shorter than two bytes throw ArgumentException.
 */
using System;
using System.Linq;

namespace ChipEncoding.CardReaders.OmniKey
{
    public class OmniKeyCardReaderResponse : Response<byte[], OmniKeyCardReaderResponseCode>
    {
        public override void Parse(byte[] data)
        {
            if (data.Length < 2)
            {
                throw new ArgumentException(string.Format("OmniKeyCardReaderResponse is too short, expected at least 2 bytes but got {0}", data.Length));
            }

            var sw1 = data[data.Length - 2];
            var sw2 = data[data.Length - 1];

            Status = (OmniKeyCardReaderResponseCode)((sw1 << 8) + sw2);
            Data = data.Take(data.Length - 2).ToArray();
        }
    }
}
