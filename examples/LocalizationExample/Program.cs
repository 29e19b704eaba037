using System;
using System.Globalization;
using ZennoLix.Localization;

namespace LocalizationExample
{
    // Starts LangManager on this program's folder, lists its cultures and prints a few texts in each.
    internal static class Program
    {
        private static void Main()
        {
            LangManager manager = LangManager.GetInstance();
            manager.Startup(AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine("Cultures: " + string.Join(", ", manager.AvailableCultures));
            foreach (string name in new[] { "en-US", "fr-FR" })
            {
                manager.Culture = new CultureInfo(name);
                Console.WriteLine("[" + name + "] " + manager.Text("Greeting") + " | " + manager.Text("Save") + " | " + manager.Text("Quit") + " | " + manager.Text("About"));
            }
        }
    }
}
