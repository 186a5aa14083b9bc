/*
 * Names the status words reported by this reader, high byte first, so a raw 0x6300 casts to
 * AUTHENTICATION_ERROR and 0x9000 to NO_ERROR.
 */
namespace ChipEncoding.CardReaders.SCM
{
    /// <summary>
    /// error code returned as a specification by the reader
    /// </summary>
    public enum SCMCardReaderResponseCode
    {
        NO_ERROR = 0x9000,
        LENGTH_INCORRECT = 0x6700,
        INVALID_INSTRUCTION_BYTE = 0x6D00,
        CLASS_NOT_SUPPORTED = 0x6E00,
        UNKNOWN_COMMAND = 0x6F00,
        AUTHENTICATION_ERROR = 0x6300,
        STATUS_COMMAND_FAILED = 0x6581,
        STATUS_SECURITY_STATUS_NOT_MET = 0x6591,
        CLASS_BYTE_INCORRECT = 0x6800,
        FUNCTION_NOT_SUPPORTED = 0x6A81,
        WRONG_PARAMETER_P1_P2 = 0x6B00
    }
}
