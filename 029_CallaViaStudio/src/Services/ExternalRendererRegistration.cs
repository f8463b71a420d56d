/*
 * Ties a presentation's frame feed to a lifetime token whose state and return are handled by the
 * owning SceneCompositorService, and runs work inside a per-call execution scope. Execute and
 * ExecuteAsync enter a scope through the registration and run the operation. They then end the
 * scope and, unless told not to, return the registration, merging every failure from these steps
 * into one rethrown exception. Execution tokens form an AsyncLocal chain in which each token
 * points at the one it replaced.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>Lifetime token for one external renderer presentation. Disposal detaches the frame feed before
/// asynchronously wind-down owners finish releasing it.</summary>
public sealed class ExternalRendererRegistration : IDisposable
{
    /// <summary>
    /// Holds an ExternalRendererClaimState as an int so it can be read with Volatile; IsActive
    /// compares it with Active.
    /// </summary>
    internal int State;
    internal object? RetainedOwner;

    internal ExternalRendererRegistration(SceneCompositorService owner) => Owner = owner;
    internal SceneCompositorService Owner { get; }
    internal bool IsActive => Volatile.Read(ref State) == (int)ExternalRendererClaimState.Active;

    public ExternalRendererExecution EnterExecution() => Owner.EnterExternalRendererExecution(this);
    public void Dispose() => Owner.ReturnExternalRenderer(this);

    internal static void Execute(
        ExternalRendererRegistration? registration,
        Action operation,
        bool returnRegistration = true)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Any failure, including one from EnterExecution, is caught so cleanup runs first; if
        // entering fails, execution stays null and only the registration is returned.
        ExternalRendererExecution? execution = null;
        Exception? failure = null;
        try
        {
            execution = registration?.EnterExecution();
            operation();
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            failure = CompleteExecution(
                execution,
                registration,
                returnRegistration,
                failure);
        }

        if (failure is not null)
        {
            // ExceptionDispatchInfo rethrows with the original stack trace kept, whether the
            // failure is the operation's own exception or an AggregateException built during
            // cleanup.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    internal static async Task ExecuteAsync(
        ExternalRendererRegistration? registration,
        Func<Task> operation,
        bool returnRegistration = true)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ExternalRendererExecution? execution = null;
        Exception? failure = null;
        try
        {
            execution = registration?.EnterExecution();
            // With ConfigureAwait(false) the cleanup may run on a pool thread, and it disposes the
            // execution captured before the first await.
            await operation().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            failure = CompleteExecution(
                execution,
                registration,
                returnRegistration,
                failure);
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static Exception? CompleteExecution(
        ExternalRendererExecution? execution,
        ExternalRendererRegistration? registration,
        bool returnRegistration,
        Exception? failure)
    {
        try
        {
            execution?.Dispose();
        }
        catch (Exception exception)
        {
            // Example: if the operation threw and disposing the execution also threw, both are
            // wrapped; a later registration failure wraps that AggregateException again together
            // with the new exception.
            failure = failure is null
                ? exception
                : new AggregateException(failure, exception);
        }

        if (returnRegistration)
        {
            try
            {
                registration?.Dispose();
            }
            catch (Exception exception)
            {
                failure = failure is null
                    ? exception
                    : new AggregateException(failure, exception);
            }
        }

        return failure;
    }
}

/// <summary>Synchronous execution token. Nested callbacks use their own token and restore their parent;
/// async continuations retain the token captured before the first suspension.</summary>
public sealed class ExternalRendererExecution : IDisposable
{
    internal static readonly AsyncLocal<ExternalRendererExecution?> Current = new();
    internal ExternalRendererRegistration Registration { get; }
    internal ExternalRendererExecution? Parent { get; }
    internal int Active = 1;

    internal ExternalRendererExecution(ExternalRendererRegistration registration)
    {
        Registration = registration;
        // Remembers the token that was current so Dispose can restore it.
        Parent = Current.Value;
        Current.Value = this;
    }

    public void Dispose()
    {
        // Active drops to 0 on the first Dispose, so later calls do nothing.
        if (Volatile.Read(ref Active) == 0)
        {
            return;
        }

        // Example: outer A then inner B makes B current with Parent A; disposing B restores A,
        // while disposing A with B still current leaves B current.
        var restore = Current.Value;
        Current.Value = this;
        Volatile.Write(ref Active, 0);
        Current.Value = ReferenceEquals(restore, this) ? Parent : restore;
    }
}

/// <summary>
/// Stored in ExternalRendererRegistration.State as its int value.
/// </summary>
internal enum ExternalRendererClaimState { Unclaimed, Active, Ending }
