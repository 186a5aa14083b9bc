/*
 * Names single-byte Mifare Plus status codes, with SUCCESS at 0x90. ACKNOWLEDGE and
 * NOT_EXISTING_BLOCK_NR share 0x0A, so that byte maps to either name.
 */
namespace ChipEncoding.Cards.MifarePlus
{
    public enum MifarePlusResponseCode
    {
        TRANSFER_NOT_GRANTED = 0x00,
        WRONG_CRC_1 = 0x05,	
        WRONG_CRC_2 = 0x01,	
        CONDITIONS_OF_USE_NOT_SATISFIED = 0x04,	
        ACKNOWLEDGE = 0x0A,	
        AUTHENTICATION_ERROR = 0x06,	
        COMMAND_OVERFLOW = 0x07,	
        INVALID_MAC = 0x08,	
        INVALID_BLOCK_NR = 0x09,	
        NOT_EXISTING_BLOCK_NR = 0x0A,	
        COMMAND_CODE_NOT_AVAILABLE = 0x0B,	
        LENGTH_ERROR = 0x0C,	
        GENERAL_MANIPULATION_ERROR = 0x0F,
        SUCCESS = 0x90
    }
}
