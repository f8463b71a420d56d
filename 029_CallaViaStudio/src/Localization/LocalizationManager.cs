/*
 * Keeps one shared instance that swaps the application's localized string dictionary and the
 * thread cultures together, then raises CultureChanged so listeners can refresh their text.
 * SetCulture loads a dictionary by culture name into the application's merged resources, replacing
 * the one it added before, while Get resolves keys against the whole resource tree. CaptureState
 * and RestoreState snapshot and put back the dictionary, its position in the merged list and all
 * three culture settings.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CallaVia.Studio.Localization
{
    public class LocalizationManager
    {
        private IResourceDictionary? _current;
        private string? _currentCultureName;
        private static readonly LocalizationManager _instance = new();

        public static LocalizationManager Instance => _instance;
        public event Action? CultureChanged;

        internal string ActiveLanguage
        {
            get
            {
                // Reports a name only while the tracked dictionary is still merged into the
                // application and the name is ru or en; anything else, including a switch still in
                // progress, yields unknown.
                if (_current is not null && _currentCultureName is "ru" or "en" &&
                    (Application.Current?.Resources.MergedDictionaries.Contains(_current) ?? false))
                {
                    return _currentCultureName;
                }

                return "unknown";
            }
        }

        internal CultureState CaptureState()
        {
            var resources = Application.Current?.Resources ?? throw new InvalidOperationException();
            return new CultureState(
                _current,
                _current is null ? -1 : resources.MergedDictionaries.IndexOf(_current),
                _currentCultureName,
                CultureInfo.CurrentUICulture,
                CultureInfo.CurrentCulture,
                CultureInfo.DefaultThreadCurrentCulture);
        }

        internal void RestoreState(CultureState state)
        {
            var resources = Application.Current?.Resources ?? throw new InvalidOperationException();
            if (_current is not null)
            {
                resources.MergedDictionaries.Remove(_current);
            }

            if (state.Dictionary is not null && state.DictionaryIndex >= 0 &&
                !resources.MergedDictionaries.Contains(state.Dictionary))
            {
                // Clamping keeps the saved position valid if the merged list has shrunk since the
                // capture; for example, index 5 in a list of 3 inserts at the end.
                resources.MergedDictionaries.Insert(
                    Math.Clamp(state.DictionaryIndex, 0, resources.MergedDictionaries.Count),
                    state.Dictionary);
            }

            _current = state.Dictionary;
            _currentCultureName = state.CultureName;
            CultureInfo.CurrentUICulture = state.UiCulture;
            CultureInfo.DefaultThreadCurrentCulture = state.DefaultFormattingCulture;
            CultureInfo.CurrentCulture = state.FormattingCulture;
            CultureChanged?.Invoke();
        }

        public void SetCulture(string cultureName)
        {
            var app = Application.Current ?? throw new InvalidOperationException();
            var uri = new Uri($"avares://BrireVia/Localization/Strings.{cultureName}.axaml");
            var dict = (IResourceDictionary)AvaloniaXamlLoader.Load(uri);
            if (_current is not null)
                app.Resources.MergedDictionaries.Remove(_current);
            _current = dict;
            // Cleared until the switch completes, so ActiveLanguage does not report the new name
            // while the cultures are still the old ones, or if creating a CultureInfo throws.
            _currentCultureName = null;
            app.Resources.MergedDictionaries.Add(dict);
            CultureInfo.CurrentUICulture = new CultureInfo(cultureName);
            var formattingCulture = CreateFormattingCulture(cultureName);
            CultureInfo.DefaultThreadCurrentCulture = formattingCulture;
            CultureInfo.CurrentCulture = formattingCulture;
            _currentCultureName = cultureName;
            CultureChanged?.Invoke();
        }

        /// <summary>
        /// Builds a read-only copy of the culture whose decimal separators are forced to a period,
        /// so ru, for example, formats 1.5 as 1.5 rather than 1,5 while keeping its other
        /// conventions.
        /// </summary>
        internal static CultureInfo CreateFormattingCulture(string cultureName) =>
            CultureInfo.ReadOnly(new CultureInfo(cultureName)
            {
                NumberFormat =
                {
                    NumberDecimalSeparator = ".",
                    PercentDecimalSeparator = ".",
                    CurrencyDecimalSeparator = "."
                }
            });

        public string Get(string key)
        {
            var app = Application.Current;
            if (app is not null && app.TryFindResource(key, out var resource))
            {
                if (resource is string str)
                    return str;
            }

            // A missing key, no running application or a non-string resource returns the key
            // itself.
            return key;
        }

        internal sealed record CultureState(
            IResourceDictionary? Dictionary,
            int DictionaryIndex,
            string? CultureName,
            CultureInfo UiCulture,
            CultureInfo FormattingCulture,
            CultureInfo DefaultFormattingCulture);
    }
}
