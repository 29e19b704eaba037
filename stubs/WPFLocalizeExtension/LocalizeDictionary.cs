// Stand-in for WPFLocalizeExtension.Engine.LocalizeDictionary: the dictionary that holds the current
// culture and the default provider, written from the callers in ZennoLix.Localization.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using WPFLocalizeExtension.Providers;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary : INotifyPropertyChanged
    {
        private static readonly LocalizeDictionary instance = new LocalizeDictionary();
        private CultureInfo culture = CultureInfo.CurrentUICulture;

        public static LocalizeDictionary Instance
        {
            get { return instance; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ILocalizationProvider DefaultProvider { get; set; }

        /// <summary>
        /// Raises PropertyChanged("Culture") when the culture changes.
        /// </summary>
        public CultureInfo Culture
        {
            get { return culture; }
            set
            {
                if (Equals(culture, value)) { return; }
                culture = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("Culture")); }
            }
        }

        /// <summary>
        /// The invariant culture followed by the cultures of the default provider.
        /// </summary>
        public ObservableCollection<CultureInfo> MergedAvailableCultures
        {
            get
            {
                var cultures = new ObservableCollection<CultureInfo> { CultureInfo.InvariantCulture };
                if (DefaultProvider != null && DefaultProvider.AvailableCultures != null)
                {
                    foreach (var c in DefaultProvider.AvailableCultures)
                    {
                        if (!cultures.Contains(c)) { cultures.Add(c); }
                    }
                }
                return cultures;
            }
        }
    }
}
