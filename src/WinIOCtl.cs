/*
 * Builds Windows device I/O control codes, with the smart-card device type fixed, for reader
 * commands such as those passed to SCardControl.
 */
namespace ChipEncoding .NativeCalls
{
    /// <summary>
    /// Helpers for Win32 I/O control codes.
    /// </summary>
    public static class WinIOCtl
    {
        /// <summary>
        /// Device type
        /// </summary>
        public static readonly uint FILE_DEVICE_SMARTCARD   = 0x00000031;

        /// <summary>
        /// Method
        /// </summary>
        public static readonly uint METHOD_BUFFERED         = 0x00000000;

        /// <summary>
        /// Any access
        /// </summary>
        public static readonly uint FILE_ANY_ACCESS         = 0x00000000;

        /// <summary>
        /// Construct Win32 I/O control operation codes.
        /// </summary>
        /// <param name="deviceType">Device type</param>
        /// <param name="function">Function</param>
        /// <param name="method">Method</param>
        /// <param name="access">Access</param>
        /// <returns>I/O control operation code</returns>
        internal static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            // Fields are packed as device type from bit 16, access in bits 14-15, function in bits
            // 2-13 and method in bits 0-1, so the function must stay below 4096 or it overwrites
            // the access bits. Example: function 1 with the smart-card type, buffered method and
            // any access gives (0x31 << 16) | (1 << 2) = 0x310004.
            return (deviceType << 16) | (access << 14) | (function << 2) | method;
        }

        /// <summary>
        /// Constructs a smart card control code.
        /// </summary>
        /// <param name="code">Code</param>
        /// <returns>Smart card control code</returns>
        internal static uint SCARD_CTL_CODE(uint code)
        {
            return CTL_CODE(FILE_DEVICE_SMARTCARD, code, METHOD_BUFFERED, FILE_ANY_ACCESS);
        }
    }
}
