using System;

namespace ChipEncoding.CardReaders
{
    /// <summary>
    /// An enumeration of supported protocols for the pcsc card readers
    /// </summary>
    public enum Protocol
    {
        /// <summary>
        /// ISO 14443 Type A3 protocol
        /// </summary>
        ISO_14443_A3,
        
        /// <summary>
        /// ISO 14443 Type A4 protocol
        /// </summary>
        ISO_14443_A4
    }
}
