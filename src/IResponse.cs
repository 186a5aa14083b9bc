using System;

namespace ChipEncoding
{
    /// <summary>
    /// Base interface for multiple responses for file handling
    /// </summary>
    public interface IResponse
    {
        /// <summary>
        /// Parses response data and fills concrete response
        /// </summary>
        /// <param name="data">response in byte format</param>
        void Parse(Byte[] data);
    }

    /// <summary>
    /// Base error codes for file handling
    /// </summary>
    public enum ReaderResponseCode
    {
        /// <summary>
        /// Operation was successful
        /// </summary>
        OPERATION_OK = 0
    }
}
