using System;
using System.Windows;
using SydeRel.Core;

namespace SydeRel
{
    /// <summary>Texte der Oberflaeche aus Strings/de.xaml bzw. Strings/en.xaml.</summary>
    public static class Loc
    {
        private static ResourceDictionary _dict;

        /// <summary>"de" fuer jede Sprache, die mit "de" beginnt, sonst "en"; ersetzt das vorige Woerterbuch.</summary>
        public static void Apply(string language)
        {
            var lang = (language ?? "").StartsWith("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";
            var dict = new ResourceDictionary { Source = new Uri(Brand.PackUri("Strings/" + lang + ".xaml")) };
            var merged = Application.Current.Resources.MergedDictionaries;
            if (_dict != null) merged.Remove(_dict);
            merged.Add(dict);
            _dict = dict;
        }

        public static string Get(string key)
        {
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        public static string Format(string key, params object[] args)
        {
            return string.Format(Get(key), args);
        }
    }
}
