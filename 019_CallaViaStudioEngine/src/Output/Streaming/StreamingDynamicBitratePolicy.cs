/*
 * Estimates the video bitrate the link actually sustains from timed successful sends, and steps
 * the video target down when the send queue backs up and back up on a four-second timer.
 * ObserveSuccessfulSend queues each send, keeps a running byte total, and publishes a kbps
 * estimate once the samples span at least one second. Evaluate uses that estimate or the level
 * saved before the last step-up to pick a lower target, and then clears the samples. Reset and
 * AdoptRequestedTarget rebuild the level state. All mutable state is read and written only under
 * one lock, so callers on different threads see consistent values.
 */
using System.Threading;

namespace CallaVia.Studio.Engine.Output.Streaming;

/// <summary>
/// Stream Bit-Rate Reduce等价物：依据timing clock（纳秒）和每包
/// 成功Write边界，估算encoded video bits per second；audio bitrate从该估算中扣除。
/// </summary>
internal sealed class StreamingDynamicBitratePolicy
{
    /// <summary>恢复等级间隔4秒。</summary>
    internal const long IncreaseIntervalNanoseconds = 4_000_000_000L;

    /// <summary>队列时长达到200ms视为拥塞。</summary>
    internal const double CongestionTriggerMilliseconds = 200.0;

    /// <summary>样本跨度至少1秒才产生估算。</summary>
    private const long MinimumEstimateNanoseconds = 1_000_000_000L;

    /// <summary>质量估算只需要最近两秒；防止长运行无限保存send事件。</summary>
    private const long MaximumEstimateNanoseconds = 2_000_000_000L;

    /// <summary>估算和降级的视频码率下限为50kbps。</summary>
    private const int MinimumVideoBitrateKbps = 50;

    /// <summary>降级时按100kbps向下取整。</summary>
    private const int DecreaseGranularityKbps = 100;

    /// <summary>
    /// Ceiling for every increase, adoption and clamp; the current level can never be set above it.
    /// </summary>
    private readonly int _originalVideoBitrateKbps;
    private readonly int _audioBitrateKbps;
    private readonly Lock _lock = new();
    private readonly Queue<SendSample> _samples = new();
    private long _sampleBytes;
    private int _currentVideoBitrateKbps;
    /// <summary>
    /// Level held just before the latest step-up, used as the fallback decrease target; 0 means
    /// none is recorded.
    /// </summary>
    private int _previousStableVideoBitrateKbps;
    /// <summary>
    /// Zero means no estimate is available, and Evaluate then skips the estimate branch.
    /// </summary>
    private int _estimatedVideoBitrateKbps;
    /// <summary>
    /// Zero means no recovery is scheduled; a time is set only while the current level is below the
    /// original.
    /// </summary>
    private long _nextIncreaseNanoseconds;

    internal StreamingDynamicBitratePolicy(
        int originalVideoBitrateKbps,
        int currentVideoBitrateKbps,
        int audioBitrateKbps,
        long initializationNanoseconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(originalVideoBitrateKbps);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(currentVideoBitrateKbps);
        if (currentVideoBitrateKbps > originalVideoBitrateKbps)
        {
            throw new ArgumentOutOfRangeException(
                nameof(currentVideoBitrateKbps),
                currentVideoBitrateKbps,
                "Current streaming bitrate cannot exceed the configured original bitrate.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(audioBitrateKbps);
        ArgumentOutOfRangeException.ThrowIfNegative(initializationNanoseconds);

        _originalVideoBitrateKbps = originalVideoBitrateKbps;
        _currentVideoBitrateKbps = currentVideoBitrateKbps;
        _audioBitrateKbps = audioBitrateKbps;
        // Starting below the original schedules the first recovery four seconds after
        // initialization; starting at the original leaves recovery off.
        _nextIncreaseNanoseconds = currentVideoBitrateKbps < originalVideoBitrateKbps
            ? checked(initializationNanoseconds + IncreaseIntervalNanoseconds)
            : 0;
    }

    internal StreamingDynamicBitrateSnapshot Snapshot
    {
        get
        {
            // Copies all five values under the lock so the snapshot never mixes fields from
            // different updates.
            using var _ = _lock.EnterScope();
            return new StreamingDynamicBitrateSnapshot(
                _originalVideoBitrateKbps,
                _currentVideoBitrateKbps,
                _previousStableVideoBitrateKbps,
                _estimatedVideoBitrateKbps,
                _nextIncreaseNanoseconds);
        }
    }

    /// <summary>在successful write返回后调用。</summary>
    internal void ObserveSuccessfulSend(
        int bytes,
        long sendBeginNanoseconds,
        long sendEndNanoseconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytes);
        ArgumentOutOfRangeException.ThrowIfNegative(sendBeginNanoseconds);
        if (sendEndNanoseconds <= sendBeginNanoseconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sendEndNanoseconds),
                sendEndNanoseconds,
                "Send end must be greater than send begin.");
        }

