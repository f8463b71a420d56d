namespace CallaVia.Studio.Audio.Filters;

public sealed partial class FilterChainAudioProvider
{
    /// <summary>
    /// Runs <paramref name="order"/> over the first <paramref name="count"/> samples in place.
    /// A filter that is switched on, off, added or leaving crossfades between its dry input and
    /// its output over the block; a filter with latency that is joining waits out its warm-up
    /// before it is heard.
    /// </summary>
    private void ApplyFilters(Span<float> buffer, int count, int sampleRate, int channels, IAudioFilter[] order)
    {
        if (count <= 0 || channels <= 0 || order.Length == 0)
            return;
        var samples = buffer[..count];
        int frames = count / channels;
        _warmupCounted.Clear();
        foreach (var filter in order)
        {
            float startWet = _appliedWet.GetValueOrDefault(filter);
            float endWet = !_leaving.Contains(filter) && IsRendered(filter) ? 1f : 0f;
            // Fully dry and staying dry: the filter is not heard, so it does not run.
            if (startWet == 0f && endWet == 0f)
                continue;
            if (!TryEnterFilter(filter, out var lease))
                continue;
            using (lease)
            {
                if (startWet == endWet)
                {
                    filter.Process(samples, sampleRate, channels);
                    RecoverIfDiverged(filter, samples);
                    continue;
                }

                if (_dry.Length < count)
                    _dry = new float[count];
                var dry = _dry.AsSpan(0, count);
                samples.CopyTo(dry);
                filter.Process(samples, sampleRate, channels);
                RecoverIfDiverged(filter, samples);
                // A joining filter's first output is its latency's silence: keep the dry signal
                // until that has passed.
                if (endWet > startWet && IsWarmingUp(filter, frames))
                {
                    dry.CopyTo(samples);
                    continue;
                }

                CrossfadeDryWet(samples, dry, startWet, endWet, channels);
                _appliedWet[filter] = endWet;
            }
        }
    }
}
