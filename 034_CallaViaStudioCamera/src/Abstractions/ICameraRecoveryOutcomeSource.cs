/*
 * Raises an event carrying a string when camera recovery is exhausted.
 */
using System;

namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraRecoveryOutcomeSource
{
    event Action<string> RecoveryExhausted;
}
