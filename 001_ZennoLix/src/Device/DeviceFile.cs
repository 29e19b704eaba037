using System;
using System.IO;

namespace ZennoLix.Device
{
    /// <summary>
    /// A file on a device, by its directory ("/" for the root) and name.
    /// </summary>
    public class DeviceFile
    {
        public DeviceFile(string directory, string name, FileType fileType, long size, long transferedSize, DateTime modifiedTime, string id)
        {
            Directory = directory ?? string.Empty;
            Name = name ?? string.Empty;
            FileType = fileType;
            Size = size;
            TransferedSize = transferedSize;
            ModifiedTime = modifiedTime;
            Id = id ?? string.Empty;
        }

        public string Directory { get; private set; }
        public string Name { get; private set; }
        public FileType FileType { get; private set; }
        public long Size { get; private set; }
        public DateTime ModifiedTime { get; private set; }
        /// <summary>
        /// Empty until the file is created on the device.
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Bytes already on the device.
        /// </summary>
        public long TransferedSize { get; private set; }

        /// <summary>
        /// The path below the device's content root, with '/' separators and no leading one.
        /// </summary>
        public string RelativePath
        {
            get { return Path.Combine(Directory.Replace('\\', '/').TrimStart('/'), Name).Replace('\\', '/'); }
        }

        public void setUpload(string id)
        {
            Id = id;
        }

        public Uri ResolveBaseUri(Uri baseUri)
        {
            return new Uri(baseUri, RelativePath);
        }
    }
}
