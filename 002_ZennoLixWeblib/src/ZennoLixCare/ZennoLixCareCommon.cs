using System;
using System.Collections.Generic;
using ZennoLix.Weblib.ZennoLixCare.v1;

namespace ZennoLix.Weblib.ZennoLixCare
{
    /// <summary>
    /// The envelope of every reply of the care service; data carries what was asked for.
    /// </summary>
    public class ZennoLixCareResponse<T>
    {
        public int code { get; set; }
        public string message { get; set; }
        public T data { get; set; }
    }

    public static class ZennoLixCareConstants
    {
        /// <summary>
        /// The environment variable that points the care service clients at another server.
        /// </summary>
        public const string SERVER_SETTING = "ZENNOLIX_CARE_SERVER";

        /// <summary>
        /// The setting's value, else the service's placeholder address.
        /// </summary>
        public static Uri IADEACARE_API_SERVER
        {
            get { return new Uri(Environment.GetEnvironmentVariable(SERVER_SETTING) ?? "https://care.service.example/"); }
        }

        public static readonly string DEVICE_BASE_PATH = "/device/";
    }

    /// <summary>
    /// The device functions a task can run.
    /// </summary>
    public enum TaskActionID
    {
        UpdateCloudContent,
        ChangeConfiguration,
        GetScreenshotLong,
        GetScreenshotNormal,
    }

    internal static class TaskHelper
    {
        internal static readonly Dictionary<TaskActionID, string> TaskAction = new Dictionary<TaskActionID, string>()
        {
            { TaskActionID.UpdateCloudContent, LicenseV1Constants.DeviceFunction_UpdateCloudContent },
            { TaskActionID.ChangeConfiguration, LicenseV1Constants.DeviceFunction_ChangeConfiguration },
            { TaskActionID.GetScreenshotLong, LicenseV1Constants.DeviceFunction_GetScreenshot_Long },
            { TaskActionID.GetScreenshotNormal, LicenseV1Constants.DeviceFunction_GetScreenshot_Normal },
        };
    }

    /// <summary>
    /// The settings a device reported last.
    /// </summary>
    internal class DeviceCurrentSettings
    {
        public List<BasicConfig> settings { get; set; }
    }

    /// <summary>
    /// The detail properties of a device that a listing asked for, by their names.
    /// </summary>
    public class VirtualDeviceDetailItem : Dictionary<string, object>
    {
    }
}