        using var _ = _lock.EnterScope();
        var sample = new SendSample(bytes, sendBeginNanoseconds, sendEndNanoseconds);
        _samples.Enqueue(sample);
        _sampleBytes = checked(_sampleBytes + bytes);
        var oldest = _samples.Peek();
        // Span from the oldest sample's start to this send's end, measured before any sample is
        // dropped below.
        var window = checked(sendEndNanoseconds - oldest.BeginNanoseconds);
        // 保留至少一个send sample。
        if (window >= MaximumEstimateNanoseconds && _samples.Count > 1)
        {
            // At most one sample is dropped per call, so the span can stay above two seconds for
            // several sends.
            var removed = _samples.Dequeue();
            _sampleBytes -= removed.Bytes;
        }

        if (window < MinimumEstimateNanoseconds)
        {
            // 跨度不足一秒时不提供估算。
            _estimatedVideoBitrateKbps = 0;
            return;
        }

        // Bytes times 8e6 divided by nanoseconds gives kbps; for example, 500,000 bytes over 2e9
        // ns gives 2000 kbps, and with 128 kbps of audio the video estimate is 1872.
        var estimate = checked(_sampleBytes * 8L * 1_000_000L) / window -
            _audioBitrateKbps;
        // 估算不低于最小视频码率。
        _estimatedVideoBitrateKbps = checked((int)Math.Clamp(
            estimate,
            MinimumVideoBitrateKbps,
            int.MaxValue));
    }

    /// <summary>
    /// 先尝试回升，再处理200ms拥塞；降级取估算值或上一稳定等级，
    /// 并约束到原始码率。
    /// </summary>
    internal StreamingDynamicBitrateDecision Evaluate(
        double queueDurationMilliseconds,
        long nowNanoseconds)
    {
        if (!double.IsFinite(queueDurationMilliseconds) || queueDurationMilliseconds < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(queueDurationMilliseconds));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(nowNanoseconds);

        using var _ = _lock.EnterScope();
        // Recovery is checked first, so a due increase is returned even when the queue is
        // congested in the same call.
        if (_nextIncreaseNanoseconds > 0
            && nowNanoseconds >= _nextIncreaseNanoseconds
            && _currentVideoBitrateKbps < _originalVideoBitrateKbps)
        {
            // Saving the pre-increase level lets a later congestion step fall straight back to it.
            _previousStableVideoBitrateKbps = _currentVideoBitrateKbps;
            // Each step is a tenth of the original, at least 1 kbps; for example, original 6000
            // and current 4000 gives 4600.
            var increment = Math.Max(_originalVideoBitrateKbps / 10, 1);
            _currentVideoBitrateKbps = Math.Min(
                checked(_currentVideoBitrateKbps + increment),
                _originalVideoBitrateKbps);
            _nextIncreaseNanoseconds = _currentVideoBitrateKbps < _originalVideoBitrateKbps
                ? checked(nowNanoseconds + IncreaseIntervalNanoseconds)
                : 0;
            return new StreamingDynamicBitrateDecision(
                StreamingDynamicBitrateDecisionKind.Increase,
                _currentVideoBitrateKbps);
        }

        // Below 200 ms of queued media nothing changes.
        if (queueDurationMilliseconds < CongestionTriggerMilliseconds)
        {
            return default;
        }

        var candidate = 0;
        // The estimate is used only when it is lower than the current level; continuing the
        // example, 1872 becomes a target of 1800.
        if (_estimatedVideoBitrateKbps > 0
            && _estimatedVideoBitrateKbps < _currentVideoBitrateKbps)
        {
            // Decrements are rounded down to 100 kbps units.
            candidate = Math.Max(
                _estimatedVideoBitrateKbps / DecreaseGranularityKbps * DecreaseGranularityKbps,
                MinimumVideoBitrateKbps);
            // Discarding the samples forces the next estimate to be measured at the new, lower
            // rate.
            ClearEstimateUnderLock();
        }
        else if (_previousStableVideoBitrateKbps > 0)
        {
            // With no usable estimate, congestion falls back to the level before the last step-up.
            candidate = _previousStableVideoBitrateKbps;
        }

        // No candidate, or a candidate equal to the current level, yields the default decision and
        // leaves state untouched.
        if (candidate <= 0 || candidate == _currentVideoBitrateKbps)
        {
            return default;
        }

        // The fallback level is consumed by this decrease, so a second congestion with no estimate
        // does nothing.
        _previousStableVideoBitrateKbps = 0;
        _currentVideoBitrateKbps = Math.Min(candidate, _originalVideoBitrateKbps);
        // Every decrease restarts the four-second wait before the next step-up.
        _nextIncreaseNanoseconds = checked(nowNanoseconds + IncreaseIntervalNanoseconds);
        return new StreamingDynamicBitrateDecision(
            StreamingDynamicBitrateDecisionKind.Decrease,
            _currentVideoBitrateKbps);
    }

    internal void Reset()
    {
        using var _ = _lock.EnterScope();
        // Returns to the original level with recovery off and both fallback and estimate state
        // cleared.
        _currentVideoBitrateKbps = _originalVideoBitrateKbps;
        _previousStableVideoBitrateKbps = 0;
        _nextIncreaseNanoseconds = 0;
        ClearEstimateUnderLock();
    }

    /// <summary>
    /// 传输worker应用目标码率后，据此重建等级状态。
    /// </summary>
    internal void AdoptRequestedTarget(int targetVideoBitrateKbps, long nowNanoseconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetVideoBitrateKbps);
        ArgumentOutOfRangeException.ThrowIfNegative(nowNanoseconds);
        if (targetVideoBitrateKbps > _originalVideoBitrateKbps)
        {
            throw new ArgumentOutOfRangeException(
                nameof(targetVideoBitrateKbps),
                targetVideoBitrateKbps,
                "Dynamic bitrate cannot exceed the configured original target.");
        }

        using var _ = _lock.EnterScope();
        _currentVideoBitrateKbps = targetVideoBitrateKbps;
        _previousStableVideoBitrateKbps = 0;
        // Same rule as the constructor: a target below the original schedules recovery four
        // seconds from now.
        _nextIncreaseNanoseconds = targetVideoBitrateKbps < _originalVideoBitrateKbps
            ? checked(nowNanoseconds + IncreaseIntervalNanoseconds)
            : 0;
    }

    /// <summary>
    /// Callers must already hold the lock.
    /// </summary>
    private void ClearEstimateUnderLock()
    {
        _samples.Clear();
        _sampleBytes = 0;
        _estimatedVideoBitrateKbps = 0;
    }

    private readonly record struct SendSample(
        int Bytes,
        long BeginNanoseconds,
        long EndNanoseconds);
}
