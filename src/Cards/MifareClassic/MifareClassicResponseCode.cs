namespace ChipEncoding.Cards.MifareClassic
{
    /// <summary>
    /// Generic response codes
    /// </summary>
    public enum MifareClassicResponseCode
    {
        /// <summary>
        /// The operation was a success
        /// </summary>
        SUCCESS = 0,

        /// <summary>
        /// The operation failed
        /// </summary>
        FAILURE = 1
    }
}
