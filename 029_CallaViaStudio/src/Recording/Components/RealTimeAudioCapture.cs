/*
 * Feeds live audio from the default Windows capture endpoint into an AudioLevelMonitor. Start
 * returns at once and opens a WASAPI capture on a thread-pool task. Each DataAvailable buffer is
 * converted and handed to the monitor. Stop, or the device stopping, clears the capturing flag. On
 * other platforms Start does nothing. Dispose stops recording, then unhooks and releases the
 * device.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Real-time audio capture using WASAPI for Windows
    /// </summary>
    public class RealTimeAudioCapture : IDisposable
    {
        private IWaveIn? _capture;
        private readonly AudioLevelMonitor _monitor;
        private bool _isCapturing;

        public RealTimeAudioCapture(AudioLevelMonitor monitor)
        {
            _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        }

        public void Start()
        {
            if (_isCapturing)
            {
                return;
            }

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // The flag is set before the background setup so a second Start returns early. A setup
            // failure clears it again, so Start can be retried.
            _isCapturing = true;

            Task.Run(() =>
            {
                try
                {
                    // Create WASAPI capture
                    var enumerator = new MMDeviceEnumerator();
                    var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);

                    _capture = new WasapiCapture(device);
                    _capture.DataAvailable += OnDataAvailable;
                    _capture.RecordingStopped += OnRecordingStopped;

                    _capture.StartRecording();
                }
                catch (Exception)
                {
                    _capture?.Dispose();
                    _capture = null;
                    _isCapturing = false;
                }
            });
        }

        public void Stop()
        {
            if (!_isCapturing)
            {
                return;
            }

            try
            {
                _capture?.StopRecording();
            }
            catch (Exception)
            {
            }

            _isCapturing = false;
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded == 0)
            {
                return;
            }

            // Convert to format expected by AudioLevelMonitor
            // Assuming 32-bit float or 16-bit PCM
            if (_capture?.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                // Float samples take 4 bytes each, so a 4096-byte buffer yields 1024 samples. Only
                // BytesRecorded bytes are read, not the whole buffer.
                var samples = new float[e.BytesRecorded / 4];
                for (int i = 0; i < samples.Length; i++)
                {
                    samples[i] = BitConverter.ToSingle(e.Buffer, i * 4);
                }

                _monitor.ProcessSamples(samples);
            }
            else if (_capture?.WaveFormat.BitsPerSample == 16)
            {
                // 16-bit PCM
                var pcm = new byte[e.BytesRecorded];
                // The copy is sized to BytesRecorded, so the monitor gets only the recorded part
                // of the capture buffer. Formats that are neither float nor 16-bit are ignored.
                Array.Copy(e.Buffer, pcm, e.BytesRecorded);
                _monitor.ProcessSamples(pcm);
            }
        }

        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            _isCapturing = false;
        }

        public void Dispose()
        {
            Stop();
            if (_capture != null)
            {
                // Handlers are detached before the device is disposed.
                _capture.DataAvailable -= OnDataAvailable;
                _capture.RecordingStopped -= OnRecordingStopped;
                _capture.Dispose();
                _capture = null;
            }
        }
    }
}
