using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// База изменяемых типов модели выходов: <see cref="INotifyPropertyChanged"/>
/// (биндинги UI) плюс единый <see cref="Changed"/> — сигнал для владельца о том,
/// что модель требует перезаписи в хост. Подписчик <c>Changed</c> не видит,
/// какой объект сменился: подписка на объект — на время владения им.
/// </summary>
public abstract class OutputObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Модель изменилась и требует перезаписи в хост.</summary>
    public event Action Changed;

    /// <summary>
    /// Записывает значение, только если оно изменилось; при изменении бросает оба
    /// сигнала. Возвращает <see langword="true"/>, когда бросок произошёл.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Uses the default equality comparer, so strings compare ordinally; an equal value raises
        // no events.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // PropertyChanged fires before Changed, so bindings are updated before the owner rewrites
        // the host.
        Changed?.Invoke();
        return true;
    }

    /// <summary>Изменение внутри составного значения, не прошедшее через <see cref="Set{T}"/>.</summary>
    protected void RaiseChanged()
    {
        Changed?.Invoke();
    }
}
