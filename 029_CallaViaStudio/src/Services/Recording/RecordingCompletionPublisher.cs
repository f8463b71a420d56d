/*
 * Publishes recording-completion notifications to two subscriber delegates through a shared
 * ObserverEventDispatcher. A completion reported by the engine is published only when no remux is
 * pending. Otherwise the caller later publishes a completion whose path has been rebound to the
 * remux target. Both routes end in the same posting step, so subscribers receive the same two
 * posts in the same order either way.
 */
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// 録画完了の通知を、発行順を保って発行する。
///
/// 録画完了は「Engine の観察イベント」と「Studio 自身が行う後段処理 (stop 後 remux)」の
/// 2 つの経路に分かれる。後段処理が保留中の場合は Engine イベントの発行を抑止し、
/// 後段処理の結果だけを発行する。
/// </summary>
internal sealed class RecordingCompletionPublisher
{
    /// <summary>
    /// Shared dispatcher that every publish goes through; the constructor rejects null so later
    /// posts never need to check it.
    /// </summary>
    private readonly ObserverEventDispatcher _observerEvents;

    internal RecordingCompletionPublisher(ObserverEventDispatcher observerEvents)
    {
        _observerEvents = observerEvents
            ?? throw new ArgumentNullException(nameof(observerEvents));
    }

    /// <summary>
    /// Engine の観察イベント経由の完了を発行する。保留中の後段処理
    /// (<paramref name="pendingRemuxMkvPath"/>) が存在する場合は false を
    /// 返して何も発行しない。
    /// </summary>
    internal bool TryPublishEngineCompletion(
        RecordingOutputCompletion completion,
        string? pendingRemuxMkvPath,
        Action<RecordingArtifactBundle> artifactSubscribers,
        Action<string> pathSubscribers)
    {
        ArgumentNullException.ThrowIfNull(completion);

        // A pending remux means the remuxed file will be announced later by
        // PublishRemuxCompletion, so the engine's completion is dropped here to avoid announcing
        // the pre-remux path as well.
        if (pendingRemuxMkvPath is not null)
        {
            return false;
        }

        PublishCompletion(completion, artifactSubscribers, pathSubscribers);
        return true;
    }

    /// <summary>
    /// remux 後の completion を合成する。<see cref="PublishRemuxCompletion"/> が
    /// 発行する値と同じ結果になる。
    /// </summary>
    internal static RecordingOutputCompletion BindRemuxCompletion(
        RecordingOutputCompletion sourceCompletion,
        string sourcePath,
        string targetPath)
    {
        ArgumentNullException.ThrowIfNull(sourceCompletion);
        // Static so callers can compute the remuxed completion without posting it;
        // PublishRemuxCompletion uses this same call, so both produce the same value.
        return sourceCompletion.RebindPublishedPath(sourcePath, targetPath);
    }

    /// <summary>
    /// 後段処理の結果として、path を差し替えた completion を発行する。
    /// Engine イベントと同じ <see cref="PublishCompletion"/> へ委譲する。
    /// </summary>
    internal RecordingOutputCompletion PublishRemuxCompletion(
        RecordingOutputCompletion sourceCompletion,
        string sourcePath,
        string targetPath,
        Action<RecordingArtifactBundle> artifactSubscribers,
        Action<string> pathSubscribers)
    {
        ArgumentNullException.ThrowIfNull(sourceCompletion);

        var remuxCompletion = BindRemuxCompletion(sourceCompletion, sourcePath, targetPath);
        PublishCompletion(remuxCompletion, artifactSubscribers, pathSubscribers);
        // Returning the rebound completion lets the caller keep exactly what subscribers were
        // sent.
        return remuxCompletion;
    }

    private void PublishCompletion(
        RecordingOutputCompletion completion,
        Action<RecordingArtifactBundle> artifactSubscribers,
        Action<string> pathSubscribers)
    {
        // Artifact subscribers are posted before path subscribers, so any ordering the dispatcher
        // preserves puts the artifact bundle first.
        _observerEvents.Post(
            artifactSubscribers,
            completion.Artifacts,
            "recording artifacts completed");
        _observerEvents.Post(
            pathSubscribers,
            completion.Path,
            "recording completed");
    }
}
