/*
 * Formats a value with a format string held as dependency properties, so XAML can bind a localized
 * format and a value separately and read the formatted text from Result.
 */
using System.Windows;

namespace ZennoLix.Localization
{
    //WPFLocalizeExtension 无法解决绑定一个相对源（Resources）的问题，使用 multibinding 去解决
    public class StringFormatProxy : FrameworkElement
    {
        /// <summary>
        /// Defaults to "{0}", which yields the value's plain string form.
        /// </summary>
        public static readonly DependencyProperty StringFormatProperty = DependencyProperty.Register(
            "StringFormat",
            typeof(string),
            typeof(StringFormatProxy),
            new PropertyMetadata(
                "{0}",
                new PropertyChangedCallback(DataChanged)));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value",
            typeof(object),
            typeof(StringFormatProxy),
            new PropertyMetadata(
                null,
                new PropertyChangedCallback(DataChanged)));
        /// <summary>
        /// Written only by DataChanged and has no change callback of its own.
        /// </summary>
        public static readonly DependencyProperty ResultProperty = DependencyProperty.Register(
            "Result",
            typeof(string),
            typeof(StringFormatProxy),
            new PropertyMetadata(null));

        public string StringFormat
        {
            get { return (string)GetValue(StringFormatProperty); }
            set { SetValue(StringFormatProperty, value); }
        }
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public string Result
        {
            get { return (string)GetValue(ResultProperty); }
            set { SetValue(ResultProperty, value); }
        }

        /// <summary>
        /// Runs whenever StringFormat or Value changes and recomputes Result with Value as the
        /// single format argument; for StringFormat "Total: {0}" and Value 5, Result becomes
        /// "Total: 5". A null StringFormat leaves Result unchanged.
        /// </summary>
        private static void DataChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            StringFormatProxy proxy = sender as StringFormatProxy;
            if (proxy != null)
            {
                if (proxy.StringFormat != null)
                {
                    proxy.Result = string.Format(proxy.StringFormat, proxy.Value);
                }
            }
        }
    }
}
