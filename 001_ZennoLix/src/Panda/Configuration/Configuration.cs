using System;

namespace ZennoLix.Panda.Configuration
{
    /// <summary>
    /// What text is turned into for a device.
    /// </summary>
    public enum TextConvent
    {
        Widget,
        Image,
    }

    public enum DeviceHardwareFamily
    {
        SMP862X,
        SMP863X,
        SMP864X,
        AML8726M3,
    }

    public class WidgetProfile
    {
        public WidgetInfo Ticker { get; set; } = new WidgetInfo();
    }

    public class WidgetInfo
    {
        public Guid Id { get; set; }
    }
}
