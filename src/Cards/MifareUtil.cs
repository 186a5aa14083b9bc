/*
 * Access conditions shared by the Mifare Classic and Mifare Plus sector trailers. Each value holds
 * the access bits C1, C2 and C3 of one row of the datasheet's access-condition tables as bits 1, 2
 * and 4, the way the trailer builders read them. A, B and AB name the key (key A, key B, either)
 * that grants an operation; NEVER means no key does.
 */
namespace ChipEncoding.Cards
{
    public static class MifareUtil
    {
        /// <summary>
        /// Access to a data block: read, write, increment, and decrement with transfer and restore.
        /// </summary>
        public enum BlockAccessCondition
        {
            READ_AB_WRITE_AB_INCREMENT_AB_DECREMENT_AB = 0,
            READ_AB_WRITE_B = 1,
            READ_AB = 2,
            READ_AB_WRITE_B_INCREMENT_B_DECREMENT_AB = 3,
            READ_AB_DECREMENT_AB = 4,
            READ_B = 5,
            READ_B_WRITE_B = 6,
            NEVER = 7
        }

        /// <summary>
        /// Access to the sector trailer: key A (never readable), the access bits and key B. Rows
        /// C1 C2 C3 = 1 1 0 and 1 1 1 grant the same access.
        /// </summary>
        public enum TrailerAccessCondition
        {
            KEYA_WRITE_A_ACCESSBITS_READ_A_KEYB_READ_A_WRITE_A = 0,
            KEYA_WRITE_B_ACCESSBITS_READ_AB_KEYB_WRITE_B = 1,
            KEYA_NEVER_ACCESSBITS_READ_A_KEYB_READ_A = 2,
            KEYA_NEVER_ACCESSBITS_READ_AB_KEYB_NEVER = 3,
            KEYA_WRITE_A_ACCESSBITS_READ_A_WRITE_A_KEYB_READ_A_WRITE_A = 4,
            KEYA_NEVER_ACCESSBITS_READ_AB_WRITE_B_KEYB_NEVER = 5,
            KEYA_WRITE_B_ACCESSBITS_READ_AB_WRITE_B_KEYB_WRITE_B = 6,
            KEYA_NEVER_ACCESSBITS_READ_AB_KEYB_NEVER_ALL_BITS_SET = 7
        }
    }
}
