/*
 * Drives one device through the IDeviceDriver that Adapter.Create returns, running login, an
 * upload, a file listing and a settings dump, and prints each result. Only a login other than Ok
 * stops it, with exit code 1.
 */
using System;
using System.IO;
using ZennoLix.Adapi20.Console;
using ZennoLix.Device;

namespace PlayerExample
{
    // Usage: PlayerExample.exe host port [password]
    // Logs in to the player, uploads a small text file, then prints the player's files and settings.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            IDeviceDriver driver = Adapter.Create(args[0], int.Parse(args[1]));
            int lockout;
            ReturnCode login = driver.Login(args.Length > 2 ? args[2] : string.Empty, out lockout);
            // The lockout value is shown only when positive, as seconds to wait.
            Console.WriteLine("Login: " + login + (lockout > 0 ? " (wait " + lockout + " s)" : ""));
            if (login != ReturnCode.Ok) { return 1; }

            string source = Path.Combine(Path.GetTempPath(), "hello.txt");
            File.WriteAllText(source, "Hello from the player example.");
            // The target is passed by ref, so Upload may update it with what the device reports.
            var target = new DeviceFile("/examples", "hello.txt", FileType.File, new FileInfo(source).Length, 0, DateTime.Now, "");
            Console.WriteLine("Upload: " + driver.Upload(source, ref target, null));

            Console.WriteLine("Files:");
            foreach (DeviceFile file in driver.FindFile(new DeviceFile("", "", FileType.File, 0, 0, DateTime.MinValue, ""), true))
            {
                Console.WriteLine("  " + file.RelativePath + " (" + file.Size + " bytes)");
            }
            Console.WriteLine("Settings:");
            string[] settings = driver.GetSettings();
            // Settings come as one flat array of alternating names and values. The i + 1 < Length
            // test drops a trailing name without a value; for example, five items print two pairs.
            for (int i = 0; i + 1 < settings.Length; i += 2)
            {
                Console.WriteLine("  " + settings[i] + " = " + settings[i + 1]);
            }
            return 0;
        }
    }
}
