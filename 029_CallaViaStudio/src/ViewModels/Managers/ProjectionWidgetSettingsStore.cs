/*
 * Resolves overlay settings per monitor: a monitor either keeps its own widget settings or shares
 * one global widget configuration while keeping its own grid, scene background, mirroring and
 * gesture flags. Until a global configuration is stored, a fallback taken at construction is used:
 * the stored global one, else the first non-null per-monitor entry by ordinal monitor-id order,
 * else a default. Get, Compose and LegacySnapshot return the result of Clone, while Global returns
 * the instance held in the settings.
 */
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels.Managers;

internal sealed class ProjectionWidgetSettingsStore
{
   private readonly AppSettings _settings;
   private readonly ProjectionOverlayConfig _legacyFallback;

   internal ProjectionWidgetSettingsStore(AppSettings settings)
   {
      _settings = settings;
      ProjectionOverlayConfig? legacy =
         settings.ProjectionWidgets
         ?? settings.ProjectionOverlays?
            .OrderBy(static pair => pair.Key, StringComparer.Ordinal)
            .Select(static pair => pair.Value)
            .FirstOrDefault(static value => value is not null);
      _legacyFallback = (legacy ?? ProjectionOverlayConfig.CreateDefault()).Clone();
   }

   internal ProjectionOverlayConfig Get(string monitorId)
   {
      var monitor = _settings.ProjectionOverlays?.GetValueOrDefault(monitorId)
         ?? ProjectionOverlayConfig.CreateDefault();
      return Compose(monitor);
   }

   internal ProjectionOverlayConfig Compose(ProjectionOverlayConfig monitor)
   {
      if (monitor.HasPersonalWidgetSettings)
         return monitor.Clone();

      var composed = (_settings.ProjectionWidgets ?? _legacyFallback).Clone();
      composed.HasPersonalWidgetSettings = false;
      composed.ShowGrid = monitor.ShowGrid;
      composed.ShowSceneBackground = monitor.ShowSceneBackground;
      composed.MirrorHorizontal = monitor.MirrorHorizontal;
      composed.ShowGesturesAndMenus = monitor.ShowGesturesAndMenus;
      return composed;
   }

   internal ProjectionOverlayConfig Global()
      => _settings.ProjectionWidgets ??= _legacyFallback.Clone();

   internal ProjectionOverlayConfig LegacySnapshot()
      => (_settings.ProjectionWidgets ?? _legacyFallback).Clone();

   internal ProjectionOverlayConfig Personalize(string monitorId)
   {
      _settings.ProjectionOverlays ??= [];
      var personal = Get(monitorId);
      // Stores the global configuration if none is stored yet, so it sits in the settings next to
      // the new personal entry.
      _ = Global();
      personal.HasPersonalWidgetSettings = true;
      _settings.ProjectionOverlays[monitorId] = personal;
      return personal;
   }
}
