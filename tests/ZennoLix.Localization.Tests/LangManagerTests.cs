/*
 * Checks LangManager against two small tab-separated culture files written to a fresh temporary
 * application folder. The constructor sets the culture to en-US before calling Startup on that
 * folder, and Dispose deletes the folder. The manager comes from GetInstance rather than a
 * constructor, so without that reset the culture one test sets could carry into the next.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using ZennoLix.Localization;

namespace ZennoLix.Localization.Tests
{
    public class LangManagerTests : IDisposable
    {
        private readonly string appDir = Path.Combine(Path.GetTempPath(), "lang-" + Guid.NewGuid().ToString("N"));
        private readonly LangManager manager = LangManager.GetInstance();

        public LangManagerTests()
        {
            Directory.CreateDirectory(Path.Combine(appDir, "Language"));
            // The row without a tab sits beside valid rows, and the tests still find Hello and
            // OnlyEnglish, so such a row does not stop the file from loading. OnlyEnglish exists
            // only in en-US and is used by the fallback check in the third test.
            File.WriteAllLines(Path.Combine(appDir, "Language", "en-US.csv"), new[] { "Hello\tHello", "Save\tSave", "OnlyEnglish\tEnglish only", "no tab here" });
            File.WriteAllLines(Path.Combine(appDir, "Language", "de-DE.csv"), new[] { "Hello\tHallo", "Save\tSpeichern" });
            manager.Culture = new CultureInfo("en-US");
            manager.Startup(appDir);
        }

        public void Dispose()
        {
            Directory.Delete(appDir, true);
        }

        [Fact]
        public void StartupListsTheLanguageFolderAndSwitchesCulture()
        {
            Assert.Equal(new[] { "de-DE", "en-US" }, manager.AvailableCultures.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal("Hello", manager.Text("Hello"));

            int changed = 0;
            EventHandler handler = (s, e) => changed++;
            manager.CultureChanged += handler;
            manager.Culture = new CultureInfo("de-DE");
            // Unsubscribing straight after the switch means the count covers exactly one culture
            // assignment.
            manager.CultureChanged -= handler;

            Assert.Equal(1, changed);
            Assert.Equal("Hallo", manager.Text("Hello"));
        }

        [Fact]
        public void TranslateExtensionGivesTheCurrentTranslation()
        {
            manager.Culture = new CultureInfo("de-DE");
            Assert.Equal("Speichern", new TranslateExtension("Save").ProvideValue(null));
        }

        [Fact]
        public void TextFallsBackAndHandlesMissingKeys()
        {
            manager.Culture = new CultureInfo("de-DE");
            Assert.Equal("English only", manager.Text("OnlyEnglish"));
            Assert.Equal("Speichern", manager.Text("multi::Save"));
            Assert.Equal("Missing", manager.Text("Missing"));
            // With false as the second argument, a missing key gives an empty string instead of
            // echoing the key back. A null key gives an empty string even with the default
            // argument.
            Assert.Equal("", manager.Text("Missing", false));
            Assert.Equal("", manager.Text(null));
        }
    }
}
