/*
 * Gives the application one entry point for localization. Startup installs the CSV provider as
 * WPFLocalizeExtension's default provider. Culture switches the language for the extension and for
 * the current thread, then raises CultureChanged. Text resolves a key in code through the same
 * provider that XAML bindings use, so Startup has to run before translations come from the CSV
 * files.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;
using WPFLocalizeExtension.Providers;

namespace ZennoLix.Localization
{
    public class LangManager
    {
        #region Singleton
        private static LangManager c_Instance;
        /// <summary>
        /// Creates the single instance lazily on the first call.
        /// </summary>
        public static LangManager GetInstance()
        {
            if (c_Instance == null) { c_Instance = new LangManager(); }
            return c_Instance;
        }
        #endregion Singleton

        public event EventHandler CultureChanged;

        private LangManager()
        {
        }

        public void Startup(string appPath)
        {
            //** WPFLocalizeExtension
            LocalizeDictionary.Instance.DefaultProvider = new CSVLocalizationProvider(appPath);
        }

        public ObservableCollection<CultureInfo> AvailableCultures
        {
            get
            {
                ObservableCollection<CultureInfo> c = new ObservableCollection<CultureInfo>();

                if (LocalizeDictionary.Instance.MergedAvailableCultures != null)
                {
                    foreach (var item in LocalizeDictionary.Instance.MergedAvailableCultures)
                    {
                        // Skips the culture with an empty name, the invariant culture, so it is
                        // not offered as a language choice.
                        if (item.Name != "")    // 不显示默认设置
                        {
                            c.Add(item);
                        }
                    }
                }

                return c;
            }
        }

        public CultureInfo Culture
        {
            get
            {
                return LocalizeDictionary.Instance.Culture;
            }
            set
            {
                // When the culture is unchanged, nothing is set and no event is raised. Otherwise
                // LocalizeDictionary's change notification makes the provider reload its current
                // dictionary before the thread cultures are set.
                if (LocalizeDictionary.Instance.Culture != value)
                {
                    LocalizeDictionary.Instance.Culture = value;

                    System.Threading.Thread.CurrentThread.CurrentCulture = value;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = value;

                    if (CultureChanged != null) { CultureChanged(this, new EventArgs()); }
                }
            }
        }

        public string Text(string key, bool returnOrignalKeyIfNotFound = true)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            // Only a leading "multi::" is removed, 7 characters, so "multi::Title" looks up
            // "Title"; the prefix anywhere else stays in the key.
            int iNeedRemoveLen = key.IndexOf("multi::");
            if (iNeedRemoveLen == 0)
            {
                key = key.Substring(iNeedRemoveLen + 7);
            }

            bool bLocalized = false;
            string translation = string.Empty;
            using (var locExtension = new LocExtension(key))
            {
                bLocalized = locExtension.ResolveLocalizedValue<string>(out translation);
            }

            // An unresolved key returns the key itself, after any prefix stripping, by default, or
            // an empty string when the caller asks for that.
            if (!bLocalized)
            {
                if (returnOrignalKeyIfNotFound)
                {
                    return key;
                }
                else
                {
                    return string.Empty;
                }
            }
            else
            {
                return translation;
            }
        }
    }
}
