using System;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;

namespace LantaDor.Views
{
    /// <summary>
    /// {views:Loc Key} in XAML: the text of Key in the current language. Refresh() makes every
    /// open window show the texts of a new language.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        private static readonly Texts s_texts = new Texts();

        public LocExtension(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public static void Refresh() => s_texts.Refresh();

        public override object ProvideValue(IServiceProvider serviceProvider)
            => new Binding("[" + Key + "]") { Source = s_texts, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);

        private class Texts : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public string this[string key] => ResourceService.GetString(key);

            public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        }
    }
}
