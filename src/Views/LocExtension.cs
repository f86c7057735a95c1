using System;
using System.Windows.Markup;

namespace LantaDor.Views
{
    /// <summary>
    /// {views:Loc Key} in XAML: the text of Key in the current language, read when the view loads.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => ResourceService.GetString(Key) ?? Key;
    }
}
