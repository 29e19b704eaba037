/*
 * Supplies WPFLocalizeExtension with strings read from tab-separated files in a "Language" folder
 * under the application directory, one file per culture, named like "en-US.csv". Construction
 * lists those files as the available cultures, loads the en-US file once as a fallback dictionary,
 * and loads the file for LocalizeDictionary's current culture. When LocalizeDictionary later
 * reports a culture change, the current dictionary is reloaded and ProviderChanged is raised so
 * bound values refresh. Lookups try the current dictionary, then the fallback, then raise
 * ProviderError. A key may name an assembly and a dictionary; missing parts are read from attached
 * properties through ParentChangedNotifierHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Providers;
using XAMLMarkupExtensions.Base;

namespace ZennoLix.Localization
{
    // CSVLocalizationProvider
    internal class CSVLocalizationProvider : ILocalizationProvider
    {
        private const string LANG_FILE_PATH_LNG = "Language";
        private const string LANG_FILE_EXT = "csv";
        /// <summary>
        /// The en-US file is loaded once, as the fallback for keys missing from the current
        /// language.
        /// </summary>
        private const string DEFAULT_LANG = "en-US";

        private string _appDir;
        /// <summary>
        /// Culture names taken from the file names with the extension cut off; stays null when the
        /// Language folder does not exist.
        /// </summary>
        private string[] _langFiles;
        /// <summary>
        /// Set only through CurrLang, which only the constructor assigns; later culture changes
        /// handled in LocalizeDictionary_PropertyChanged reload the dictionary without updating
        /// this field.
        /// </summary>
        private CultureInfo _currLang;

        // Manages parent change notifications.
        private Dictionary<DependencyObject, ParentChangedNotifier> parentNotifiers = new Dictionary<DependencyObject, ParentChangedNotifier>();

        // 当前-语言包数据词典
        private Dictionary<string, string> _dicCurrLanguage = new Dictionary<string, string>();
        // 保留英文语言包数据作为翻译词典中没有的字符串的默认值
        private Dictionary<string, string> _dicDefaultLanguage = new Dictionary<string, string>();

        // The default assembly and dictionary that a target names for its keys.
        public static readonly DependencyProperty DefaultAssemblyProperty = DependencyProperty.RegisterAttached("DefaultAssembly", typeof(string), typeof(CSVLocalizationProvider), new PropertyMetadata(null));
        public static readonly DependencyProperty DefaultDictionaryProperty = DependencyProperty.RegisterAttached("DefaultDictionary", typeof(string), typeof(CSVLocalizationProvider), new PropertyMetadata(null));

        /// <summary>
        /// Standard attached-property accessors, so XAML can set DefaultAssembly and
        /// DefaultDictionary on an element.
        /// </summary>
        public static string GetDefaultAssembly(DependencyObject obj) { return (string)obj.GetValue(DefaultAssemblyProperty); }
        public static void SetDefaultAssembly(DependencyObject obj, string value) { obj.SetValue(DefaultAssemblyProperty, value); }
        public static string GetDefaultDictionary(DependencyObject obj) { return (string)obj.GetValue(DefaultDictionaryProperty); }
        public static void SetDefaultDictionary(DependencyObject obj, string value) { obj.SetValue(DefaultDictionaryProperty, value); }

        //
        // 构造
        //
        public CSVLocalizationProvider(string strAppDir)
        {
            // Must be stored first, because both loaders below build their paths from it.
            _appDir = strAppDir;

            // 监听：语言切换
            LocalizeDictionary.Instance.PropertyChanged += LocalizeDictionary_PropertyChanged;

            // 初始化：当前可选语言列表
            _loadLangFile();
            // 初始化-默认组语言包
            _loadLangFileToDic(ref _dicDefaultLanguage, CultureInfo.CreateSpecificCulture(DEFAULT_LANG));
            // 初始化-当前语言包
            CurrLang = LocalizeDictionary.Instance.Culture;
        }

        /// <summary>
        /// Builds a new collection on every read, with one CultureInfo per file name found at
        /// construction; it is empty when the folder was missing.
        /// </summary>
        public ObservableCollection<CultureInfo> AvailableCultures
        {
            get
            {
                ObservableCollection<CultureInfo> availCultures = new ObservableCollection<CultureInfo>();

                if (_langFiles == null) { return availCultures; }

                foreach (var culture in _langFiles)
                {
                    availCultures.Add(new CultureInfo(culture));
                }

                return availCultures;
            }
        }

        //
        //** ILocalizationProvider
        //
        public FullyQualifiedResourceKeyBase GetFullyQualifiedResourceKey(string key, DependencyObject target)
        {
            string assembly, dictionary;
            // Replaces key with its last part: for "Asm:Dict:Title", assembly is "Asm", dictionary
            // is "Dict" and key becomes "Title".
            ParseKey(key, out assembly, out dictionary, out key);
            // Without a target, a missing assembly or dictionary stays null; with a target, each
            // missing part is taken from the target's attached property.
            if (target == null)
            {
                return new FQAssemblyDictionaryKey(key, assembly, dictionary);
            }
            else
            {
                if (string.IsNullOrEmpty(assembly))
                {
                    assembly = GetAssembly(target);
                }
                if (string.IsNullOrEmpty(dictionary))
                {
                    dictionary = GetDictionary(target);
                }
                return new FQAssemblyDictionaryKey(key, assembly, dictionary);
            }
        }

        /// <summary>
        /// The culture argument is not consulted: the lookup uses the last loaded language, then
        /// the en-US fallback, and returns null after raising ProviderError when neither has the
        /// key.
        /// </summary>
        public object GetLocalizedObject(string key, DependencyObject target, CultureInfo culture)
        {
            if (_dicCurrLanguage.ContainsKey(key))
            {
                return _dicCurrLanguage[key];
            }
            if (_dicDefaultLanguage.ContainsKey(key))
            {
                return _dicDefaultLanguage[key];
            }

            if (ProviderError != null)
            {
                ProviderError(this, new ProviderErrorEventArgs(target, key, "The key does not exist"));
            }
            return null;
            
        }

        public event ProviderChangedEventHandler ProviderChanged;

        public event ProviderErrorEventHandler ProviderError;

        public event ValueChangedEventHandler ValueChanged;

        /// <summary>
        /// Splits on every colon. Three parts give assembly, dictionary and key; two give
        /// dictionary and key; one gives only the key. Empty assembly or dictionary parts become
        /// null. Four or more parts, or a null or empty input, leave all outputs null. Example:
        /// ":Dict:Title" gives assembly null, dictionary "Dict", key "Title".
        /// </summary>
        public static void ParseKey(string inKey, out string outAssembly, out string outDict, out string outKey)
        {
            outAssembly = null;
            outDict = null;
            outKey = null;
            if (!string.IsNullOrEmpty(inKey))
            {
                // Trim only removes outer whitespace; spaces around the colons stay inside the
                // parts.
                string[] components = inKey.Trim().Split(":".ToCharArray());
                if (components.Length == 3)
                {
                    outAssembly = !string.IsNullOrEmpty(components[0]) ? components[0] : null;
                    outDict = !string.IsNullOrEmpty(components[1]) ? components[1] : null;
                    outKey = components[2];
                }
                if (components.Length == 2)
                {
                    outDict = !string.IsNullOrEmpty(components[0]) ? components[0] : null;
                    outKey = components[1];
                }
                if (components.Length == 1)
                {
                    outKey = components[0];
                }
            }
        }

        protected string GetAssembly(DependencyObject target)
        {
            if (target == null) { return null; }
            // Reads the attached value through the helper, which is handed parentNotifiers and
            // ParentChangedAction so that a later parent change can call back into
            // OnProviderChanged.
            return ParentChangedNotifierHelper.GetValueOrRegisterParentNotifier(target, CSVLocalizationProvider.DefaultAssemblyProperty, ParentChangedAction, this.parentNotifiers);
        }

        protected string GetDictionary(DependencyObject target)
        {
            if (target == null) { return null; }
            return ParentChangedNotifierHelper.GetValueOrRegisterParentNotifier(target, CSVLocalizationProvider.DefaultDictionaryProperty, ParentChangedAction, this.parentNotifiers);
        }

        private void ParentChangedAction(DependencyObject obj)
        {
            OnProviderChanged(obj);
        }

        protected virtual void OnProviderChanged(DependencyObject target)
        {
            // The default assembly or dictionary of the target has changed.
            // This is handled by getting the new default assembly / dictionary of the target element
            // and raising the ProviderChanged event. So the bindings that are
            // bound to the target will be invoked and also call ultimately into this provider to get the new localized
            // value.

            try
            {
                // The results are discarded: the calls only repeat the lookups against the helper,
                // and any exception is swallowed so ProviderChanged is still raised.
                var assembly = GetAssembly(target);
                var dictionary = GetDictionary(target);
            }
            catch
            {
            }

            if (ProviderChanged != null)
                ProviderChanged(this, new ProviderChangedEventArgs(target));
        }

        private void LocalizeDictionary_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a Culture change reloads; ProviderChanged then carries a null target, unlike
            // OnProviderChanged, which names the element.
            if (e.PropertyName == "Culture")
            {
                // 当前语言修改，更新当前-语言包数据词典
                _loadLangFileToDic(ref _dicCurrLanguage, LocalizeDictionary.Instance.Culture);

                if (ProviderChanged != null)
                    ProviderChanged(this, new ProviderChangedEventArgs(null));
            }
        }

        //
        //** 内部函数
        //
        // CSV数据
        public CultureInfo CurrLang
        {
            get
            {
                return _currLang;
            }
            // Assigning reloads _dicCurrLanguage from the file matching the new culture.
            private set
            {
                _currLang = value;

                // 更新 数据词典
                _loadLangFileToDic(ref _dicCurrLanguage, CurrLang);
            }
        }
        private void _loadLangFile()
        {
            DirectoryInfo di = new DirectoryInfo(Path.Combine(_appDir, LANG_FILE_PATH_LNG));
            if (!di.Exists) { return; }

            // Searches only the Language folder itself, not its subfolders.
            FileInfo[] fi = di.GetFiles("*." + LANG_FILE_EXT);

            _langFiles = new string[fi.Length];
            for (int i = 0; i < fi.Length; ++i)
            {
                _langFiles[i] = fi[i].Name;
                // Cuts at the first ".csv" in any case, so "zh-CN.csv" and "zh-CN.CSV" become "zh-CN".
                _langFiles[i] = _langFiles[i].Substring(0, _langFiles[i].IndexOf("." + LANG_FILE_EXT, StringComparison.OrdinalIgnoreCase));
            }
        }
        /// <summary>
        /// Reads "&lt;culture name&gt;.csv" line by line. If the file does not exist, the
        /// dictionary is left untouched, so the previous language's strings stay in use. Otherwise
        /// it is cleared and refilled, and a later line with the same key overwrites an earlier
        /// one.
        /// </summary>
        private void _loadLangFileToDic(ref Dictionary<string, string> dic, CultureInfo lang)
        {
            string szLangFile = Path.Combine(_appDir, LANG_FILE_PATH_LNG, string.Format("{0}.{1}", lang.Name, LANG_FILE_EXT));
            if (!File.Exists(szLangFile)) { return; }

            dic.Clear();

            using (StreamReader sr = new StreamReader(szLangFile))
            {
                // Peek returns -1 at end of stream, which ends the loop.
                while (sr.Peek() >= 0)
                {
                    // The first tab-separated field is the key and the second is the text, with
                    // extra fields ignored; "Save\tSpeichern" maps "Save" to "Speichern", and a
                    // line with no tab is skipped.
                    string[] kv = sr.ReadLine().Split('\t');
                    if (kv.Length < 2) { continue; }    // invalid line

                    dic[kv[0]] = kv[1];
                }
            }
        }
    }
}
