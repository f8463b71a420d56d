/*
 * Provides one process-wide reentrant gate for native Model3D graphics work, built on a monitor.
 * Enter gives the caller a scope token, and the gate stays held until ReleaseFrameCycle gets that
 * same token. Nested entries by one thread are kept as a stack of at most 64 tokens and must be
 * released innermost first. Callers that have to block are counted while they wait.
 */
using System;
using System.Threading;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// Serializes native module and device operations without excluding disposal,
/// lifecycle transitions, route publication, or frame readback.
/// </summary>
internal sealed class NativeModel3DGraphicsAdmission : ISceneFrameCycleOwner
{
    internal static NativeModel3DGraphicsAdmission Shared { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Stack of open tokens for the owning thread; its depth always matches the monitor's recursion
    /// count.
    /// </summary>
    private readonly long[] _tokens = new long[64];
    private int _depth;
    private long _nextToken;
    private int _waitingCallers;

    internal bool IsEnteredByCurrentThread => Monitor.IsEntered(_gate);
    internal int WaitingCallerCount => Volatile.Read(ref _waitingCallers);

    internal SceneFrameCycleScope Enter()
    {
        // Only callers whose quick attempt fails are counted as waiting, and the count drops once
        // they own the gate.
        if (!Monitor.TryEnter(_gate))
        {
            Interlocked.Increment(ref _waitingCallers);
            try
            {
                Monitor.Enter(_gate);
            }
            finally
            {
                Interlocked.Decrement(ref _waitingCallers);
            }
        }

        try
        {
            // If the stack is full, the new entry is undone by exiting the monitor in the catch
            // block.
            if (_depth == _tokens.Length)
            {
                throw new InvalidOperationException(
                    "Native Model3D graphics admission nesting limit exceeded.");
            }
            var token = checked(++_nextToken);
            _tokens[_depth++] = token;
            return new SceneFrameCycleScope(this, token);
        }
        catch
        {
            Monitor.Exit(_gate);
            throw;
        }
    }

    public void ReleaseFrameCycle(long token)
    {
        if (!Monitor.IsEntered(_gate))
        {
            return;
        }
        // An unknown token is ignored, while a token that is open but not innermost throws because
        // it is being released out of order.
        if (_depth == 0 || _tokens[_depth - 1] != token)
        {
            for (var index = 0; index < _depth; index++)
            {
                if (_tokens[index] == token)
                {
                    throw new InvalidOperationException(
                        "Graphics admissions must be released in reverse order.");
                }
            }
            return;
        }

        _tokens[--_depth] = 0;
        Monitor.Exit(_gate);
    }
}
