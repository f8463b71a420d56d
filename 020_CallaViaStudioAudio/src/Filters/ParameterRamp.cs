namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Smooths a parameter change into a short linear ramp of <see cref="RampMilliseconds"/>,
/// so a stepped value does not click.
/// </summary>
internal struct ParameterRamp
{
    internal const int RampMilliseconds = 10;

    private float _start;
    private float _target;
    private int _position;
    private int _length;
    private bool _primed;

    /// <summary>
    /// Never 0 frames. Example: 44100 Hz gives 441 frames; rates under 100 Hz give 1.
    /// </summary>
    internal static int FramesFor(int sampleRate) =>
        Math.Max(1, sampleRate * RampMilliseconds / 1000);

    /// <summary>True while the value stands still — the whole-buffer path applies.</summary>
    internal readonly bool IsSteady => _position >= _length;

    internal readonly float Target => _target;

    /// <summary>
    /// Head toward a new target, ramping from the current value. A change that lands
    /// mid-ramp starts from where the ramp stood, so a value moving continuously
    /// tracks it instead of restarting the fade each time.
    /// </summary>
    internal void Follow(float target, int rampFrames)
    {
        // The first target is taken as is, without a ramp, so a filter starts at its set value
        // instead of fading in from 0.
        if (!_primed)
        {
            _primed = true;
            _start = target;
            _target = target;
            _position = 0;
            _length = 0;
            return;
        }

        if (target == _target)
            return;

        // Starting from the value the ramp has reached keeps the output continuous when the target
        // changes mid-ramp.
        _start = _position >= _length ? _target : ValueAt(_position);
        _target = target;
        _position = 0;
        _length = rampFrames;
    }

    /// <summary>The value at the current frame, then advances one frame.</summary>
    internal float Next()
    {
        if (_position >= _length)
            return _target; // settles as it runs out

        float value = ValueAt(_position);
        _position++;
        return value;
    }

    /// <summary>
    /// Only called while position is below length, so length is at least 1 here and there is no
    /// division by zero.
    /// </summary>
    private readonly float ValueAt(int position) =>
        _start + (_target - _start) * (position / (float)_length);
}
