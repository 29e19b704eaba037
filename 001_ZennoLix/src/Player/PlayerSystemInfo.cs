/*
 * Data holders for what a player reports about itself, grouping model, firmware and factory
 * details under PlayerSystemInfo. ZennoLixCareInfo holds a flag and a virtual device ID. All are
 * auto-properties with no checks, so BuildDate and ManufactureDate stay unparsed strings.
 */
namespace ZennoLix.Player
{
    public class PlayerSystemInfo
    {
        public PlayerModelInfo ModelInfo { get; set; }
        public PlayerFirmwareInfo FirmwareInfo { get; set; }
        public PlayerFactoryInfo FactoryInfo { get; set; }
    }

    public class PlayerModelInfo
    {
        public string ModelName { get; set; }
        public string Manufacturer { get; set; }
        public string[] Features { get; set; }
    }

    public class PlayerFirmwareInfo
    {
        public string Version { get; set; }
        public string BuildDate { get; set; }
        public int SdkLevel { get; set; }
    }

    public class PlayerFactoryInfo
    {
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public string ManufactureDate { get; set; }
    }

    public class ZennoLixCareInfo
    {
        public bool IsEnabled { get; set; }
        public string VirtualDeviceID { get; set; }
    }
}
