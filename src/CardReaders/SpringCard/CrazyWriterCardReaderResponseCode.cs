/*
 * Names the status words returned by the SpringCard reader, high byte first. Codes in the 0x6F
 * range report card and transfer failures on the contactless side.
 */
namespace ChipEncoding.CardReaders.SpringCard
{
    /// <summary>
    /// error codes returned as a specification by the reader
    /// </summary>
    public enum CrazyWriterCardReaderResponseCode
    {
        SUCCESS = 0x9000,
        WRONG_LENGTH = 0x6700,
        CLA_BYTE_INCORRECT = 0x6800,
        FUNCTION_NOT_SUPPORTED = 0x6A81,
        WRONG_PARAMETER_P1_P2 = 0x6B00,
        END_OF_DATA_REACHED_BEFORE_LE_BYTES = 0x6282,
        WRONG_LENGTH_LE_TOO_SHORT = 0x6C00,
        /// <summary>
        /// VOLATILE_MEMORY_NOT_AVAILABLE and KEY_LOCATION_OR_TYPE_NOT_VALID_OR_UNAVAILABLE share
        /// 0x6986. A received 0x6986 cannot tell the two apart, and it prints as only one of the
        /// names.
        /// </summary>
        VOLATILE_MEMORY_NOT_AVAILABLE = 0x6986,
        NON_VOLATILE_MEMORY_NOT_AVAILABLE = 0x6987,
        KEY_INDEX_NOT_IN_ALLOWED_RANGE = 0x6988,
        KEY_LENGTH_NOT_VALID = 0x6989,
        CRYPTO1_AUTHENTICATION_FAILED = 0x6982,
        KEY_LOCATION_OR_TYPE_NOT_VALID_OR_UNAVAILABLE = 0x6986,
        COMMAND_INCOMPATIBLE = 0x6981,
        WRONG_ADDRESS_NO_SUCH_BLOCK_OR_OFFSET = 0x6A82,
        WRONG_LENGTH_TOO_MUCH_DATA = 0x6A84,
        /// <summary>
        /// In this block the low byte identifies the contactless failure. For example, 0x6F01 is a
        /// card that went mute or was removed, and 0x6F0A is an operation refused until
        /// authentication.
        /// </summary>
        PICC_MUTE_OR_REMOVED_DURING_TRANSFER = 0x6F01,
        CRC_ERROR_IN_CARD_ANSWER = 0x6F02,
        CARD_AUTHENTICATION_FAILED = 0x6F04,
        PARITY_ERROR_IN_CARD_ANSWER = 0x6F05,
        INVALID_CARD_RESPONSE_OPCODE = 0x6F06,
        BAD_ANTI_COLLISION_SEQUENCE = 0x6F07,
        CARD_SERIAL_NUMBER_IS_INVALID = 0x6F08,
        CARD_OR_BLOCK_LOCKED = 0x6F09,
        CARD_OPERATION_DENIED_AUTHENTICATION_REQUIRED = 0x6F0A,
        BIT_COUNT_ERROR_IN_CARD_ANSWER = 0x6F0B,
        BYTE_COUNT_ERROR_IN_CARD_ANSWER = 0x6F0C,
        CARD_COUNTER_ERROR = 0x6F0D,
        CARD_TRANSACTION_ERROR = 0x6F0E,
        CARD_WRITE_ERROR = 0x6F0F,
        CARD_COUNTER_INCREMENT_ERROR = 0x6F10,
        CARD_COUNTER_DECREMENT_ERROR = 0x6F11,
        CARD_READ_ERROR = 0x6F12,
        FIFO_OVERFLOW = 0x6F13,
        FRAMING_ERROR_IN_CARD_ANSWER = 0x6F15,
        CARD_ACCESS_ERROR = 0x6F16,
        UNKNOWN_OPCODE = 0x6F17,
        COLLISION_HAS_OCCURRED = 0x6F18,
        COMMAND_EXECUTION_FAILED = 0x6F19,
        HARDWARE_FAILURE = 0x6F1A,
        ACCESS_TIMEOUT = 0x6F1B,
        ANTI_COLLISION_NOT_SUPPORTED_BY_CARD = 0x6F1C,
        BAD_CARD_STATUS = 0x6F1F,
        CARD_VENDOR_SPECIFIC_ERROR = 0x6F20,
        COMMAND_NOT_SUPPORTED = 0x6F21,
        FORMAT_OR_COMMAND_INVALID = 0x6F22,
        OPTION_OF_COMMAND_INVALID = 0x6F23,
        OTHER_ERROR = 0x6F24,
        INVALID_PARAMETER = 0x6F3C,
        INVALID_OPCODE = 0x6F64,
        INTERNAL_BUFFER_OVERFLOW = 0x6F70,
        INVALID_LENGTH = 0x6F7D,
        /// <summary>
        /// The success codes 0x9001 to 0x9007 carry in their low byte how many bits of the final
        /// data byte are valid; for example, 0x9003 means three. An equality test against SUCCESS
        /// alone does not match any of them.
        /// </summary>
        SUCCESS_LAST_BYTE_HAS_1_VALID_BIT = 0x9001,
        SUCCESS_LAST_BYTE_HAS_2_VALID_BITS = 0x9002,
        SUCCESS_LAST_BYTE_HAS_3_VALID_BITS = 0x9003,
        SUCCESS_LAST_BYTE_HAS_4_VALID_BITS = 0x9004,
        SUCCESS_LAST_BYTE_HAS_5_VALID_BITS = 0x9005,
        SUCCESS_LAST_BYTE_HAS_6_VALID_BITS = 0x9006,
        SUCCESS_LAST_BYTE_HAS_7_VALID_BITS = 0x9007,
        ERROR_REPORTED_BY_CONTACTLESS_INTERFACE = 0x6300
    }
}
