/*
 * Splits a raw card reply into a one-byte status and the remaining payload.
 */
using System;
using System.Linq;
using ChipEncoding.CardReaders;

namespace ChipEncoding.Cards.MifarePlus
{
    public class MifarePlusResponse : Response<byte[], MifarePlusResponseCode>
    {
        public override void Parse(byte[] data)
        {
            if (data.Length < 1)
            {
                throw new ArgumentException(string.Format("MifarePlusResponse is too short, expected at least 1 byte but got {0}", data.Length));
            }

            Status = (MifarePlusResponseCode)data[0];
            // A one-byte reply gives an empty Data array; an empty reply throws.
            Data = data.Skip(1).ToArray();
        }
    }
}
