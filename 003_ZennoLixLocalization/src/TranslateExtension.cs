/*
 * Lets XAML request a translation with the key as the positional argument: each ProvideValue call
 * hands the key to a new LocExtension and returns that extension's result.
 */
using System;
using System.Windows.Markup;

using WPFLocalizeExtension.Extensions;

namespace ZennoLix.Localization
{
    /// <summary>
    /// Translates a key using the current UI-culture at runtime.
    /// </summary>
    public class TranslateExtension : System.Windows.Markup.MarkupExtension
    {
        private string _key;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            LocExtension _locExt = new LocExtension(this.Key);
            return _locExt.ProvideValue(serviceProvider);
        }

        public TranslateExtension(string key)
        {
            this._key = key;
        }

        /// <summary>
        /// Ties Key to the constructor parameter, so XAML writers can emit it as the positional
        /// argument.
        /// </summary>
        [ConstructorArgument("key")]
        public string Key
        {
            get { return this._key; }
            set
            {
                this._key = value;
            }
        }
    }
}
