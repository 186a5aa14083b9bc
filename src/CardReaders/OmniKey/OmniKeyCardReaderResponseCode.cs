/*
 * Maps the two-byte status words the reader reports after a command onto named values, with the
 * first status byte high and the second low. For example, SW1 0x90 with SW2 0x00 reads as 0x9000,
 * SUCCESS.
 */
using System.Linq;

namespace ChipEncoding.CardReaders.OmniKey
{
    /// <summary>
    /// enums taken from the OmniKey specifications for 5x25 reader
    /// </summary>
    public enum OmniKeyCardReaderResponseCode
    {
        SUCCESS = 0x9000,
        SUCCESS_MORE_DATA = 0x6100, // rather than sending another request REQUEST SENSE, we'll just immediately continue with a standard response code
        NV_RAM_NOT_CHANGED = 0x6200,
        NV_RAM_NOT_CHANGED_1 = 0x6201,
        PART_OF_DATA_CORRUPTED = 0x6281,
        END_OF_FILE_REACHED = 0x6282,
        INVALIDATED_FILE = 0x6283,
        INVALID_FILE_CONTROL = 0x6284,
        NV_RAM_CHANGED = 0x6300,
        /// <summary>
        /// Several names share one value: WARNING_WITH_COUNTER and VERIFY_FAIL_NO_TRY_LEFT share
        /// 0x63C0, NO_APPLICATION and FILE_NOT_FOUND share 0x6A82, and INVALID_NC_FOR_TLV_STRUCTURE
        /// and INVALID_ACCESS share 0x6A85. Converting such a value to text yields only one of its
        /// names, so compare values rather than names.
        /// </summary>
        WARNING_WITH_COUNTER = 0x63c0,
        VERIFY_FAIL_NO_TRY_LEFT = 0x63C0,
        /// <summary>
        /// The low nibble carries the remaining tries, so 0x63C2 casts to VERIFY_FAIL_2_TRIES_LEFT.
        /// A value of 0x63C4 or higher has no name, and Enum.IsDefined reports false for it.
        /// </summary>
        VERIFY_FAIL_1_TRY_LEFT = 0x63C1,
        VERIFY_FAIL_2_TRIES_LEFT = 0x63C2,
        VERIFY_FAIL_3_TRIES_LEFT = 0x63C3,
        CARD_EXECUTION_ERROR = 0x6400,
        TIMEOUT = 0x6401,
        MEMORY_FAILURE = 0x6501,
        MEMORY_FAILURE_2 = 0x6581,
        WRONG_LENGTH = 0x6700,
        CLA_NOT_SUPPORTED = 0x6800,
        LOGICAL_CHANNEL_NOT_SUPPORTED = 0x6881,
        SECURE_MESSAGING_NOT_SUPPORTED = 0x6882,
        LAST_COMMAND_OF_CHAIN_EXPECTED = 0x6883,
        COMMAND_CHAINING_NOT_SUPPORTED = 0x6884,
        COMMAND_NOT_ALLOWED = 0x6900,
        COMMAND_INCOMPATIBLE_WITH_FILE_STRUCTURE = 0x6981,
        SECURITY_CONDITION_NOT_SATISFIED = 0x6982,
        AUTHENTICATION_METHOD_LOCKED = 0x6983,
        REFERENCE_DATA_NOT_USABLE = 0x6984,
        CONDITION_OF_USE_NOT_SATISFIED = 0x6985,
        COMMAND_NOT_ALLOWED_NO_CURRENT_EF = 0x6986,
        EXPECTED_SECURE_MESSAGING_OBJECT_MISSING = 0x6987,
        INCORRECT_SECURE_MESSAGING_DATA_OBJECT = 0x6988,
        WRONG_PARAMETER_P1_P2 = 0x6A00,
        INCORRECT_PARAMETER_IN_COMMAND_DATA_FIELD = 0x6A80,
        FUNCTION_NOT_SUPPORTED = 0x6A81,
        NO_APPLICATION = 0x6A82,
        FILE_NOT_FOUND = 0x6A82,
        RECORD_NOT_FOUND = 0x6A83,
        OUT_OF_MEMORY = 0x6A84,
        INVALID_NC_FOR_TLV_STRUCTURE = 0x6A85,
        INVALID_ACCESS = 0x6A85,
        INCORRECT_P1_P2 = 0x6A86,
        INVALID_LC_FOR_P1_P2 = 0x6A87,
        REFERENCE_DATA_NOT_FOUND = 0x6A88,
        FILE_ALREADY_EXISTS = 0x6A89,
        DF_NAME_ALREADY_EXISTS = 0x6A8A,
        INVALID_P1_P2 = 0x6B00,
        INVALID_LE = 0x6C00,
        INVALID_INS = 0x6D00,
        INVALID_CLA = 0x6E00,
        GENERAL_ERROR = 0x6F00,
        ACCESS_CONDITIONS_NOT_SATISFIED = 0x9804,
        NO_MORE_STORAGE_AVAILABLE = 0x9210
    }
}
