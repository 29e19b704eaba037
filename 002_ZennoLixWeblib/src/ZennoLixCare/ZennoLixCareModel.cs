/*
 * Plain data shapes for license and device records and for name/value settings, holding values as
 * received with no parsing or checks; a license nests two DeviceCharacteristicInfo records, one
 * for its owner and one for its assignee.
 */
namespace ZennoLix.Weblib.ZennoLixCare
{
    public class LicenseRawInfo
    {
        public DeviceCharacteristicInfo ownerID { get; set; }
        public DeviceCharacteristicInfo assignee { get; set; }
        public int licenseKeyDurationInDay { get; set; }
        public string licenseToken { get; set; }
        public string licenseCategory { get; set; }
        public string licenseVersion { get; set; }
        public int licenseLevelInCategory { get; set; }
        public string licenseName { get; set; }
        public string licenseShowName { get; set; }
        public bool isFreeLicense { get; set; }
        public bool isLicenseTransferable { get; set; }
        public bool isLicenseKeyActivated { get; set; }
        /// <summary>
        /// Activation and expiry dates are kept as strings, so any date comparison needs the caller
        /// to parse them first.
        /// </summary>
        public string licenseKeyActivateDate { get; set; }
        public string licenseKeyExpireDate { get; set; }
        public string licenseKeyPartialCode { get; set; }
        public bool isExpired { get; set; }
    }

    public class DeviceCharacteristicInfo
    {
        public string AccountID { get; set; }
        public string PlayerID { get; set; }
        public string VirtualDeviceID { get; set; }
        public string VirtualDevicePairedID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A single name/value string pair, visible only inside this assembly.
    /// </summary>
    internal class BasicConfig
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
