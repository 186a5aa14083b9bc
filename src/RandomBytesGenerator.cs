/*
 * Fills a new array of the requested length from a RandomNumberGenerator that is created and
 * disposed on every call; a length of zero returns an empty array.
 */
using System;
using System.Security.Cryptography;

namespace ChipEncoding
{
    /// <summary>
    /// Generator for cryptographically random bytes
    /// </summary>
    public class RandomBytesGenerator : IRandomBytesGenerator
    {
        public Byte[] GetRandomBytes(Int32 length)
        {
            var bytes = new Byte[length];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
