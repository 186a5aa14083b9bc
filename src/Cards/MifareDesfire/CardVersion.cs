/*
 * The card's version, as GetCardVersion reads it: vendor, type, subtype, version, storage size and
 * protocol of the hardware and then of the software, the 7-byte UID, the 5-byte batch number and
 * the production week and year.
 */
namespace ChipEncoding.Cards.MifareDesfire
{
    /// <summary>
    /// The properties cannot be reassigned once the constructor has run, since every setter is
    /// private. The UID and BatchNumber arrays can still be changed in place, because the object
    /// keeps the caller's own arrays.
    /// </summary>
    public class CardVersion
    {
        public byte HardwareVendorId { get; private set; }
        public byte HardwareType { get; private set; }
        public byte HardwareSubtype { get; private set; }
        public byte HardwareMajorVersion { get; private set; }
        public byte HardwareMinorVersion { get; private set; }
        public byte HardwareStorageSize { get; private set; }
        public byte HardwareProtocol { get; private set; }
        public byte SoftwareVendorId { get; private set; }
        public byte SoftwareType { get; private set; }
        public byte SoftwareSubtype { get; private set; }
        public byte SoftwareMajorVersion { get; private set; }
        public byte SoftwareMinorVersion { get; private set; }
        public byte SoftwareStorageSize { get; private set; }
        public byte SoftwareProtocol { get; private set; }
        public byte[] UID { get; private set; }
        public byte[] BatchNumber { get; private set; }
        /// <summary>
        /// Week and year are ints, unlike the byte fields above. The constructor stores whatever
        /// numbers the caller derived, with no range check.
        /// </summary>
        public int ProductionWeek { get; private set; }
        public int ProductionYear { get; private set; }

        /// <summary>
        /// All eighteen values are positional, and the first fourteen are bytes, so swapping two of
        /// them still compiles. Callers must pass them in exactly this order: the seven hardware
        /// bytes before the seven software bytes.
        /// </summary>
        public CardVersion(byte hardwareVendorId, byte hardwareType, byte hardwareSubtype, byte hardwareMajorVersion, byte hardwareMinorVersion, byte hardwareStorageSize, byte hardwareProtocol, byte softwareVendorId, byte softwareType, byte softwareSubtype, byte softwareMajorVersion, byte softwareMinorVersion, byte softwareStorageSize, byte softwareProtocol, byte[] uid, byte[] batchNumber, int productionWeek, int productionYear)
        {
            HardwareVendorId = hardwareVendorId;
            HardwareType = hardwareType;
            HardwareSubtype = hardwareSubtype;
            HardwareMajorVersion = hardwareMajorVersion;
            HardwareMinorVersion = hardwareMinorVersion;
            HardwareStorageSize = hardwareStorageSize;
            HardwareProtocol = hardwareProtocol;
            SoftwareVendorId = softwareVendorId;
            SoftwareType = softwareType;
            SoftwareSubtype = softwareSubtype;
            SoftwareMajorVersion = softwareMajorVersion;
            SoftwareMinorVersion = softwareMinorVersion;
            SoftwareStorageSize = softwareStorageSize;
            SoftwareProtocol = softwareProtocol;
            // Both arrays are stored by reference with no length check, so a UID or batch number
            // of any length, or null, is accepted as given.
            UID = uid;
            BatchNumber = batchNumber;
            ProductionWeek = productionWeek;
            ProductionYear = productionYear;
        }
    }
}
