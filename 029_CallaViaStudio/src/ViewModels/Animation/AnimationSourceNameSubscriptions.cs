/*
 * Keeps a map from element id to display name for the scene elements that animation entries use as
 * interaction sources. Refresh matches the subscriptions to the current scene: it drops elements
 * that are gone or no longer used and hooks new ones. It watches each tracked element and its text
 * or camera property object for changes that can alter its name. It also watches culture changes.
 * Each handler moves itself to the UI thread, rebuilds every name and then calls the callback
 * given to the constructor. Dispose unhooks everything, and after that every entry point returns
 * early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels.Layers;

namespace CallaVia.Studio.ViewModels.Animation;

internal sealed class AnimationSourceNameSubscriptions : System.IDisposable
{
    private readonly Action _changed;
    /// <summary>
    /// Uses reference equality, so two distinct elements are never merged. The value is the
    /// element's watched content object, or null when its properties are neither text nor camera.
    /// </summary>
    private readonly Dictionary<SceneElement, INotifyPropertyChanged> _sources = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Rebuilt whole by RefreshNames, never patched entry by entry.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);
    private Scene? _scene;
    private bool _disposed;

    public AnimationSourceNameSubscriptions(Action changed)
    {
        _changed = changed;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    public IReadOnlyDictionary<string, string> Names => _names;

    public void Refresh(Scene? scene)
    {
        // Throws off the UI thread; the dictionaries are only touched there.
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed)
        {
            return;
        }

        _scene = scene;
        var elements = scene?.Elements;
        var current = elements?.ToHashSet(ReferenceEqualityComparer.Instance);
        // Holds the ids named as SourceElementId by any entry, with null ids dropped.
        var anchors = scene?.AnimationStore.Entries.Select(e => e.Interaction?.SourceElementId)
            .Where(id => id != null)
            .ToHashSet(StringComparer.Ordinal);
        // Copied to an array because Detach removes keys during the loop.
        foreach (var element in _sources.Keys.ToArray())
        {
            // With a null scene, current and anchors are null, so the check fails and every
            // tracked element is detached.
            if (current?.Contains(element) == true && anchors?.Contains(element.Id) == true)
            {
                continue;
            }

            Detach(element);
        }

        if (scene == null)
        {
            _names.Clear();
            return;
        }

        foreach (var element in elements!)
        {
            // The ContainsKey check stops a repeated Refresh with the same scene from adding a
            // second handler.
            if (anchors?.Contains(element.Id) == true && !_sources.ContainsKey(element))
            {
                _sources.Add(element, ContentSource(element));
                element.PropertyChanged += OnElementChanged;
                if (_sources[element] is INotifyPropertyChanged content)
                {
                    content.PropertyChanged += OnContentChanged;
                }
            }
        }

        RefreshNames();
    }

    private void RefreshNames()
    {
        _names.Clear();
        if (_scene == null)
        {
            return;
        }

        // Ordinals cover all scene elements, not just the tracked ones; an element missing from
        // them resolves with ordinal 1.
        var ordinals = ElementDisplayNames.TypeOrdinals(_scene.Elements);
        foreach (var element in _sources.Keys)
        {
            _names[element.Id] = ElementDisplayNames.Resolve(element, ordinals.GetValueOrDefault(element, 1));
        }
    }

    /// <summary>
    /// Only text and camera property objects are watched; anything else maps to null and gets no
    /// content handler.
    /// </summary>
    private static INotifyPropertyChanged? ContentSource(SceneElement element)
        => element.Properties switch
        {
            TextProperties text => text,
            CameraProperties camera => camera,
            _ => null
        };

    private void OnElementChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Filtered before the thread hop, so unrelated property events are never posted.
        if (sender is not SceneElement element ||
            e.PropertyName is not ("Name" or "Properties"))
        {
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnElementChanged(sender, e));
            return;
        }

        // Ignores late or posted events for elements already detached, or that arrive after
        // disposal.
        if (_disposed || !_sources.TryGetValue(element, out var previous))
        {
            return;
        }

        var current = ContentSource(element);
        // If Properties is raised but the same content object remains, nothing can have changed. A
        // Name change always falls through to a refresh.
        if (e.PropertyName == "Properties" && previous == current)
        {
            return;
        }

        // When the property object is replaced, for example text by camera, the handler moves from
        // the old object to the new one, or is dropped if the new one is not watched.
        if (previous != current)
        {
            if (previous != null)
            {
                previous.PropertyChanged -= OnContentChanged;
            }

            _sources[element] = current;
            if (current != null)
            {
                current.PropertyChanged += OnContentChanged;
            }
        }

        RefreshNames();
        _changed();
    }

    private void OnContentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty name means all properties may have changed, so it is treated as a
        // possible name change.
        if (e.PropertyName is not ("Text" or "FriendlyName" or null or ""))
        {
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnContentChanged(sender, e));
            return;
        }

        // The sender must still be one of the tracked content objects; this is a linear scan over
        // the values.
        if (_disposed || !_sources.Values.Any(content => ReferenceEquals(content, sender)))
        {
            return;
        }

        RefreshNames();
        _changed();
    }

    private void OnCultureChanged()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(OnCultureChanged);
            return;
        }

        if (_disposed)
        {
            return;
        }

        RefreshNames();
        _changed();
    }

    private void Detach(SceneElement element)
    {
        // Runs even when the element has no content entry, so its own handler is always removed.
        element.PropertyChanged -= OnElementChanged;
        if (_sources.Remove(element, out var source) && source != null)
        {
            source.PropertyChanged -= OnContentChanged;
        }
    }

    /// <summary>
    /// Must run on the UI thread. Handlers that were already posted see _disposed and return.
    /// </summary>
    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        foreach (var element in _sources.Keys.ToArray())
        {
            Detach(element);
        }

        _scene = null;
        _names.Clear();
        _disposed = true;
    }
}
