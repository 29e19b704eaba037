// Stand-in for WPFLocalizeExtension.Extensions.LocExtension: resolves one key through the
// dictionary's default provider in the dictionary's culture.
using System;
using System.Windows.Markup;
using WPFLocalizeExtension.Engine;

namespace WPFLocalizeExtension.Extensions
{
    public class LocExtension : MarkupExtension, IDisposable
    {
        public LocExtension(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public bool ResolveLocalizedValue<T>(out T resolvedValue)
        {
            resolvedValue = default(T);
            var dictionary = LocalizeDictionary.Instance;
            if (dictionary.DefaultProvider == null) { return false; }
            object value = dictionary.DefaultProvider.GetLocalizedObject(Key, null, dictionary.Culture);
            if (!(value is T)) { return false; }
            resolvedValue = (T)value;
            return true;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            object value;
            // Resolves once and ignores serviceProvider; the library's extension keeps its target
            // updated when the culture changes.
            return ResolveLocalizedValue(out value) ? value : null;
        }

        public void Dispose()
        {
        }
    }
}
