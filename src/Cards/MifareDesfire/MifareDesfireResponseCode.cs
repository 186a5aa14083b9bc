/*
 * Names DESFire status words. The native codes combine 0x91 with the card's own status byte, so
 * 0x91AE is an authentication error. The wrapping codes further down are plain ISO status words
 * from the wrapping layer.
 */
namespace ChipEncoding.Cards.MifareDesfire
{
    public enum MifareDesfireResponseCode
    {
        OPERATION_OK = 0x9100,
        NO_CHANGES = 0x910C,
        OUT_OF_EEPROM_ERROR = 0x910E,
        ILLEGAL_COMMAND_CODE = 0x911C,
        INTEGRITY_ERROR = 0x911E,
        NO_SUCH_KEY = 0x9140,
        LENGTH_ERROR = 0x917E,
        PERMISSION_DENIED = 0x919D,
        PARAMETER_ERROR = 0x919E,
        APPLICATION_NOT_FOUND = 0x91A0,
        APPL_INTEGRITY_ERROR = 0x91A1,
        AUTHENTICATION_ERROR = 0x91AE,
        /// <summary>
        /// 0x91AF means the card has more frames to exchange. It is not an error in itself, even
        /// though it differs from OPERATION_OK.
        /// </summary>
        ADDITIONAL_FRAME = 0x91AF,
        BOUNDARY_ERROR = 0x91BE,
        PICC_INTEGRITY_ERROR = 0x91C1,
        COMMAND_ABORTED = 0x91CA,
        PICC_DISABLED_ERROR = 0x91CD,
        COUNT_ERROR = 0x91CE,
        DUPLICATE_ERROR = 0x91DE,
        EEPROM_ERROR = 0x91EE,
        FILE_NOT_FOUND = 0x91F0,
        FILE_INTEGRITY_ERROR = 0x91F1,

        // wrapping errorcodes
        WRAP_WRONG_LENGTH = 0x6700,
        WRAP_CORRECT_EXECUTION = 0x9000,
        WRAP_APPLICATION_NOT_FOUND = 0x6A82,
        WRAP_WRONG_PARAMETERS = 0x6A86,
        WRAP_WRONG_PARAMETERS_LC_INCONSISTENT = 0x6A87,
        WRAP_NO_PRECISE_DIAGNOSTICS = 0x6F00
    }
}
