using System;

namespace CallaVia.Studio.Engine.Components.Audio;

/// <summary>
/// Optional test hooks; every property is null unless a test sets it.
/// </summary>
internal sealed class AudioPacketBufferTestHooks
{
    /// <summary>
    /// A test can inject an action here that runs before a packet is published. When it is null, no
    /// action runs.
    /// </summary>
    internal Action? BeforePacketPublication { get; init; }

    internal Action? BeforeReadCursorPublication { get; init; }

    /// <summary>
    /// A test can inject an action that runs between two read-cursor publications.
    /// </summary>
    internal Action? BetweenReadCursorPublications { get; init; }
}
