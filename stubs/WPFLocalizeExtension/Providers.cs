// Stand-in for the WPFLocalizeExtension.Providers types that ZennoLix.Localization implements and raises.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

namespace WPFLocalizeExtension.Providers
{
    public interface ILocalizationProvider
    {
        FullyQualifiedResourceKeyBase GetFullyQualifiedResourceKey(string key, DependencyObject target);
        object GetLocalizedObject(string key, DependencyObject target, CultureInfo culture);
        ObservableCollection<CultureInfo> AvailableCultures { get; }
        event ProviderChangedEventHandler ProviderChanged;
        event ProviderErrorEventHandler ProviderError;
        event ValueChangedEventHandler ValueChanged;
    }

    public abstract class FullyQualifiedResourceKeyBase
    {
    }

    public class FQAssemblyDictionaryKey : FullyQualifiedResourceKeyBase
    {
        public FQAssemblyDictionaryKey(string key, string assembly, string dictionary)
        {
            Key = key;
            Assembly = assembly;
            Dictionary = dictionary;
        }

        public string Key { get; private set; }
        public string Assembly { get; private set; }
        public string Dictionary { get; private set; }
    }

    public delegate void ProviderChangedEventHandler(object sender, ProviderChangedEventArgs args);
    public delegate void ProviderErrorEventHandler(object sender, ProviderErrorEventArgs args);
    public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs args);

    public class ProviderChangedEventArgs : EventArgs
    {
        public ProviderChangedEventArgs(DependencyObject obj)
        {
            Object = obj;
        }

        public DependencyObject Object { get; private set; }
    }

    public class ProviderErrorEventArgs : EventArgs
    {
        public ProviderErrorEventArgs(DependencyObject obj, string key, string message)
        {
            Object = obj;
            Key = key;
            Message = message;
        }

        public DependencyObject Object { get; private set; }
        public string Key { get; private set; }
        public string Message { get; private set; }
    }

    public class ValueChangedEventArgs : EventArgs
    {
    }
}
