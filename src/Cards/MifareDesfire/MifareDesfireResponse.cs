/*
 * Splits a card reply into a trailing two-byte status, high byte first, and the bytes before it as
 * Data; 01 02 91 00 gives OPERATION_OK and data 01 02. Replies shorter than two bytes throw
 * ArgumentException.
 */
using System;
using System.Linq;

namespace ChipEncoding.Cards.MifareDesfire
{
    public class MifareDesfireResponse : Response<byte[], MifareDesfireResponseCode>
    {
        public MifareDesfireResponse()
        {
        }

        /// <summary>
        /// A status without data, such as an error.
        /// </summary>
        public MifareDesfireResponse(MifareDesfireResponseCode status) : this(status, new byte[0])
        {
        }

        public MifareDesfireResponse(MifareDesfireResponseCode status, byte[] data) : base(status, data)
        {
        }

        public override void Parse(byte[] data)
        {
            if (data.Length < 2)
            {
                throw new ArgumentException(string.Format("MifareDesfireResponse is too short, expected at least 2 bytes but got {0}", data.Length));
            }

            var sw1 = data[data.Length - 2];
            var sw2 = data[data.Length - 1];

            Status = (MifareDesfireResponseCode)((sw1 << 8) + sw2);
            Data = data.Take(data.Length - 2).ToArray();
        }
    }
}
