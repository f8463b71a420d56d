using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CallaVia.Studio.Recording;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Interfaces;

/// <summary>
/// Stato della cattura.
/// </summary>
public enum CaptureState
{
    /// <summary>
    /// Lifecycle states of a capture session. Starting and Stopping are in-between states of
    /// StartAsync and StopAsync, and Paused is reached through PauseAsync.
    /// </summary>
    Idle,
    Starting,
    Running,
    Paused,
    Stopping,
    /// <summary>
    /// Error is its own state separate from Idle, so a failed session can be told apart from one
    /// that never started.
    /// </summary>
    Error
}

/// <summary>
/// Interface per I'orchestratore di cattura.
/// Coordina frame capture e gestisce lo stato della sessione.
/// </summary>
public interface ICaptureOrchestrator : IDisposable
{
    /// <summary>
    /// Avvia la cattura dei frame.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Ferma la cattura dei frame.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Mette in pausa la cattura.
    /// </summary>
    Task PauseAsync();

    /// <summary>
    /// Riprende la cattura.
    /// </summary>
    Task ResumeAsync();

    /// <summary>
    /// Stato corrente della cattura.
    /// </summary>
    CaptureState State { get; }

    /// <summary>
    /// Evento sollevato quando un frame è pronto.
    /// </summary>
    event Action<CapturedFrame> FrameCaptured;

    /// <summary>
    /// Evento sollevato cambiamento di stato.
    /// </summary>
    event Action<CaptureState> StateChanged;

    /// <summary>
    /// Evento sollevato per errori.
    /// </summary>
    event Action<Exception>? CaptureError;

    /// <summary>
    /// Statistiche correnti di cattura.
    /// </summary>
    CaptureStatistics GetStatistics();
}
