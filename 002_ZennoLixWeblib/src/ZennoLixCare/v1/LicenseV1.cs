/*
 * Plain data shapes for the V1 license API, shared by the owner and assignee adapters. The request
 * records identify a device or an account. Responses nest from a per-category result, through a
 * per-type result, down to details of single license keys. The fields carry no logic and dates
 * stay as strings with no parsing. LicenseV1Constants holds the category keys used to index result
 * maps, the license type names, and internal device function identifiers.
 */
using System.Collections.Generic;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    //Assignee info
    public class LicenseAssigneeInfoV1
    {
        public string virtualDeviceID;
    }

    //Owner info
    public class LicenseOwnerInfoV1
    {
        public string accountID;
    }

    /// <summary>
    /// A response holds one of these per license category. expireDate stays as text, so any date
    /// comparison is up to the caller, while isExpired is a ready boolean.
    /// </summary>
    public class LicenseCategoryCombinationResultV1
    {
        public List<string> currentActivated;
        /// <summary>
        /// String-keyed results per license type, each listing its license keys in licenseKeyList.
        /// </summary>
        public Dictionary<string, LicenseTypeCombinationResultV1> detail;
        public List<string> scope;
        public string expireDate;
        public bool isExpired;
    }

    public class LicenseTypeCombinationResultV1
    {
        public string expireDate;
        public bool isCurrentActivated;
        public bool isExpired;
        public List<LicenseDetailInfoV1> licenseKeyList;
    }

    public class LicenseDetailInfoV1
    {
        public bool isLicenseKeyActivated;
        public bool isLicenseKeyExpired;
        public string licenseKeyActivateDate;
        public string licenseKeyExpireDate;
        /// <summary>
        /// A whole-day count held as a uint, unlike the date fields beside it, which are strings.
        /// </summary>
        public uint licenseKeyDurationInDay;
        public string licenseKeyPartialCode;
        public string licenseKeyToken;
        public LicenseOwnerInfoV1 licenseKeyOwner;
        public LicenseAssigneeInfoV1 licenseKeyAssignee;
    }

    //Constants for license API
    public static class LicenseV1Constants
    {
        /// <summary>
        /// These two category keys are the dictionary keys that GetLicenseByAssigneeV1RxData looks
        /// up. They are static readonly rather than const, so they are read at run time and not
        /// copied into calling assemblies.
        /// </summary>
        public static readonly string LicenseCategory_iCare = "com.zennolix.ZennoLixCare";
        public static readonly string LicenseCategory_cloudUpdate = "com.zennolix.cloudUpdate";

        /// <summary>
        /// License type names, which are separate from the category keys above.
        /// LicenseName_CloudUpdate and LicenseCategory_cloudUpdate are different strings even
        /// though both end in cloudUpdate.
        /// </summary>
        public static readonly string LicenseName_Free = "free";
        public static readonly string LicenseName_Warranty = "warranty";
        public static readonly string LicenseName_Standard = "standard";
        public static readonly string LicenseName_VIP = "vip";
        public static readonly string LicenseName_CloudUpdate = "cloudUpdate";

        /// <summary>
        /// These function identifiers are internal, so only code inside this library can use them.
        /// </summary>
        internal static readonly string DeviceFunction_UpdateCloudContent = "cloudUpdate.cloudUpdate";
        internal static readonly string DeviceFunction_ChangeConfiguration = "ZennoLixCare.task.setConfiguration";
        internal static readonly string DeviceFunction_GetScreenshot_Long = "ZennoLixCare.screenshot.long";
        internal static readonly string DeviceFunction_GetScreenshot_Normal = "ZennoLixCare.screenshot.normal";
    }
}
