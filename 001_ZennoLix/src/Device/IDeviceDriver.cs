using System;

namespace ZennoLix.Device
{
    public enum ReturnCode
    {
        Ok,
        BadRequest,
        Lockout,
        Unauthorized,
    }

    public enum FileType
    {
        File,
        Folder,
    }

    /// <summary>
    /// Asked during a long transfer; true stops it.
    /// </summary>
    public delegate bool CheckAbortDelegate();

    /// <summary>
    /// What a device-management program calls on the driver of one device.
    /// </summary>
    public interface IDeviceDriver
    {
        ReturnCode Login(string password, out int lockoutTimeout);
        bool Logout();
        DeviceFile[] FindFile(DeviceFile target, bool recursive);
        bool Upload(string source, ref DeviceFile target, CheckAbortDelegate isAbort);
        bool DeleteFiles(DeviceFile[] files);
        bool Reboot();
        string[] GetSettings();
        Uri UpnpDescriptionUri();
    }
}
