using System;

namespace ChipEncoding
{
    /// <summary>
    /// Generator for Random bytes
    /// </summary>
    public interface IRandomBytesGenerator
    {
        /// <summary>
        /// Gets a number of random bytes
        /// </summary>
        /// <param name="length">number of random bytes</param>
        /// <returns>random bytes</returns>
        Byte[] GetRandomBytes(Int32 length);
    }
}
