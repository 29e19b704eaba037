using System.IO;
using ZennoLix.Panda.Configuration;

namespace ZennoLix.Panda.Translator
{
    /// <summary>
    /// Turns a schedule into one that a device can play; the source schedule stays as it was.
    /// </summary>
    public interface ITranslator
    {
        void Transtate(Task.Schedule orig, out Task.Schedule trans, TranslationArgu e);
    }

    public class TranslationArgu
    {
        public object[] Arguments { get; set; } = new object[0];
        public DirectoryInfo OutputDirectory { get; set; }
        public DeviceHardwareFamily Family { get; set; }
    }
}
