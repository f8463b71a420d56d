/*
 * Turns one FilterConfig into bindable state: a list item exposes the filter's enabled flag and
 * one typed parameter view model for each descriptor parameter. Edits go straight into the item's
 * config, Enabled into its flag and parameters into its Settings dictionary. Each edit then calls
 * the onChanged callback, which in the editor is its Commit that writes the whole chain to the
 * host. FilterParamViewModel.Create picks the view model type from the parameter type and takes
 * the initial value from the stored setting, or otherwise from the descriptor default.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Engine.Filters;

namespace CallaVia.Studio.ViewModels.Filters;

public sealed class FilterListItemViewModel : BaseViewModel
{
    /// <summary>
    /// The editor's own clone, changed in place by Enabled and WriteParam.
    /// </summary>
    private readonly FilterConfig _config;
    private readonly Action _onChanged;

    public string FilterId => _config.Id;

    public string DisplayName { get; }

    public bool IsKnown { get; }

    public bool Enabled
    {
        get => _config.Enabled;
        set
        {
            // Skipping an unchanged value avoids a commit, and so a full chain replacement, when
            // nothing changed.
            if (_config.Enabled == value)
            {
                return;
            }
            _config.Enabled = value;
            OnPropertyChanged(nameof(Enabled));
            _onChanged();
        }
    }

    public ObservableCollection<FilterParamViewModel> Parameters { get; } = new();

    internal FilterListItemViewModel(FilterConfig config, IFilterDescriptor? descriptor, Action onChanged)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
        IsKnown = descriptor != null;
        // A filter with no descriptor shows its id with a suffix, has IsKnown set to false and
        // gets no parameter editors.
        DisplayName = descriptor?.DisplayName ?? (config.Id + " (неизвестный)");
        // Неизвестный фильтр — параметры не показываем, но Settings сохранятся при записи.
        if (descriptor != null)
        {
            foreach (FilterParameter parameter in descriptor.Parameters)
            {
                // A missing key gives null, which Create replaces with the descriptor default; the
                // default is not written into Settings until the user edits the value.
                object? effective = config.Settings.TryGetValue(parameter.Key, out object? stored)
                    ? stored
                    : null; // unset → ViewModel покажет дефолт, но Settings не трогаем
                Parameters.Add(FilterParamViewModel.Create(parameter, effective, WriteParam));
            }
        }
    }

    /// <summary>
    /// Read by the editor's Commit, which clones it before handing it to the host.
    /// </summary>
    internal FilterConfig Config => _config;

    private void WriteParam(string key, object value)
    {
        _config.Settings[key] = value;
        _onChanged();
    }
}

/// <summary>
/// Параметр фильтра как модель представления. Полиморфизм дескриптора (Float/Bool/Color/Text)
/// → производные VM; шаблоны данных в FilterEditorView разводят их по типизированным редакторам.
/// </summary>
public abstract class FilterParamViewModel : BaseViewModel
{
    public string Key { get; }
    public string DisplayName { get; }
    protected Action<string, object> Write { get; }

    protected FilterParamViewModel(string key, string displayName, Action<string, object> write)
    {
        Key = key ?? throw new ArgumentNullException(nameof(key));
        DisplayName = displayName ?? key;
        Write = write ?? throw new ArgumentNullException(nameof(write));
    }

    /// <summary>
    /// Float, Angle and Choice all use FloatParamViewModel; Bool and Color get their own types; any
    /// other type is edited as text.
    /// </summary>
    public static FilterParamViewModel Create(FilterParameter p, object? effective, Action<string, object> write)
    {
        string name = p.DisplayName ?? p.Key;
        return p.Type switch
        {
            FilterParameterType.Float or FilterParameterType.Angle =>
                new FloatParamViewModel(p, name, AsDouble(effective, p.Default), write),
            FilterParameterType.Bool =>
                new BoolParamViewModel(p.Key, name, AsBool(effective, p.Default), write),
            FilterParameterType.Color =>
                new ColorParamViewModel(p.Key, name, AsString(effective, p.Default), write),
            FilterParameterType.Choice =>
                new FloatParamViewModel(p, name, AsDouble(effective, p.Default), write),
            _ => new TextParamViewModel(p.Key, name, AsString(effective, p.Default), write),
        };
    }

    /// <summary>
    /// Only a boxed double counts. A stored int such as 5 is not a double, so the default is used
    /// instead; when the default is not a double either, the result is 0.
    /// </summary>
    private static double AsDouble(object? v, object? def) => v is double d ? d : def is double dd ? dd : 0;

    /// <summary>
    /// Falls back to the default, or to false when the default is not a bool.
    /// </summary>
    private static bool AsBool(object? v, object? def) => v is bool b ? b : def is bool db && db;

    private static string AsString(object? v, object? def) => (v as string) ?? (def as string) ?? "";
}

public sealed class FloatParamViewModel : FilterParamViewModel
{
    public double Min { get; }
    public double Max { get; }
    public double DefaultValue { get; }

    private double _value;

    public double Value
    {
        get => _value;
        set
        {
            // SetProperty returns true only on a real change, so each distinct value is written
            // and committed once; Min and Max are exposed for the view and are not enforced here.
            if (SetProperty(ref _value, value))
            {
                Write(Key, value);
            }
        }
    }

    internal FloatParamViewModel(FilterParameter p, string name, double value, Action<string, object> write)
        : base(p.Key, name, write)
    {
        Min = p.Min;
        Max = p.Max;
        // Converted with the invariant culture, so the result does not depend on the current
        // locale.
        DefaultValue = Convert.ToDouble(p.Default, CultureInfo.InvariantCulture);
        _value = value;
    }
}

public sealed class BoolParamViewModel : FilterParamViewModel
{
    private bool _value;

    public bool Value
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
            {
                Write(Key, value);
            }
        }
    }

    internal BoolParamViewModel(string key, string name, bool value, Action<string, object> write)
        : base(key, name, write)
    {
        _value = value;
    }
}

public sealed class ColorParamViewModel : FilterParamViewModel
{
    private string _value;

    public string Value
    {
        get => _value;
        set
        {
            // Null is turned into an empty string before the comparison, so setting null over an
            // empty value writes nothing.
            string v = value ?? "";
            if (SetProperty(ref _value, v))
            {
                Write(Key, _value);
            }
        }
    }

    internal ColorParamViewModel(string key, string name, string value, Action<string, object> write)
        : base(key, name, write)
    {
        // The initial value is normalized the same way as values set later through the Value
        // setter.
        _value = value ?? "";
    }
}

public sealed class TextParamViewModel : FilterParamViewModel
{
    private string _value;

    public string Value
    {
        get => _value;
        set
        {
            // Uses the same null handling as ColorParamViewModel, so the stored text is never
            // null.
            string v = value ?? "";
            if (SetProperty(ref _value, v))
            {
                Write(Key, _value);
            }
        }
    }

    internal TextParamViewModel(string key, string name, string value, Action<string, object> write)
        : base(key, name, write)
    {
        _value = value ?? "";
    }
}
