/*
 * Registers native 3D models, up to 64 including those still retiring, and runs their imports
 * through an admission gate. On each frame it turns finished imports into render requests, creates
 * one native host on the compositor device when first needed, renders, and publishes GPU and CPU
 * frames to each model's provider. Native calls run inside the shared graphics admission cycle,
 * while the registry lock guards the model and source sets and the stopping flag. Retirement
 * drains the model's work and releases its native resources, and any failure there stops the
 * service. Disposal marks the service as stopping, disposes the sources, then waits for each
 * retirement before closing imports and the host.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>Keeps 3D model imports off the render thread while serializing native calls.</summary>
internal sealed class NativeModel3DRenderService : IAsyncDisposable
{
	private readonly string _library, _shaders;
	private readonly Lock _registry = new();
	private readonly HashSet<NativeModel3DSource> _sources = new();
	private readonly HashSet<NativeModel3DModel> _models = new();
	/// <summary>
	/// Scratch buffer sized to the 64-model cap, so each frame can snapshot models under the lock
	/// without allocating.
	/// </summary>
	private readonly NativeModel3DModel[] _textureMaintenance = new NativeModel3DModel[64];
	private readonly NativeModel3DImportAdmission _imports = new();
	private NativeModel3DHost? _host;
	private Task? _close;
	private Exception? _retirementFailure;
	private string? _renderRejection;
	private bool _stopping;
	/// <summary>
	/// Static, so it counts logging failures across all instances.
	/// </summary>
	private static long _diagnosticFailures;
	internal static long DiagnosticFailures => Interlocked.Read(ref _diagnosticFailures);
	internal event Action? ModelRetired;
	internal NativeModel3DRenderService(string library, string shaders) { _library = NativeModel3DModule.AbsolutePath(library); _shaders = NativeModel3DModule.AbsolutePath(shaders); }
	internal NativeModel3DSource CreateSource(Domain.Elements.NativeModel3DProperties properties)
	{
		if (TryCreateSource(properties, out var source)) return source;
		throw new InvalidOperationException("Native Model3D source limit is 64, including retiring models.");
	}
	internal bool TryCreateSource(Domain.Elements.NativeModel3DProperties properties, [NotNullWhen(true)] out NativeModel3DSource? source)
	{
		ArgumentNullException.ThrowIfNull(properties);
		var sourcePath = NativeModel3DModule.AbsolutePath(properties.AbsoluteSourcePath);
		using var _ = _registry.EnterScope(); ObjectDisposedException.ThrowIf(_stopping, this);
		// Models leave _models only at the end of RetireAsync, so retiring models still take slots
		// against the cap.
		if (_models.Count >= 64) { source = null; return false; }
		var model = new NativeModel3DModel(this, _library, sourcePath);
		source = new NativeModel3DSource(model, properties);
		_models.Add(model); _sources.Add(source);
		return true;
	}
	internal Task<T> ImportAsync<T>(Func<Task<T>> import, CancellationToken cancellationToken) => _imports.RunAsync(import, cancellationToken);
	/// <summary>
	/// On entry requests lines up with models by index. Accepted requests are packed to the front:
	/// if only models 0 and 2 pass, they end up in requests[0] and requests[1] and count is 2.
	/// </summary>
	internal void Prepare(ReadOnlySpan<NativeModel3DModel> models, Span<NativeModel3DRequest> requests, nint devicePointer, long timestampNs)
	{
		using var cycle = NativeModel3DGraphicsAdmission.Shared.Enter();
		int admission;
		// Read under the lock and floored at 1, so Fit never receives zero even when the set is
		// empty.
		using (var _ = _registry.EnterScope()) { if (_stopping) return; admission = Math.Max(1, _models.Count); }
		var count = 0;
		for (var i = 0; i < models.Length; i++)
		{
			var model = models[i];
			// The import must already be complete, so GetResult below returns without blocking.
			if (model.Service != this || model.RetirementStarted || model.Failure != null || !model.Import.IsCompleted) continue;
			try
			{
				var asset = model.Import.GetAwaiter().GetResult();
				// The host is created on the first usable model. A changed compositor device
				// throws, and the catch below fails only that model.
				_host ??= NativeModel3DHost.CreateShared(_library, _shaders);
				if (_host.DevicePointer != devicePointer) throw new InvalidOperationException("Native Model3D host belongs to a different compositor device generation.");
				if (!model.PrepareTextureQuality(_host, asset, true)) continue;
				var projected = requests[i];
				projected.Model = model.ModelId;
				model.ApplyMaterialOverrides(_host); model.ApplyRenderSettings(_host);
				model.CopyCamera(ref projected);
				if (!model.AdmitSamples(projected.Samples, _host.SupportedSamples)) continue;
				NativeModel3DTargetAdmission.Fit(ref projected, admission);
				// count never exceeds i, so this write only overwrites entries the loop has
				// already read.
				requests[count++] = projected;
			}
			catch (Exception exception) { model.Fail(exception, true); }
		}
		// Without a host nothing was ever prepared, so there is no texture work and nothing to
		// render.
		if (_host is null) return;
		var textureMaintenance = 0;
		using (var _ = _registry.EnterScope())
			foreach (var item in _models)
				if (item.HasTextureWork && !item.RetirementStarted) _textureMaintenance[textureMaintenance++] = item;
		var texture = false;
		for (var i = 0; i < textureMaintenance; i++)
		{
			// Clearing the slot keeps the buffer from holding on to models after this frame.
			var item = _textureMaintenance[i]; _textureMaintenance[i] = null!;
			var active = false;
			// Models in this frame already prepared textures in the first loop, so only inactive
			// ones are prepared here, with the flag set to false.
			foreach (var candidate in models) if (ReferenceEquals(candidate, item)) { active = true; break; }
			try
			{
				if (item.Failure != null) item.CancelFailedTextureWork(_host);
				else if (!active) item.PrepareTextureQuality(_host, item.Import.GetAwaiter().GetResult(), false);
			}
			catch (Exception exception)
			{
				// If the model has already failed, an error while cancelling its work is logged
				// rather than failing it again.
				if (item.Failure != null) ReportFailure(nameof(NativeModel3DRenderService), exception);
				else item.Fail(exception, true);
			}
			// Pending texture work keeps the render call going even when no request was accepted.
			texture |= item.HasTextureWork;
		}
		if (count == 0 && !texture) return;
		try
		{
			if (!_host.TryRender(requests[..count], out var rejection))
			{
				// A warning is logged only when the rejection text changes, so a persistent
				// rejection is not logged every frame.
				if (!string.Equals(_renderRejection, rejection, StringComparison.Ordinal))
				{
					_renderRejection = rejection;
					try { DiagnosticsLogger.Warn(nameof(NativeModel3DRenderService), rejection); }
					catch (Exception) { Interlocked.Increment(ref _diagnosticFailures); }
				}
				return;
			}
			_renderRejection = null;
			for (var i = 0; i < models.Length; i++)
			{
				var model = models[i];
				// A ModelId of 0 means the model has no id on the host yet.
				if (model.Service != this || model.ModelId == 0 || model.Failure != null || model.RetirementStarted) continue;
				using var lease = _host.AcquireFrame(model.ModelId);
				if (lease is null) continue;
				using (var read = lease.AcquireRead())
				{
				    // Only a newer version is published. The checked cast throws once the version
				    // exceeds the long range, and the outer catch then fails the models.
				    if (read.Version > (ulong)model.LastVersion) { model.Provider.PublishGpuFrame(lease, timestampNs); model.LastVersion = checked((long)read.Version); }
				    // The CPU readback is created the first time a readback lease is active and is
				    // kept after that.
				    if (model.Provider.ActiveCpuReadbackLeaseCount > 0) model.CpuReadback ??= new();
				    model.CpuReadback?.Publish(lease, model.Provider, timestampNs);
				}
			}
		}
		catch (Exception exception) { for (var i = 0; i < models.Length; i++) if (models[i].Service == this) models[i].Fail(exception, true); }
	}
	/// <summary>
	/// Each cleanup step has its own try, so later steps still run. Errors are combined and
	/// rethrown only after the registry update and the callbacks.
	/// </summary>
	internal async Task RetireAsync(NativeModel3DModel model)
	{
		NativeModel3DAsset? asset = null;
		Exception? failure = null;
		try { asset = await model.Import.ConfigureAwait(false); }
		catch (OperationCanceledException) { }
		catch (Exception exception) { model.Fail(exception, false); }
		try { await model.DrainTexturePreparationAsync().ConfigureAwait(false); }
		catch (Exception exception) { failure = Combine(failure, exception); }
		using (var cycle = NativeModel3DGraphicsAdmission.Shared.Enter())
		{
			try { if (model.ModelId != 0) _host!.RemoveModel(model.ModelId); }
			catch (Exception exception) { failure = Combine(failure, exception); }
			try { model.CpuReadback?.Dispose(); }
			catch (Exception exception) { failure = Combine(failure, exception); }
			try { model.Provider.Dispose(); }
			catch (Exception exception) { failure = Combine(failure, exception); }
			try { asset?.CloseChecked(); }
			catch (Exception exception) { failure = Combine(failure, exception); }
		}
		using (var _ = _registry.EnterScope())
		{
			// A failed retirement sets the stopping flag so no new sources can be created, and
			// DisposeAsync reports the stored error.
			if (failure != null) { _retirementFailure = Combine(_retirementFailure, failure); _stopping = true; }
			_models.Remove(model);
			// Drops every source that shares this model's retirement task.
			_sources.RemoveWhere(source => ReferenceEquals(source.Retirement, model.Retirement));
		}
		var retired = ModelRetired;
		// Handlers are called one at a time, so one that throws does not stop the others.
		if (retired != null) foreach (Action callback in retired.GetInvocationList()) try { callback(); }
			catch (Exception exception) { ReportFailure(nameof(NativeModel3DRenderService), exception); }
		// Rethrows with the original stack trace intact.
		if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
	}
	public ValueTask DisposeAsync()
	{
		// Closing later enters the shared graphics cycle to dispose the host.
		if (NativeModel3DGraphicsAdmission.Shared.IsEnteredByCurrentThread)
			throw new InvalidOperationException("Native Model3D service cannot close inside a graphics frame cycle."); NativeModel3DSource[] sources;
		NativeModel3DModel[] models;
		TaskCompletionSource completion;
		Exception? failure;
		// Repeated calls return the first close task. Both sets are snapshotted under the lock.
		using (var _ = _registry.EnterScope()) { if (_close is not null) return new(_close);_stopping = true; sources = _sources.ToArray(); models = _models.ToArray(); completion = new(TaskCreationOptions.RunContinuationsAsynchronously); _close = completion.Task; failure = _retirementFailure; }
		foreach (var source in sources) try { source.Dispose(); }
			catch (Exception exception) { failure = Combine(failure, exception); }
		// The rest runs on the thread pool. The caller awaits completion, whose continuations run
		// asynchronously.
		_ = Task.Run(() => CompleteCloseAsync(models, completion, failure));
		return new(completion.Task);
	}
	private async Task CompleteCloseAsync(NativeModel3DModel[] models, TaskCompletionSource completion, Exception? failure)
	{
		try
		{
			// Every retirement is awaited, and a failing one does not stop the wait for the rest.
			foreach (var model in models) try { await model.Retirement.ConfigureAwait(false); }
				catch (Exception exception) { failure = Combine(failure, exception); }
			try { await _imports.DisposeAsync().ConfigureAwait(false); }
			catch (Exception exception) { failure = Combine(failure, exception); }
			using (var cycle = NativeModel3DGraphicsAdmission.Shared.Enter())
				try { _host?.Dispose(); }
				catch (Exception exception) { failure = Combine(failure, exception); }
				finally { _host = null; }
		}
		catch (Exception exception) { failure = Combine(failure, exception); }
		// A failure is passed to the awaiter and also logged.
		if (failure is null) completion.TrySetResult();
		else { completion.TrySetException(failure); ReportFailure(nameof(NativeModel3DRenderService), failure); }
	}
	/// <summary>
	/// Errors nest: a, b and c become AggregateException(AggregateException(a, b), c).
	/// </summary>
	private static Exception Combine(Exception? primary, Exception error) => primary is null ? error : new AggregateException(primary, error);
	internal static void ReportFailure(string component, Exception failure)
	{
		// A logger failure is counted instead of thrown, so reporting cannot break cleanup paths.
		try { DiagnosticsLogger.Error(component, failure); }
		catch (Exception) { Interlocked.Increment(ref _diagnosticFailures); }
    }
}
